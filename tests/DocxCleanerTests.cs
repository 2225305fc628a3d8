/*
 * Tests DocxCleaner on .docx files built in temp folders with the Open XML SDK. BuildDocx writes a
 * one-paragraph document and lets each test add parts; BuildLoadedDocx adds every kind of finding
 * at once. The tests check the risk level, findings and comment counts before and after Clean or
 * RemoveComments, that the source file is unchanged, and that custom XML the document refers to
 * survives cleaning.
 */
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomXmlDataProperties;
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using People = DocumentFormat.OpenXml.Office2013.Word.People;
using Person = DocumentFormat.OpenXml.Office2013.Word.Person;

namespace DOCXCompare.Tests;

public sealed class DocxCleanerTests
{
    private const string RelationshipsNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>A .docx with one paragraph; <paramref name="extra"/> adds what the test needs.</summary>
    private static string BuildDocx(Action<WordprocessingDocument, Body> extra)
    {
        // Each call gets a fresh folder, so tests never share a file.
        var path = Path.Combine(TestEnvironment.NewFolder(), "doc.docx");
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        var body = new Body(new Paragraph(new Run(new Text("Plain text."))));
        main.Document = new Document(body);
        // The callback runs before the using block disposes the document, so whatever it adds is
        // saved with it.
        extra(doc, body);
        return path;
    }

    private static CustomXmlPart AddCustomXml(MainDocumentPart main)
    {
        var part = main.AddCustomXmlPart(CustomXmlPartType.CustomXml);
        // FileMode.Create replaces the part's empty stream with this XML.
        using var writer = new StreamWriter(part.GetStream(FileMode.Create));
        writer.Write("<client><name>Acme</name><matter>42</matter></client>");
        return part;
    }

