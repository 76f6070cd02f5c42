/*
 * Runs the JiaGongTu command: it collects Breps from the document, applies note and thickness
 * options, and hands normalized copies grouped by part number to ExecuteLayout. RunCommandImpl
 * first truncates the corner-fit log and clears the static corner cache. It then consumes one-shot
 * options from CommandInputBridge, collects items, prompts for a distance, and lays out with view
 * redraw suspended. Generated corner objects carry user-string metadata under the CornerMeta keys.
 * Collection skips objects with that marker or on generated helper layers, so those objects are
 * not laid out as parts. Diagnostics go to the command line and to a log file in the temp folder.
 */
using System.Globalization;
using System.Text;
using Eto.Drawing;
using ModelingCommands.Styles;
using ModelingCommands.Web;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace ModelingCommands;

/// <summary>
/// 从当前文档获取 Brep，复制到内存中，调整高度后排版成加工图。
/// </summary>
public sealed partial class JiaGongTuCommand : ExpiringCommandBase
{
    /// <summary>
    /// Attribute user-string key holding the part number; collection reads it first, then falls
    /// back to the object name, nearby text and the normalized Brep.
    /// </summary>
    private const string NumberUserKey = "num";
    private const string QuantityUserKey = "Quantity";
    private const string DotUserKey = "auto_number_label";
    private const double DefaultDistance = 9000;
    private const double MinDistance = 0.0;
    /// <summary>
    /// Floor for geometric tolerances: the layout tolerance and PointsClose never go below it, and
    /// the fold tests use the larger of it and the passed tolerance.
    /// </summary>
    private const double DistanceTolerance = 1e-6;

