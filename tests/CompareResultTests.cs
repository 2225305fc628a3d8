/*
 * Checks two helpers behind the Email summary and the change list: the mapping of Word revision
 * type numbers to list names, and reading a document's own properties into DocMeta.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DOCXCompare.Tests;

public sealed class CompareResultTests
{
    /// <summary>
    /// Each listed number has a name of its own; an unlisted number such as 99 falls back to
    /// "Change".
    /// </summary>
    [Theory]
    [InlineData(1, "Insert")]
    [InlineData(2, "Delete")]
    [InlineData(14, "Move")]
    [InlineData(10, "Format")]
    [InlineData(16, "Table insert")]
    [InlineData(17, "Table delete")]
    [InlineData(9, "Replace")]
    [InlineData(99, "Change")]
    public void RevisionTypesGetTheListsNames(int wordType, string name) =>
        Assert.Equal(name, WordComparer.RevisionTypeName(wordType));

    [Fact]
    public void DocMetaReadsTheDocumentsOwnProperties()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "terms.docx");
        var created = new DateTime(2026, 3, 1, 9, 30, 0, DateTimeKind.Utc);
        using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph()));
            doc.AddExtendedFilePropertiesPart().Properties =
                new Properties(new Words("1234"), new Pages("5"), new TotalTime("135"));
            doc.PackageProperties.Creator = "Alice";
            doc.PackageProperties.LastModifiedBy = "Bob";
            doc.PackageProperties.Created = created;
            doc.PackageProperties.Modified = created.AddDays(2);
            doc.PackageProperties.Revision = "7";
        }

        var meta = DocMetaReader.Read(path);

        // Dates come back in local time, and the word, page and editing-time counts are read from
        // the extended properties part.
        Assert.Equal(new DocMeta("terms.docx", 1234, 5, 135, created.AddDays(2).ToLocalTime(), "Bob", created.ToLocalTime(), "Alice", "7"), meta);
        // A path that does not exist still yields its file name, with every property null, instead
        // of throwing.
        Assert.Equal(new DocMeta("scan.pdf", null, null, null, null, null, null, null, null), DocMetaReader.Read("/nowhere/scan.pdf"));
    }
}
