using System.Collections.Generic;

namespace DOCXCompare;

/// <summary>One element of a parsed custom XML part, for the readable tree view.</summary>
public sealed record XmlNodeInfo
{
    public string Name { get; init; } = "";

    /// <summary>The trimmed text of an element with no child elements; null otherwise or when blank.</summary>
    public string? Value { get; init; }

    public IReadOnlyList<XmlNodeAttr> Attributes { get; init; } = [];
    public IReadOnlyList<XmlNodeInfo> Children { get; init; } = [];
}