    private const double DefaultTextHeight = 1.0;
    /// <summary>
    /// Angle tolerance in degrees passed to FormatBrep when collected Breps are normalized.
    /// </summary>
    private const double AngleToleranceDegrees = 1;
    /// <summary>
    /// Static corner cache and its flags persist between runs of the command; RunCommandImpl resets
    /// them at the start of every run so no template carries over.
    /// </summary>
    private static CornerTemplate? s_cornerTemplate;
    private static bool s_cornerHasInnerDir;
    private static bool s_cornerHasInnerFaceNormal;
    private static bool s_cornerHasInnerFacePoint;
    private const int MaxMergeIterations = 30;
    private const double FramePadding = 50.0;
    private const double MinNoteCellHeight = 50.0;
    private const double NoteTableHeightRatio = 0.15;
    private const string FrameCurveName = "box_crv";
    private const string MainLayerName = "画图匠加工图";
    private const string LayerUserKey = "TargetLayer";
    private const string ThicknessUserKey = "thickness";
    private const double DefaultLayoutStart1 = 70.0;
    private const double DefaultLayoutStart2 = 150.0;
    private const double DefaultLayoutInterval = 350.0;
    private const double CornerInnerFaceGapMm = 0.0;
    private const double CornerThicknessClearanceMm = 2.0;
    private const double UprightFallbackMaxEdgeLengthMm = 600.0;
    private const double UprightFallbackMinDot = -0.2;
    private const int UprightFallbackMinMultiFoldCount = 2;
    private const string CornerHoleCountUserKey = "corner_hole_count";
    private const string CornerHoleSpacingUserKey = "corner_hole_spacing";
    private const string CornerHoleDiameterUserKey = "corner_hole_diameter";
    private const string CornerHoleEdgeDistanceUserKey = "corner_hole_edge_distance";
    private const double MaxFoldParallelDistance = 25.0;
    private const double FoldFaceParallelRefCosThreshold = 0.95;
    private const double EdgeOnCosThreshold = 0.02;
    private const double ReferenceExtraYOffset = 100.0;
    private const double NonInPlaceDotBelowOffset = 400.0;
    private const string CornerInnerFaceTag = "CornerInnerFace";
    private const string CornerInnerFaceHighlightLayer = "LORLARIA_角码内沿面";
    private const string FoldInnerFaceHighlightLayer = "LORLARIA_折边内沿面";
    private const string FoldInnerFaceRejectedHighlightLayer = "LORLARIA_折边内沿面_未加角码";
    private const string FoldHighlightFaceIndexKey = "LORLARIA_FoldHighlightFaceIndex";
    private const string FoldHighlightFaceLabelKey = "LORLARIA_FoldHighlightFaceLabel";
    private const double InnerFaceNormalCosThreshold = 0.985;
    /// <summary>
    /// Used by the fold support search: a candidate edge must overlap the boundary by at least 40%
    /// of its offset from it.
    /// </summary>
    private const double FoldSupportMinOverlapToOffsetRatio = 0.40;
    private const string CornerFitDebugLayer = "LORLARIA_CornerFitDebug";
    /// <summary>
    /// File name for the corner-fit log, placed in the system temp folder by GetCornerFitLogPath.
    /// </summary>
    private const string CornerFitLogFileName = "ModelingCommands_CornerFit.log";
    /// <summary>
    /// Keys for per-object corner metadata; the marker key holding '1' is what
    /// IsGeneratedCornerObject looks for.
    /// </summary>
    private const string CornerMetaMarkerKey = "LORLARIA_CornerMeta";
    private const string CornerMetaRoleKey = "LORLARIA_CornerRole";
    private const string CornerMetaSourceNameKey = "LORLARIA_CornerSourceName";
    private const string CornerMetaSourceIdKey = "LORLARIA_CornerSourceId";
    private const string CornerMetaDiagnosticTagKey = "LORLARIA_CornerDiagnosticTag";
    private const string CornerMetaSegmentIndexKey = "LORLARIA_CornerSegmentIndex";
    private const string CornerMetaDistanceKey = "LORLARIA_CornerDistance";
    private const string CornerMetaIsRedSegmentKey = "LORLARIA_CornerIsRedSegment";
    private const string CornerMetaFallbackKey = "LORLARIA_CornerUsedFallbackConstraint";
    private const string CornerMetaTranslationSnapKey = "LORLARIA_CornerRecoveredByTranslationSnap";
    private const string CornerMetaReversedSourceKey = "LORLARIA_CornerUsedReversedSourceEdge";
    private const string CornerMetaOverlapPassKey = "LORLARIA_CornerOverlapPass";
    private const string CornerMetaValidationPassKey = "LORLARIA_CornerValidationPass";
    private const string CornerMetaInwardPassKey = "LORLARIA_CornerInwardPass";
    private const string CornerMetaOrientationPassKey = "LORLARIA_CornerOrientationPass";
    private const string CornerMetaUprightPassKey = "LORLARIA_CornerUprightPass";
    private const string CornerMetaStatusKey = "LORLARIA_CornerStatus";
    private const string CornerMetaOrientationAxesKey = "LORLARIA_CornerOrientationAxes";
    private const string CornerMetaXDotKey = "LORLARIA_CornerXDot";
    private const string CornerMetaYDotKey = "LORLARIA_CornerYDot";
    private const string CornerMetaZDotKey = "LORLARIA_CornerZDot";
    private const string CornerMetaUprightDotKey = "LORLARIA_CornerUprightDot";
    private const string CornerMetaInwardDotKey = "LORLARIA_CornerInwardDot";
    private const string CornerMetaFaceErrorKey = "LORLARIA_CornerFaceError";
    private const string CornerMetaEdgeErrorKey = "LORLARIA_CornerEdgeError";
    private const string CornerMetaNormalDotKey = "LORLARIA_CornerNormalDot";

    public override string EnglishName => "JiaGongTu";

    protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
    {
        if (doc is null)
        {
            return Result.Failure;
        }
        // The log is truncated at the start of each run so it holds only this run's corner-fit
        // diagnostics.
        ResetCornerFitLog();
        // 每次运行都清理角码缓存
        s_cornerTemplate = null;
        s_cornerInnerDir = Vector3d.Unset;
        s_cornerHasInnerDir = false;
        s_cornerInnerFaceNormal = Vector3d.Unset;
        s_cornerHasInnerFaceNormal = false;
        s_cornerInnerFacePoint = Point3d.Unset;
        s_cornerHasInnerFacePoint = false;
        // Options arrive through CommandInputBridge as one-shot values that each TryConsume call
        // takes if set; when absent, the defaults here apply: no notes, in-place on and no forced
        // flattening.
        JiaGongTuNoteOptions? notes = null;
        if (CommandInputBridge.TryConsumeJiaGongTuNotes(out var parsedNotes))
        {
            notes = parsedNotes;
        }

        var inPlace = true;
        if (CommandInputBridge.TryConsumeJiaGongTuInPlace(out var parsedInPlace))
        {
            inPlace = parsedInPlace;
        }
        CommandInputBridge.TryConsumeJiaGongTuThicknessLines(out var drawThicknessLines);
        CommandInputBridge.TryConsumeJiaGongTuApplyCommonNotes(out var applyCommonNotes);
        var forceFlattenZ0 = false;
        if (CommandInputBridge.TryConsumeJiaGongTuForceFlattenZ0(out var parsedForceFlattenZ0))
        {
            forceFlattenZ0 = parsedForceFlattenZ0;
        }

        // The thickness-line layer is created up front only when thickness lines are requested.
        if (drawThicknessLines)
        {
            EnsureProcessingLayer(doc, "LORLARIA_料厚线");
        }

        // Collection runs before the distance prompt; a cancel or failure from either is returned
        // unchanged.
        var collectResult = TryCollectBreps(doc, inPlace, out var items);
        if (collectResult != Result.Success)
        {
            return collectResult;
        }

        var distance = PromptForDistance(out var distanceResult);
        if (distanceResult != Result.Success)
        {
            return distanceResult;
        }

        // Negative distances are clamped to 0.
        if (distance < 0)
        {
            distance = 0;
        }

        if (items.Count == 0)
        {
            RhinoApp.WriteLine("未找到可用于加工图的 Brep。");
            return Result.Cancel;
        }

        var lorlariaDimStyle = DimStyleManager.EnsureLorlariaDimStyles(doc);
        // 指定标注样式（可选）：由 CommandInputBridge 注入
        string? requestedDimStyleName = null;
        if (CommandInputBridge.TryConsumeJiaGongTuDimStyle(out var consumedDimStyleName))
        {
            requestedDimStyleName = consumedDimStyleName;
        }
        // Fallback order: the fixed style name looked up without regard to case, then the ensured
        // custom style, then the current style, then the first style in the table.
        var dimStyle = FindDimStyleIgnoreCase(doc, "LORLARIA-50") ?? lorlariaDimStyle ?? doc.DimStyles.Current;
        if (dimStyle is null && doc.DimStyles.Count > 0)
        {
            dimStyle = doc.DimStyles[0];
        }
        // 传入的标注样式只做匹配校验，找不到时改为自动匹配
        if (!string.IsNullOrWhiteSpace(requestedDimStyleName))
        {
            // A matched name is only validated here; it is passed to ExecuteLayout separately from
            // the preferred text style.
            var matched = FindDimStyleIgnoreCase(doc, requestedDimStyleName!);
            if (matched is null)
            {
                RhinoApp.WriteLine("未找到标注样式 {0}，将改为自动匹配。", requestedDimStyleName);
                requestedDimStyleName = null;
            }
        }

        // Notes go onto each item's duplicated attributes, so the source objects' attributes are
        // not changed by this step.
        if (notes is not null)
        {
            foreach (var item in items)
            {
                ApplyNoteOptionsToAttributes(doc, notes, item.Attributes, applyCommonNotes);
            }
        }

        // Fills a missing thickness from the notes both on the item copy and on the source object
        // in the document; existing values are never overwritten.
        if (drawThicknessLines && notes is not null && !string.IsNullOrWhiteSpace(notes.Thickness))
        {
            var thicknessValue = notes.Thickness!.Trim();
            HashSet<Guid> touchedSourceIds = new();
            foreach (var item in items)
            {
                if (item is null)
                {
                    continue;
                }

                // 仅为“缺少厚度”的工件统一补上本次文本框中的厚度，不覆盖已有厚度值。
                if (item.Attributes is not null && string.IsNullOrWhiteSpace(item.Attributes.GetUserString(ThicknessUserKey)))
                {
                    item.Attributes.SetUserString(ThicknessUserKey, thicknessValue);
                }

                // HashSet.Add returns false for a repeated source id, so each source object is
                // checked and modified at most once even when several items share it.
                if (item.SourceId != Guid.Empty && touchedSourceIds.Add(item.SourceId))
                {
                    var sourceObject = doc.Objects.FindId(item.SourceId);
                    if (sourceObject is not null)
                    {
                        if (string.IsNullOrWhiteSpace(sourceObject.Attributes.GetUserString(ThicknessUserKey)))
                        {
                            var updatedAttributes = sourceObject.Attributes.Duplicate();
                            updatedAttributes.SetUserString(ThicknessUserKey, thicknessValue);
                            doc.Objects.ModifyAttributes(item.SourceId, updatedAttributes, true);
                        }
                    }
                }
            }
        }

        bool skipEmptyNumbers;
        if (CommandInputBridge.TryConsumeJiaGongTuSkipEmpty(out var parsedSkip))
        {
            skipEmptyNumbers = parsedSkip;
        }
        else
        {
            skipEmptyNumbers = false;
        }
        // When skipping, only items with a non-blank number are laid out; items keeps the full
        // list so the skipped count can be reported at the end.
        var itemsForLayout = skipEmptyNumbers
            ? items.Where(i => !string.IsNullOrWhiteSpace(i.Number)).ToList()
            : items;

        if (skipEmptyNumbers && itemsForLayout.Count == 0)
        {
            RhinoApp.WriteLine("没有编号工件可生成");
            return Result.Cancel;
        }

        // Items are grouped by number, and the grid is sized from the number of groups, not the
        // number of items.
        var groups = GroupByNumber(itemsForLayout);
        var gridSize = ComputeGridSize(groups.Count);
        // Layout uses the model absolute tolerance, but never less than DistanceTolerance.
        var tolerance = Math.Max(doc.ModelAbsoluteTolerance, DistanceTolerance);

        // Redraw is restored in finally, so an exception in ExecuteLayout still re-enables drawing
        // and refreshes the views.
        var initialViewRedrawEnabled = doc.Views.RedrawEnabled;
        doc.Views.RedrawEnabled = false;
        try
        {
            // If every lookup fails a new default DimensionStyle is used, so layout always
            // receives a text style.
            var preferredTextStyle = dimStyle ?? doc.DimStyles.Current ?? (doc.DimStyles.Count > 0 ? doc.DimStyles[0] : new DimensionStyle());
            ExecuteLayout(
                doc,
                groups,
                gridSize,
                distance,
                tolerance,
                requestedDimStyleName,
                preferredTextStyle,
                inPlace,
                drawThicknessLines,
                applyCommonNotes,
                forceFlattenZ0);
        }
        finally
        {
            doc.Views.RedrawEnabled = initialViewRedrawEnabled;
            doc.Views.Redraw();
        }

        RhinoApp.WriteLine("加工图排版完成，唯一编号 {0} 个，总工件 {1} 个。", groups.Count, itemsForLayout.Count);

        if (skipEmptyNumbers)
        {
            var skippedCount = items.Count - itemsForLayout.Count;
            if (skippedCount > 0)
            {
                RhinoApp.WriteLine("已排除未编号工件 {0} 个。", skippedCount);
            }
        }

        return Result.Success;
    }

