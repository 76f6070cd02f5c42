using Rhino.Geometry;

namespace ModelingCommands
{
  /// <summary>
  /// Helpers for reading anchors/text payloads out of TextDot / TextEntity / AnnotationBase.
  /// </summary>
  internal static class AnnotationTextUtil
  {
    /// <summary>
    /// Resolves a representative 3D anchor for any annotation geometry.
    /// TextDot -> Point, TextEntity -> Plane.Origin (with bbox fallback), AnnotationBase -> bbox center.
    /// </summary>
    public static bool TryGetAnchorPoint(GeometryBase geometry, out Point3d anchor)
    {
      // Starts Unset so every false return leaves an invalid point.
      anchor = Point3d.Unset;
      if (geometry == null)
      {
        return false;
      }

      switch (geometry)
      {
        case TextDot textDot:
          anchor = textDot.Point;
          return anchor.IsValid;
        // TextEntity derives from AnnotationBase, so this case must stay ahead of the general one
        // to keep the plane origin rather than the box center.
        case TextEntity textEntity:
          anchor = textEntity.Plane.Origin;
          if (!anchor.IsValid)
          {
            // Falls back to the accurate bounding box center when the plane origin is invalid.
            anchor = textEntity.GetBoundingBox(true).Center;
          }
          return anchor.IsValid;
        case AnnotationBase annotationBase:
          anchor = annotationBase.GetBoundingBox(true).Center;
          return anchor.IsValid;
      }

      return false;
    }

    /// <summary>
    /// Combined text + anchor resolution used by annotation-aware features.
    /// Returns the plain text and a valid anchor point.
    /// </summary>
    public static bool TryGetTextAndAnchor(GeometryBase geometry, out string text, out Point3d anchor)
    {
      text = string.Empty;
      anchor = Point3d.Unset;
      if (geometry == null)
      {
        return false;
      }

      switch (geometry)
      {
        case TextDot textDot:
          text = textDot.Text ?? string.Empty;
          anchor = textDot.Point;
          break;
        case TextEntity textEntity:
          text = textEntity.PlainText ?? string.Empty;
          anchor = textEntity.Plane.Origin;
          if (!anchor.IsValid)
          {
            anchor = textEntity.GetBoundingBox(true).Center;
          }
          break;
        case AnnotationBase annotationBase:
          text = annotationBase.PlainText ?? string.Empty;
          anchor = annotationBase.GetBoundingBox(true).Center;
          break;
        default:
          return false;
      }

      // Whitespace-only text fails even with a valid anchor, yet both out values stay filled, so
      // callers must check the result.
      return anchor.IsValid && !string.IsNullOrWhiteSpace(text);
    }
  }
}