    /// <summary>Author, company, manager, loose custom XML, people.xml, a watermark, a comment and a tracked change.</summary>
    private static string BuildLoadedDocx() => BuildDocx((doc, body) =>
    {
        var main = doc.MainDocumentPart!;
        doc.PackageProperties.Creator = "Alice Author";
        doc.AddExtendedFilePropertiesPart().Properties = new Properties(new Company("Acme Corp"), new Manager("Bob Boss"));
        AddCustomXml(main);
        // The people part names a prior reviewer, which is one more finding for the High risk
        // test.
        main.AddNewPart<WordprocessingPeoplePart>().People = new People(new Person { Author = "Carol Prior" });

        var header = main.AddNewPart<HeaderPart>();
        // A header shape with this watermark id and type is what makes the document count as
        // watermarked.
        header.Header = new Header(new Paragraph(new Run(new Picture(
            new DocumentFormat.OpenXml.Vml.Shape { Id = "PowerPlusWaterMarkObject1", Type = "#_x0000_t136" }))));

        main.AddNewPart<WordprocessingCommentsPart>().Comments =
            new Comments(new Comment(new Paragraph(new Run(new Text("Check this.")))) { Id = "1", Author = "Dan" });
        body.Append(new Paragraph(
            new CommentRangeStart { Id = "1" }, new Run(new Text("Commented.")), new CommentRangeEnd { Id = "1" },
            new Run(new CommentReference { Id = "1" })));
        body.Append(new Paragraph(new InsertedRun(new Run(new Text("Added."))) { Id = "2", Author = "Eve" }));
        // The header only takes effect through this section reference; without it the header part
        // would not be used by the body.
        body.Append(new SectionProperties(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) }));
    });

    [Fact]
    public void CleanCopyScansLowWithNoCommentsAndLeavesTheSourceAlone()
    {
        var source = BuildLoadedDocx();
        var before = DocxCleaner.ScanStatus(source);
        // With author, company, manager, loose custom XML, people, a watermark, a comment and a
        // tracked change, the risk is High.
        Assert.Equal(MetadataRisk.High, before.Metadata.Risk);
        Assert.True(before.HasTrackedChanges);
        Assert.True(before.HasComments);
        // The hash is taken before Clean so that the test can prove the source bytes stay the
        // same.
        var sourceHash = SHA256.HashData(File.ReadAllBytes(source));

        var dest = Path.Combine(Path.GetDirectoryName(source)!, "clean.docx");
        DocxCleaner.Clean(source, dest);

        var after = DocxCleaner.ScanStatus(dest);
        Assert.Equal(MetadataRisk.Low, after.Metadata.Risk);
        Assert.Empty(after.Metadata.Findings);
        Assert.False(after.HasComments);
        // Clean writes only to dest; the source hash must match exactly.
        Assert.Equal(sourceHash, SHA256.HashData(File.ReadAllBytes(source)));
    }

    [Fact]
    public void RemoveCommentsCountsThemAndLeavesNoAnchors()
    {
        var source = BuildLoadedDocx();
        var dest = Path.Combine(Path.GetDirectoryName(source)!, "no-comments.docx");

        // One comment exists, so the count is 1, and its range start, range end and reference must
        // all be gone along with the comments part.
        Assert.Equal(1, DocxCleaner.RemoveComments(source, dest));

        using var doc = WordprocessingDocument.Open(dest, false);
        var main = doc.MainDocumentPart!;
        Assert.Null(main.WordprocessingCommentsPart);
        Assert.Empty(main.Document!.Descendants<CommentRangeStart>());
        Assert.Empty(main.Document.Descendants<CommentRangeEnd>());
        Assert.Empty(main.Document.Descendants<CommentReference>());
    }

    [Fact]
    public void CommentsAndAiAttributionAreReportedAndCleaned()
    {
        var source = BuildDocx((doc, _) =>
        {
            doc.AddExtendedFilePropertiesPart().Properties = new Properties(new Application("ChatGPT export"));
            doc.MainDocumentPart!.AddNewPart<WordprocessingCommentsPart>().Comments =
                new Comments(new Comment(new Paragraph(new Run(new Text("Check this.")))) { Id = "1", Author = "Dan" });
        });

        var before = DocxCleaner.Inspect(source);
        // The application name counts as an AI signature, not as a plain item, so Items stays
        // empty.
        Assert.Empty(before.Items);
        Assert.Equal(["Application: ChatGPT export"], before.AiSignatures);
        Assert.Equal(1, before.CommentCount);

        var dest = Path.Combine(Path.GetDirectoryName(source)!, "clean.docx");
        DocxCleaner.Clean(source, dest);

        var after = DocxCleaner.Inspect(dest);
        Assert.Empty(after.AiSignatures);
        Assert.Equal(0, after.CommentCount);
    }

    [Fact]
    public void OnePlainFindingIsMediumRisk()
    {
        var path = BuildDocx((doc, _) => doc.PackageProperties.Title = "Draft terms");

        var status = DocxCleaner.ScanStatus(path);

        // A single plain finding, here only a title, gives Medium risk rather than High.
        Assert.Equal(MetadataRisk.Medium, status.Metadata.Risk);
        Assert.Equal(["Title: Draft terms"], status.Metadata.Findings);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CustomXmlTheDocumentReferencesIsKeptAndNotReported(bool byDataBinding)
    {
        // The part is referred to either by a relationship id set on the first paragraph or by a
        // content control's data binding.
        var path = BuildDocx((doc, body) =>
        {
            var part = AddCustomXml(doc.MainDocumentPart!);
            if (!byDataBinding)
            {
                body.GetFirstChild<Paragraph>()!.SetAttribute(new OpenXmlAttribute("r", "id", RelationshipsNs, doc.MainDocumentPart!.GetIdOfPart(part)));
                return;
            }
            // A content control bound to the part names its store item id, not a relationship.
            part.AddNewPart<CustomXmlPropertiesPart>().DataStoreItem =
                new DataStoreItem { ItemId = "{6C3C8BC8-F283-45AE-878A-BAB7291924A1}" };
            // The binding's store item id differs from the part's item id only in letter case, so
            // matching them must ignore case.
            body.Append(new SdtBlock(
                new SdtProperties(new DataBinding { XPath = "/client/name", StoreItemId = "{6c3c8bc8-f283-45ae-878a-bab7291924a1}" }),
                new SdtContentBlock(new Paragraph(new Run(new Text("Acme"))))));
        });

        // Referenced custom XML is not reported, so the risk stays Low.
        Assert.Equal(MetadataRisk.Low, DocxCleaner.ScanStatus(path).Metadata.Risk);

        var dest = Path.Combine(Path.GetDirectoryName(path)!, "clean.docx");
        DocxCleaner.Clean(path, dest);
        using var doc = WordprocessingDocument.Open(dest, false);
        // Cleaning keeps the referenced custom XML part.
        Assert.Single(doc.MainDocumentPart!.CustomXmlParts);
    }
}