    /// <summary>
    /// Falls back to the bare file name, relative to the current directory, if the temp path cannot
    /// be read.
    /// </summary>
    private static string GetCornerFitLogPath()
    {
        try
        {
            return Path.Combine(Path.GetTempPath(), CornerFitLogFileName);
        }
        catch
        {
            return CornerFitLogFileName;
        }
    }

    private static void ResetCornerFitLog()
    {
        try
        {
            // Writing an empty string with BOM-less UTF-8 creates the file or truncates it to zero
            // length.
            File.WriteAllText(GetCornerFitLogPath(), string.Empty, new UTF8Encoding(false));
        }
        catch
        {
            // 忽略日志清理失败
        }
    }

    /// <summary>
    /// Blank messages are dropped. Others go to the command line and are appended to the log with a
    /// round-trip 'O' timestamp; file errors are swallowed so logging never stops the command.
    /// </summary>
    private static void WriteCornerFitDiagnostic(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        RhinoApp.WriteLine(message);
        try
        {
            var line = string.Format(
                CultureInfo.InvariantCulture,
                "{0} {1}{2}",
                DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
                message,
                Environment.NewLine);
            File.AppendAllText(GetCornerFitLogPath(), line, new UTF8Encoding(false));
        }
        catch
        {
            // 忽略日志写入失败
        }
    }

