/*
 * Immutable description objects for a parameter catalog: a page holds sections, a section holds
 * items, and an item may offer a list of value choices. Every constructor replaces null strings
 * with empty strings and null collections with empty arrays, so consumers can read any property
 * without null checks.
 */
namespace ModelingCommands
{
    /// <summary>
    /// Pairs a stored Value with its display label; neither property is ever null.
    /// </summary>
    internal sealed class AeaParameterCatalogChoice
    {
        internal AeaParameterCatalogChoice(string value, string labelCn)
        {
            Value = value ?? string.Empty;
            LabelCn = labelCn ?? string.Empty;
        }

        internal string Value { get; }
        internal string LabelCn { get; }
    }

    internal sealed class AeaParameterCatalogItem
    {
        /// <summary>
        /// Path and SemanticKey may both be absent and then become empty strings, and Choices
        /// defaults to an empty array when omitted.
        /// </summary>
        internal AeaParameterCatalogItem(
            string? path,
            string? semanticKey,
            string nameCn,
            string? unit,
            AeaParameterValueKind valueKind,
            string descriptionCn,
            IReadOnlyList<AeaParameterCatalogChoice>? choices = null)
        {
            Path = path ?? string.Empty;
            SemanticKey = semanticKey ?? string.Empty;
            NameCn = nameCn ?? string.Empty;
            Unit = unit ?? string.Empty;
            ValueKind = valueKind;
            DescriptionCn = descriptionCn ?? string.Empty;
            Choices = choices ?? Array.Empty<AeaParameterCatalogChoice>();
        }

        internal string Path { get; }
        internal string SemanticKey { get; }
        internal string NameCn { get; }
        internal string Unit { get; }
        internal AeaParameterValueKind ValueKind { get; }
        internal string DescriptionCn { get; }
        internal IReadOnlyList<AeaParameterCatalogChoice> Choices { get; }
    }

    internal sealed class AeaParameterCatalogSection
    {
        internal AeaParameterCatalogSection(string id, string titleCn, IReadOnlyList<AeaParameterCatalogItem> items)
        {
            Id = id ?? string.Empty;
            TitleCn = titleCn ?? string.Empty;
            // The list is kept by reference, so later changes to a mutable list passed in stay
            // visible through Items.
            Items = items ?? Array.Empty<AeaParameterCatalogItem>();
        }

        internal string Id { get; }
        internal string TitleCn { get; }
        internal IReadOnlyList<AeaParameterCatalogItem> Items { get; }
    }

    internal sealed class AeaParameterCatalogPage
    {
        internal AeaParameterCatalogPage(string id, string titleCn, IReadOnlyList<AeaParameterCatalogSection> sections)
        {
            Id = id ?? string.Empty;
            TitleCn = titleCn ?? string.Empty;
            Sections = sections ?? Array.Empty<AeaParameterCatalogSection>();
        }

        internal string Id { get; }
        internal string TitleCn { get; }
        internal IReadOnlyList<AeaParameterCatalogSection> Sections { get; }
    }
}
