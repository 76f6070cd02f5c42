/*
 * Immutable record of one picked workpiece: its source object id, its brep, a display label, the
 * raw number text with a trimmed form, and its position among the valid picks.
 */
using System;
using Rhino.Geometry;

namespace ModelingCommands
{
    internal sealed class LorlariaSelectedWorkpiece
    {
        internal LorlariaSelectedWorkpiece(Guid sourceObjectId, Brep brep, string label, string rawNumber, int sourceSelectionIndex)
        {
            SourceObjectId = sourceObjectId;
            Brep = brep ?? throw new ArgumentNullException(nameof(brep));
            Label = label ?? string.Empty;
            RawNumber = rawNumber ?? string.Empty;
            // A null label or null number becomes an empty string, and a null brep throws.
            // NormalizedRawNumber is RawNumber with the surrounding whitespace removed.
            NormalizedRawNumber = RawNumber.Trim();
            SourceSelectionIndex = sourceSelectionIndex;
        }

        internal Guid SourceObjectId { get; }

        internal Brep Brep { get; }

        internal string Label { get; }

        internal string RawNumber { get; }

        internal string NormalizedRawNumber { get; }

        internal int SourceSelectionIndex { get; }
    }
}
