/*
 * Resolves one display label for each object/brep pair by trying sources in falling priority and
 * keeping the first non-empty result. Labels come first from user strings on the brep and then on
 * its object attributes. Next come text dots or text entities lying near the brep, and last the
 * object name or block definition name. Annotation text is paired with breps by a one-to-one
 * greedy match on squared closest-face distance, using millimetre limits scaled into model units.
 * Every candidate passes through NormalizeResolvedLabel, so whitespace-only text and GUID strings
 * never become labels, and only the first line of multi-line text is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace ModelingCommands
{
    internal static class LorlariaRemoteWorkpieceLabelResolver
    {
        /// <summary>
        /// Pairs within this distance are assigned in a first pass before any farther pair is
        /// considered; the value is in millimetres and is scaled by ConvertMillimetersToModelUnits.
        /// </summary>
        private const double PreferredMatchDistanceMm = 3.0;
        /// <summary>
        /// Pairs farther than this are dropped, so an annotation more than 50 mm from every brep
        /// labels nothing.
        /// </summary>
        private const double MaxMatchDistanceMm = 50.0;
        private const string NumberUserKey = "num";

        /// <summary>
        /// The result has Math.Min(rhinoObjects.Count, breps.Count) entries, indexed like the
        /// inputs, and an entry stays empty when no source yields a label; objects and breps are
        /// paired by position, so callers must pass them in matching order.
        /// </summary>
        internal static IReadOnlyList<string> ResolveLabels(RhinoDoc doc, IReadOnlyList<RhinoObject> rhinoObjects, IReadOnlyList<Brep> breps)
        {
            var labels = new List<string>();
            // Null or empty input on either side returns an empty list without scanning the
            // document's annotations.
            if (rhinoObjects == null || breps == null || rhinoObjects.Count == 0 || breps.Count == 0)
            {
                return labels;
            }

            var count = Math.Min(rhinoObjects.Count, breps.Count);
            for (var index = 0; index < count; index++)
            {
                var rhinoObject = rhinoObjects[index];
                var brep = breps[index];
                // A null object or brep at a position gets an empty slot here, which the later
                // passes may still fill.
                labels.Add(rhinoObject == null || brep == null ? string.Empty : NormalizeResolvedLabel(TryExtractLabelFromUserData(rhinoObject, brep)));
            }

            // Annotations are gathered from the whole document, not only from the given objects.
            var annotations = CollectAnnotations(doc);
            if (annotations.Count > 0)
            {
                // Matching runs over every brep, including ones already labelled from user data,
                // so such a brep can still claim its nearest annotation and keep it from labelling
                // another brep; its own label is left unchanged.
                var matches = MatchAnnotationsToBreps(doc, breps, annotations);
                for (var index = 0; index < count; index++)
                {
                    if (!string.IsNullOrWhiteSpace(labels[index]))
                    {
                        continue;
                    }

                    if (matches.TryGetValue(index, out var match) && match != null)
                    {
                        labels[index] = NormalizeResolvedLabel(match.Text);
                    }
                }
            }

            // Final fallback is the object's name, and for a block instance with no usable name,
            // its instance definition's name.
            for (var index = 0; index < count; index++)
            {
                if (!string.IsNullOrWhiteSpace(labels[index]))
                {
                    continue;
                }

                var rhinoObject = rhinoObjects[index];
                if (rhinoObject == null)
                {
                    continue;
                }

                labels[index] = NormalizeResolvedLabel(rhinoObject.Attributes?.Name);
                if (string.IsNullOrWhiteSpace(labels[index]) && rhinoObject is InstanceObject instanceObject)
                {
                    labels[index] = NormalizeResolvedLabel(instanceObject.InstanceDefinition?.Name);
                }
            }

            return labels;
        }

        /// <summary>
        /// Lookup order is the brep's user string under NumberUserKey, then under the second key,
        /// then the same two keys on the object's attributes; the first value that survives
        /// normalisation wins, so a GUID-shaped value on the brep falls through to the next key.
        /// </summary>
        private static string TryExtractLabelFromUserData(RhinoObject rhinoObject, Brep brep)
        {
            if (brep != null)
            {
                var brepLabel = NormalizeResolvedLabel(brep.GetUserString(NumberUserKey));
                if (!string.IsNullOrWhiteSpace(brepLabel))
                {
                    return brepLabel;
                }

                brepLabel = NormalizeResolvedLabel(brep.GetUserString("编号"));
                if (!string.IsNullOrWhiteSpace(brepLabel))
                {
                    return brepLabel;
                }
            }

            var attributes = rhinoObject?.Attributes;
            if (attributes == null)
            {
                return string.Empty;
            }

            var label = NormalizeResolvedLabel(attributes.GetUserString(NumberUserKey));
            if (!string.IsNullOrWhiteSpace(label))
            {
                return label;
            }

            return NormalizeResolvedLabel(attributes.GetUserString("编号"));
        }

        /// <summary>
        /// An annotation whose layer is one of these roots, or a sublayer under one joined with
        /// '::', counts as internal and is skipped by CollectAnnotations; the comparison ignores
        /// case.
        /// </summary>
        private static readonly string[] InternalLayerRoots =
        {
            "画图匠AEA",
            "画图匠调试",
        };

        /// <summary>
        /// Text and insertion point of one usable annotation; TryGetAnnotationCandidate only builds
        /// one after checking that the text is non-blank and the point is valid.
        /// </summary>
        private sealed class AnnotationCandidate
        {
            public string Text { get; set; } = string.Empty;

            public Point3d Point { get; set; } = Point3d.Unset;
        }

        /// <summary>
        /// One annotation/brep pairing within the maximum distance, stored as a squared distance so
        /// no square root is taken; the indexes point into the lists passed to
        /// MatchAnnotationsToBreps.
        /// </summary>
        private sealed class AnnotationDistanceCandidate
        {
            public int AnnotationIndex { get; set; }

            public int BrepIndex { get; set; }

            public double DistanceSquared { get; set; }
        }

        private static IReadOnlyList<AnnotationCandidate> CollectAnnotations(RhinoDoc doc)
        {
            var annotations = new List<AnnotationCandidate>();
            if (doc?.Objects == null)
            {
                return annotations;
            }

            // Deleted and internal objects are skipped before their geometry is inspected; only
            // text dots and text entities produce candidates.
            foreach (var rhObj in doc.Objects)
            {
                if (rhObj == null || rhObj.IsDeleted || IsInternalAnnotation(doc, rhObj))
                {
                    continue;
                }

                if (TryGetAnnotationCandidate(rhObj.Geometry, out var candidate) && candidate != null)
                {
                    annotations.Add(candidate);
                }
            }

            return annotations;
        }

        private static bool IsInternalAnnotation(RhinoDoc doc, RhinoObject rhinoObject)
        {
            if (rhinoObject?.Attributes == null)
            {
                return false;
            }

            var layerName = ResolveLayerPath(doc, rhinoObject);
            foreach (var internalLayerRoot in InternalLayerRoots)
            {
                if (string.Equals(layerName, internalLayerRoot, StringComparison.OrdinalIgnoreCase)
                    || layerName.StartsWith(internalLayerRoot + "::", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // An object carrying a non-blank value under any of these three user strings is also
            // treated as internal, whatever its layer.
            return !string.IsNullOrWhiteSpace(rhinoObject.Attributes.GetUserString("aea_run_id"))
                   || !string.IsNullOrWhiteSpace(rhinoObject.Attributes.GetUserString("aea_output_kind"))
                   || !string.IsNullOrWhiteSpace(rhinoObject.Attributes.GetUserString("aea_plan_id"));
        }

        private static string ResolveLayerPath(RhinoDoc doc, RhinoObject rhinoObject)
        {
            if (doc == null || rhinoObject?.Attributes == null)
            {
                return string.Empty;
            }

            var layerIndex = rhinoObject.Attributes.LayerIndex;
            // An out-of-range index gives an empty path, which matches no internal root.
            if (layerIndex < 0 || layerIndex >= doc.Layers.Count)
            {
                return string.Empty;
            }

            var layer = doc.Layers[layerIndex];
            // FullPath includes the parent layers joined with '::', which is the form the prefix
            // test in IsInternalAnnotation expects.
            return layer?.FullPath ?? layer?.Name ?? string.Empty;
        }

        private static bool TryGetAnnotationCandidate(GeometryBase geometry, out AnnotationCandidate candidate)
        {
            candidate = null;
            if (geometry == null)
            {
                return false;
            }

            string text = null;
            var point = Point3d.Unset;

            if (geometry is TextDot textDot)
            {
                text = textDot.Text;
                point = textDot.Point;
            }
            else if (geometry is TextEntity textEntity)
            {
                text = textEntity.PlainText;
                // A text entity is located by its plane origin, a dot by its anchor point.
                point = textEntity.Plane.Origin;
            }
            else
            {
                return false;
            }

            var normalizedText = NormalizeResolvedLabel(text);
            // Blank text, GUID-like text and invalid points are rejected here, so the matching
            // step never sees them.
            if (string.IsNullOrWhiteSpace(normalizedText) || !point.IsValid)
            {
                return false;
            }

            candidate = new AnnotationCandidate
            {
                Text = normalizedText,
                Point = point,
            };
            return true;
        }

        private static IReadOnlyDictionary<int, AnnotationCandidate> MatchAnnotationsToBreps(RhinoDoc doc, IReadOnlyList<Brep> breps, IReadOnlyList<AnnotationCandidate> annotations)
        {
            var matches = new Dictionary<int, AnnotationCandidate>();
            if (breps == null || annotations == null || breps.Count == 0 || annotations.Count == 0)
            {
                return matches;
            }

            // Example: in a document using metres the millimetre scale is 0.001, so the limits
            // become 0.003 and 0.05 model units, and their squares, 0.000009 and 0.0025, are
            // compared with squared distances.
            var preferredDistance = ConvertMillimetersToModelUnits(doc, PreferredMatchDistanceMm);
            var maxDistance = ConvertMillimetersToModelUnits(doc, MaxMatchDistanceMm);
            var preferredDistanceSq = preferredDistance * preferredDistance;
            var maxDistanceSq = maxDistance * maxDistance;

            var pairs = new List<AnnotationDistanceCandidate>();
            // Every annotation is measured against every brep, so the cost grows with their
            // product; a brep for which no face yields a usable closest point is skipped for that
            // annotation.
            for (var annotationIndex = 0; annotationIndex < annotations.Count; annotationIndex++)
            {
                var annotation = annotations[annotationIndex];
                for (var brepIndex = 0; brepIndex < breps.Count; brepIndex++)
                {
                    if (!TryGetClosestDistanceSquared(breps[brepIndex], annotation.Point, out var distanceSquared))
                    {
                        continue;
                    }

                    if (distanceSquared > maxDistanceSq)
                    {
                        continue;
                    }

                    pairs.Add(new AnnotationDistanceCandidate
                    {
                        AnnotationIndex = annotationIndex,
                        BrepIndex = brepIndex,
                        DistanceSquared = distanceSquared,
                    });
                }
            }

            if (pairs.Count == 0)
            {
                return matches;
            }

            var assignedAnnotations = new HashSet<int>();
            var assignedBreps = new HashSet<int>();
            // The shared sets carry assignments from the near pass into the far pass, and a pair
            // exactly at the preferred distance falls in the first pass. Example: annotation A is
            // 2 mm from brep 0 and 10 mm from brep 1, and B is 4 mm from brep 0. Pass one gives A
            // to brep 0; in pass two, B with brep 0 is skipped because that brep is taken, and A
            // with brep 1 because A is taken, so brep 1 and B stay unmatched.
            AssignPairs(pairs.Where(pair => pair.DistanceSquared <= preferredDistanceSq), assignedAnnotations, assignedBreps, matches, annotations);
            AssignPairs(pairs.Where(pair => pair.DistanceSquared > preferredDistanceSq), assignedAnnotations, assignedBreps, matches, annotations);
            return matches;
        }

        private static void AssignPairs(IEnumerable<AnnotationDistanceCandidate> pairs, ISet<int> assignedAnnotations, ISet<int> assignedBreps, IDictionary<int, AnnotationCandidate> matches, IReadOnlyList<AnnotationCandidate> annotations)
        {
            // Pairs are taken nearest first, with ties broken by the lower annotation index and
            // then the lower brep index, so the same input always gives the same matches.
            foreach (var pair in pairs.OrderBy(x => x.DistanceSquared).ThenBy(x => x.AnnotationIndex).ThenBy(x => x.BrepIndex))
            {
                if (assignedAnnotations.Contains(pair.AnnotationIndex)
                    || assignedBreps.Contains(pair.BrepIndex))
                {
                    continue;
                }

                assignedAnnotations.Add(pair.AnnotationIndex);
                assignedBreps.Add(pair.BrepIndex);
                // Keyed by brep index, which is how ResolveLabels looks matches up.
                matches[pair.BrepIndex] = annotations[pair.AnnotationIndex];
            }
        }

        /// <summary>
        /// Returns the smallest squared distance from the point to any face, counting only closest
        /// points that lie inside the face or on its trim boundary.
        /// </summary>
        private static bool TryGetClosestDistanceSquared(Brep brep, Point3d point, out double distanceSquared)
        {
            distanceSquared = double.PositiveInfinity;
            if (brep == null || !point.IsValid || brep.Faces == null || brep.Faces.Count == 0)
            {
                return false;
            }

            var found = false;
            foreach (var face in brep.Faces)
            {
                if (face == null || !face.ClosestPoint(point, out var u, out var v))
                {
                    continue;
                }

                // The closest point is found on the face's underlying surface and may fall in a
                // trimmed-away region; such points are ignored, so a brep whose faces all reject
                // the point returns false and is not paired.
                if (face.IsPointOnFace(u, v) == PointFaceRelation.Exterior)
                {
                    continue;
                }

                var closest = face.PointAt(u, v);
                if (!closest.IsValid)
                {
                    continue;
                }

                var currentSq = closest.DistanceToSquared(point);
                if (!found || currentSq < distanceSquared)
                {
                    distanceSquared = currentSq;
                    found = true;
                }
            }

            return found;
        }

        private static double ConvertMillimetersToModelUnits(RhinoDoc doc, double millimeters)
        {
            // Zero, negative and NaN inputs all return 0, because the negated comparison is true
            // for NaN.
            if (!(millimeters > 0))
            {
                return 0.0;
            }

            var modelUnitSystem = doc?.ModelUnitSystem ?? UnitSystem.None;
            // With no model unit system, model units are taken to be millimetres and the value is
            // returned unscaled; the same happens below when the scale factor is unusable.
            if (modelUnitSystem == UnitSystem.None)
            {
                return millimeters;
            }

            var scale = RhinoMath.UnitScale(UnitSystem.Millimeters, modelUnitSystem);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0)
            {
                return millimeters;
            }

            return millimeters * scale;
        }

        private static string NormalizeResolvedLabel(string value)
        {
            var sanitized = SanitizeLabel(value);
            if (string.IsNullOrWhiteSpace(sanitized))
            {
                return string.Empty;
            }

            // Text that parses as a GUID is discarded, so the caller falls back to its next label
            // source.
            return Guid.TryParse(sanitized, out _) ? string.Empty : sanitized;
        }

        private static string SanitizeLabel(string value)
        {
            var raw = value ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            // Only the text before the first carriage return or line feed is kept; for example, "
            // A12 " followed by a line break and notes becomes "A12".
            var firstLine = raw;
            var newLineIndex = firstLine.IndexOfAny(new[] { '\r', '\n' });
            if (newLineIndex >= 0)
            {
                firstLine = firstLine.Substring(0, newLineIndex);
            }

            var trimmed = firstLine.Trim();
            return trimmed.Length <= 0 ? string.Empty : trimmed;
        }
    }
}