    /// <summary>
    /// NaN and infinity become empty strings; other values use 'G17', which round-trips a double,
    /// with the invariant culture so the decimal separator is always '.'.
    /// </summary>
    private static string FormatCornerMetaDouble(double value)
    {
        return double.IsNaN(value) || double.IsInfinity(value)
            ? string.Empty
            : value.ToString("G17", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes every metadata field onto the geometry as user strings, so they stay with any object
    /// added from it. Booleans become '1' or '0', and a negative segment index or null text becomes
    /// empty.
    /// </summary>
    private static void ApplyCornerPlacementMetadata(
        GeometryBase geometry,
        CornerPlacementMetadata? metadata,
        string role)
    {
        if (geometry is null || metadata is null)
        {
            return;
        }

        geometry.SetUserString(CornerMetaMarkerKey, "1");
        geometry.SetUserString(CornerMetaRoleKey, role ?? string.Empty);
        geometry.SetUserString(CornerMetaSourceNameKey, metadata.SourceName ?? string.Empty);
        geometry.SetUserString(CornerMetaSourceIdKey, metadata.SourceIdText ?? string.Empty);
        geometry.SetUserString(CornerMetaDiagnosticTagKey, metadata.DiagnosticTag ?? string.Empty);
        geometry.SetUserString(CornerMetaSegmentIndexKey,
            metadata.SegmentIndex >= 0
                ? metadata.SegmentIndex.ToString(CultureInfo.InvariantCulture)
                : string.Empty);
        geometry.SetUserString(CornerMetaDistanceKey, FormatCornerMetaDouble(metadata.Distance));
        geometry.SetUserString(CornerMetaIsRedSegmentKey, metadata.IsRedSegment ? "1" : "0");
        geometry.SetUserString(CornerMetaFallbackKey, metadata.UsedFallbackConstraint ? "1" : "0");
        geometry.SetUserString(CornerMetaTranslationSnapKey, metadata.RecoveredByTranslationSnap ? "1" : "0");
        geometry.SetUserString(CornerMetaReversedSourceKey, metadata.UsedReversedSourceEdge ? "1" : "0");
        geometry.SetUserString(CornerMetaOverlapPassKey, metadata.OverlapPass ? "1" : "0");
        geometry.SetUserString(CornerMetaValidationPassKey, metadata.ValidationPass ? "1" : "0");
        geometry.SetUserString(CornerMetaInwardPassKey, metadata.InwardPass ? "1" : "0");
        geometry.SetUserString(CornerMetaOrientationPassKey, metadata.OrientationPass ? "1" : "0");
        geometry.SetUserString(CornerMetaUprightPassKey, metadata.UprightPass ? "1" : "0");
        geometry.SetUserString(CornerMetaStatusKey, metadata.Status ?? string.Empty);
        geometry.SetUserString(CornerMetaOrientationAxesKey, metadata.OrientationAxes ?? string.Empty);
        geometry.SetUserString(CornerMetaXDotKey, FormatCornerMetaDouble(metadata.XDot));
        geometry.SetUserString(CornerMetaYDotKey, FormatCornerMetaDouble(metadata.YDot));
        geometry.SetUserString(CornerMetaZDotKey, FormatCornerMetaDouble(metadata.ZDot));
        geometry.SetUserString(CornerMetaUprightDotKey, FormatCornerMetaDouble(metadata.UprightDot));
        geometry.SetUserString(CornerMetaInwardDotKey, FormatCornerMetaDouble(metadata.InwardDot));
        geometry.SetUserString(CornerMetaFaceErrorKey, FormatCornerMetaDouble(metadata.FaceError));
        geometry.SetUserString(CornerMetaEdgeErrorKey, FormatCornerMetaDouble(metadata.EdgeError));
        geometry.SetUserString(CornerMetaNormalDotKey, FormatCornerMetaDouble(metadata.NormalDot));
    }

    /// <summary>
    /// The marker is checked on the attributes first, then on the geometry, where
    /// ApplyCornerPlacementMetadata writes it; only the exact text '1' counts.
    /// </summary>
    private static bool IsGeneratedCornerObject(RhinoObject? obj)
    {
        if (obj is null)
        {
            return false;
        }

        var hasAttributesMarker = string.Equals(obj.Attributes?.GetUserString(CornerMetaMarkerKey) ?? string.Empty, "1", StringComparison.Ordinal);
        if (hasAttributesMarker)
        {
            return true;
        }

        return string.Equals(obj.Geometry?.GetUserString(CornerMetaMarkerKey) ?? string.Empty, "1", StringComparison.Ordinal);
    }

    private static bool IsGeneratedCornerHelperLayer(RhinoDoc? doc, RhinoObject? obj)
    {
        if (doc is null || obj is null)
        {
            return false;
        }

        // A missing attribute or an out-of-range layer index counts as not being on a helper
        // layer.
        var layerIndex = obj.Attributes?.LayerIndex ?? -1;
        if (layerIndex < 0 || layerIndex >= doc.Layers.Count)
        {
            return false;
        }

        // The normalized layer name is matched without regard to case against four fixed helper
        // layer names.
        var fullLayerName = NormalizeLayerName(doc.Layers[layerIndex].Name);
        return string.Equals(fullLayerName, "LORLARIA_三维模型", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fullLayerName, "LORLARIA_其它线", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fullLayerName, FoldInnerFaceHighlightLayer, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fullLayerName, CornerInnerFaceHighlightLayer, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An object is skipped during collection if it carries the corner marker or sits on one of the
    /// helper layers.
    /// </summary>
    private static bool ShouldSkipCornerSourceObject(RhinoDoc doc, RhinoObject? obj)
    {
        return IsGeneratedCornerObject(obj) || IsGeneratedCornerHelperLayer(doc, obj);
    }

    /// <summary>
    /// Prefers the attribute value and falls back to the geometry value; the result is trimmed, and
    /// empty when neither is set.
    /// </summary>
    private static string GetGeneratedCornerSourceId(RhinoObject? obj)
    {
        if (obj is null)
        {
            return string.Empty;
        }

        var attrValue = obj.Attributes?.GetUserString(CornerMetaSourceIdKey) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(attrValue))
        {
            return attrValue.Trim();
        }

        return (obj.Geometry?.GetUserString(CornerMetaSourceIdKey) ?? string.Empty).Trim();
    }

    /// <summary>
    /// Writes only the marker, role, source name and source id, enough for highlights to be
    /// recognized and deleted like placed corners; Guid.Empty is stored as empty text, so it never
    /// matches a deletion.
    /// </summary>
    private static void ApplyGeneratedCornerHighlightMetadata(
        GeometryBase geometry,
        Guid sourceId,
        string sourceName,
        string role)
    {
        if (geometry is null)
        {
            return;
        }

        geometry.SetUserString(CornerMetaMarkerKey, "1");
        geometry.SetUserString(CornerMetaRoleKey, role ?? string.Empty);
        geometry.SetUserString(CornerMetaSourceNameKey, sourceName ?? string.Empty);
        geometry.SetUserString(CornerMetaSourceIdKey, sourceId == Guid.Empty ? string.Empty : sourceId.ToString("D"));
    }

    /// <summary>
    /// Example: face index 7 stores '7' under the index key and 'F7' under the label key.
    /// </summary>
    private static void ApplyFoldHighlightFaceMetadata(Brep faceBrep, int faceIndex)
    {
        if (faceBrep is null || !faceBrep.IsValid || faceIndex < 0)
        {
            return;
        }

        var text = faceIndex.ToString(CultureInfo.InvariantCulture);
        faceBrep.SetUserString(FoldHighlightFaceIndexKey, text);
        faceBrep.SetUserString(FoldHighlightFaceLabelKey, "F" + text);
    }

    /// <summary>
    /// Succeeds only for a valid Brep with a non-blank label whose first face gives a valid sample
    /// point from TryGetFaceSample; that point becomes the label anchor.
    /// </summary>
    private static bool TryGetFoldHighlightLabel(
        Brep? faceBrep,
        out string label,
        out Point3d anchor)
    {
        label = string.Empty;
        anchor = Point3d.Unset;
        if (faceBrep is null || !faceBrep.IsValid)
        {
            return false;
        }

        label = (faceBrep.GetUserString(FoldHighlightFaceLabelKey) ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            return false;
        }

        if (faceBrep.Faces.Count <= 0)
        {
            return false;
        }

        var face = faceBrep.Faces[0];
        if (face is null || !TryGetFaceSample(face, out _, out anchor, out _))
        {
            return false;
        }

        return anchor.IsValid;
    }

    /// <summary>
    /// Ids are gathered first and deleted afterwards, so the object list is not changed while it is
    /// enumerated. Source ids are compared in 'D' format without regard to case, and the return
    /// counts the ids gathered.
    /// </summary>
    private static int DeleteGeneratedCornerObjectsForSource(RhinoDoc doc, Guid sourceId)
    {
        if (doc is null || sourceId == Guid.Empty)
        {
            return 0;
        }

        var sourceIdText = sourceId.ToString("D");
        var idsToDelete = new List<Guid>();
        var allObjects = doc.Objects.GetObjectList(ObjectType.AnyObject);
        if (allObjects is null)
        {
            return 0;
        }

        foreach (var obj in allObjects)
        {
            if (obj is null || obj.IsDeleted || !IsGeneratedCornerObject(obj))
            {
                continue;
            }

            if (!string.Equals(GetGeneratedCornerSourceId(obj), sourceIdText, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            idsToDelete.Add(obj.Id);
        }

        foreach (var id in idsToDelete)
        {
            if (id != Guid.Empty)
            {
                doc.Objects.Delete(id, true);
            }
        }

        return idsToDelete.Count;
    }

    /// <summary>
    /// Two modes build the same BrepItem for each object. In-place mode takes one multi-selection,
    /// with pre-selection allowed and groups expanded; otherwise the user picks Breps one at a time
    /// until Enter.
    /// </summary>
    private static Result TryCollectBreps(RhinoDoc doc, bool inPlace, out List<BrepItem> items)
    {
        items = new List<BrepItem>();

        if (inPlace)
        {
            using var go = new GetObject();
            go.SetCommandPrompt("选择需要原位直出加工图的 Brep（可多选）");
            go.GeometryFilter = ObjectType.Brep | ObjectType.Surface | ObjectType.PolysrfFilter;
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = false;
            go.SubObjectSelect = false;
            go.AcceptNothing(false);
            go.GroupSelect = true;
            // GetMultiple(1, 0) asks for at least one object with no upper limit; cancel ends the
            // command.
            if (go.GetMultiple(1, 0) == GetResult.Cancel)
            {
                return Result.Cancel;
            }

            if (go.CommandResult() != Result.Success)
            {
                return go.CommandResult();
            }

            for (var i = 0; i < go.ObjectCount; i++)
            {
                var objRef = go.Object(i);
                var rhObj = objRef.Object();
                if (rhObj is null)
                {
                    continue;
                }
                // Generated corners and helper-layer objects are excluded, so they are never laid
                // out as parts.
                if (ShouldSkipCornerSourceObject(doc, rhObj))
                {
                    continue;
                }

                // A selected surface is converted to a Brep, so single surfaces can be laid out as
                // well.
                var brep = objRef.Brep();
                if (brep is null)
                {
                    var surface = objRef.Surface();
                    if (surface is not null)
                    {
                        brep = surface.ToBrep();
                    }
                }

                if (brep is null || !brep.IsValid)
                {
                    continue;
                }

                // The Brep is normalized with the 1° angle tolerance and the model tolerance; a
                // null result drops the object.
                var normalized = FormatBrep(brep, AngleToleranceDegrees, doc.ModelAbsoluteTolerance, true);
                if (normalized is null)
                {
                    continue;
                }

                // The box comes from the source object's geometry, not the normalized copy; it
                // gives the center and the world-axis width, height and thickness.
                var boundingBox = rhObj.Geometry.GetBoundingBox(true);
                if (!boundingBox.IsValid)
                {
                    continue;
                }

                // Number lookup order: the 'num' user string, the object name, the text of an
                // annotation or text dot anchored inside the bounding box, then the 'num' user
                // string on the normalized Brep.
                var number = rhObj.Attributes.GetUserString(NumberUserKey);
                if (string.IsNullOrWhiteSpace(number))
                {
                    number = rhObj.Name;
                }

                if (string.IsNullOrWhiteSpace(number))
                {
                    // Every annotation and text dot in the document is scanned, and the first one
                    // in table order whose anchor lies in the box wins.
                    var textObjects = doc.Objects.FindByObjectType(ObjectType.Annotation | ObjectType.TextDot);
                    if (textObjects is not null)
                    {
                        foreach (var textObj in textObjects)
                        {
                            if (textObj.Id == rhObj.Id)
                            {
                                continue;
                            }
                            if (!AnnotationTextUtil.TryGetTextAndAnchor(textObj.Geometry, out var text, out var anchor))
                            {
                                continue;
                            }
                            if (!boundingBox.Contains(anchor))
                            {
                                continue;
                            }
                            number = text;
                            break;
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(number))
                {
                    number = normalized.GetUserString(NumberUserKey) ?? string.Empty;
                }

                var normalizedNumber = number ?? string.Empty;
                var width = Math.Abs(boundingBox.Max.X - boundingBox.Min.X);
                var height = Math.Abs(boundingBox.Max.Y - boundingBox.Min.Y);
                var thickness = Math.Abs(boundingBox.Max.Z - boundingBox.Min.Z);
                var order = ParseIdentifier(normalizedNumber);
                // Attributes are duplicated, so later note and thickness edits change the item's
                // copy rather than the source object.
                var attributes = rhObj.Attributes?.Duplicate() ?? doc.CreateDefaultAttributes();
                items.Add(new BrepItem(normalized, normalizedNumber, order, boundingBox.Center, width, height, thickness, attributes, rhObj.Id));
            }

            // If every selected object was filtered out, the command is cancelled.
            if (items.Count <= 0)
            {
                return Result.Cancel;
            }

            return Result.Success;
        }

        // Picking loop: pre-selection is off and Enter ends it. Each pass handles one object with
        // the same steps as the in-place path.
        while (true)
        {
            using var get = new GetObject();
            get.SetCommandPrompt(items.Count == 0
                ? "逐个点击需要排版的 Brep（回车结束）"
                : "继续点击下一个 Brep（回车结束）");
            get.GeometryFilter = ObjectType.Brep | ObjectType.Surface | ObjectType.PolysrfFilter;
            get.EnablePreSelect(false, false);
            get.DeselectAllBeforePostSelect = false;
            get.SubObjectSelect = false;
            // Accepting nothing lets Enter return GetResult.Nothing, which ends the loop instead
            // of cancelling.
            get.AcceptNothing(true);
            var result = get.Get();
            if (result == GetResult.Cancel)
            {
                return Result.Cancel;
            }

            if (result == GetResult.Nothing)
            {
                break;
            }

            if (get.CommandResult() != Result.Success)
            {
                return get.CommandResult();
            }

            var objRef = get.Object(0);
            var rhObj = objRef.Object();
            if (rhObj is null)
            {
                continue;
            }
            if (ShouldSkipCornerSourceObject(doc, rhObj))
            {
                continue;
            }

            var brep = objRef.Brep();
            if (brep is null)
            {
                var surface = objRef.Surface();
                if (surface is not null)
                {
                    brep = surface.ToBrep();
                }
            }

            if (brep is null || !brep.IsValid)
            {
                continue;
            }

            var normalized = FormatBrep(brep, AngleToleranceDegrees, doc.ModelAbsoluteTolerance, true);
            if (normalized is null)
            {
                continue;
            }

            var boundingBox = rhObj.Geometry.GetBoundingBox(true);
            if (!boundingBox.IsValid)
            {
                continue;
            }

            var number = rhObj.Attributes.GetUserString(NumberUserKey);
            if (string.IsNullOrWhiteSpace(number))
            {
                number = rhObj.Name;
            }

            if (string.IsNullOrWhiteSpace(number))
            {
                var textObjects = doc.Objects.FindByObjectType(ObjectType.Annotation | ObjectType.TextDot);
                if (textObjects is not null)
                {
                    foreach (var textObj in textObjects)
                    {
                        if (textObj.Id == rhObj.Id)
                        {
                            continue;
                        }
                        if (!AnnotationTextUtil.TryGetTextAndAnchor(textObj.Geometry, out var text, out var anchor))
                        {
                            continue;
                        }
                        if (!boundingBox.Contains(anchor))
                        {
                            continue;
                        }
                        number = text;
                        break;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(number))
            {
                number = normalized.GetUserString(NumberUserKey) ?? string.Empty;
            }

            var normalizedNumber = number ?? string.Empty;
            var width = Math.Abs(boundingBox.Max.X - boundingBox.Min.X);
            var height = Math.Abs(boundingBox.Max.Y - boundingBox.Min.Y);
            var thickness = Math.Abs(boundingBox.Max.Z - boundingBox.Min.Z);
            var order = ParseIdentifier(normalizedNumber);
            var attributesForItem = rhObj.Attributes?.Duplicate() ?? doc.CreateDefaultAttributes();
            items.Add(new BrepItem(normalized, normalizedNumber, order, boundingBox.Center, width, height, thickness, attributesForItem, rhObj.Id));
        }

        // Pressing Enter before any valid Brep was collected prints a message and cancels.
        if (items.Count == 0)
        {
            RhinoApp.WriteLine("未找到有效的 Brep，或者它们缺少 \"Quantity\" 属性。");
            return Result.Cancel;
        }

        return Result.Success;
    }

}
