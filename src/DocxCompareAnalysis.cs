using System.Collections.Generic;

namespace DOCXCompare;
public sealed record MetadataAssessment(MetadataRisk Risk, IReadOnlyList<string> Findings, IReadOnlyList<string> AiSignatures);
public sealed record CleanReport(string FileName, IReadOnlyList<CleanItem> Items, IReadOnlyList<string> AiSignatures, int CommentCount);
public sealed record DocumentStatus(MetadataAssessment Metadata, bool HasTrackedChanges, bool HasComments);
/// <summary>
/// Parsed view of a custom XML part: its root name, a summary, the element tree and the raw XML.
/// </summary>
public sealed record CustomXmlInfo(string RootName, string Summary, XmlNodeInfo Tree, string RawXml);
public sealed record XmlNodeAttr(string Name, string Value);
/// <summary>
/// Xml defaults to null, so HasXml is true only when a CustomXmlInfo is passed.
/// </summary>
public sealed record CleanItem(string Category, string Name, string Detail, CustomXmlInfo? Xml = null)
{
    public bool HasXml => Xml is not null;
    /// <summary>
    /// Blank or whitespace Detail is dropped with its separator, so ("Core", "Author", " ") gives
    /// "Core: Author".
    /// </summary>
    public string AutomationName => Category + ": " + Name + (string.IsNullOrWhiteSpace(Detail) ? "" : ", " + Detail);
}
