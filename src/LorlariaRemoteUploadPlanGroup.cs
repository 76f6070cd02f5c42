/*
 * Groups selected workpieces that are sent as one upload, with a representative workpiece and the
 * full list of workpieces it stands for. The list is filtered and ordered by SourceSelectionIndex
 * at construction, and it always holds at least one entry, so OriginalInstanceCount is at least 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModelingCommands
{
    internal sealed class LorlariaRemoteUploadPlanGroup
    {
        private readonly List<LorlariaSelectedWorkpiece> sourceWorkpieces;

        internal LorlariaRemoteUploadPlanGroup(
            LorlariaSelectedWorkpiece representativeWorkpiece,
            IEnumerable<LorlariaSelectedWorkpiece> sourceWorkpieces)
        {
            RepresentativeWorkpiece = representativeWorkpiece ?? throw new ArgumentNullException(nameof(representativeWorkpiece));
            // Null entries are dropped, and the sources are sorted by selection index; a null
            // sequence gives an empty list.
            this.sourceWorkpieces = sourceWorkpieces?
                .Where(x => x != null)
                .OrderBy(x => x.SourceSelectionIndex)
                .ToList()
                ?? new List<LorlariaSelectedWorkpiece>();

            // An empty group falls back to the representative, so the instance count is 1 rather
            // than 0.
            if (this.sourceWorkpieces.Count == 0)
            {
                this.sourceWorkpieces.Add(RepresentativeWorkpiece);
            }
        }

        internal LorlariaSelectedWorkpiece RepresentativeWorkpiece { get; }

        internal IReadOnlyList<LorlariaSelectedWorkpiece> SourceWorkpieces => sourceWorkpieces;

        internal int OriginalInstanceCount => sourceWorkpieces.Count;

        /// <summary>
        /// Appends to the end without re-sorting, so a later addition may break the selection-index
        /// order; null is ignored.
        /// </summary>
        internal void AddSourceWorkpiece(LorlariaSelectedWorkpiece workpiece)
        {
            if (workpiece == null)
            {
                return;
            }

            sourceWorkpieces.Add(workpiece);
        }
    }
}
