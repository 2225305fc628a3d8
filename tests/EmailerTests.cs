/*
 * Tests Emailer.Stage, which turns a list of paths into the files to attach, either as they are or
 * inside one zip archive.
 */
using System.IO.Compression;

namespace DOCXCompare.Tests;

public sealed class EmailerTests
{
    private static string Write(string dir, string name)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, name);
        return path;
    }

    [Fact]
    public void BlanksMissingFilesAndCaseDuplicatesAreDropped()
    {
        var dir = TestEnvironment.NewFolder();
        var a = Write(dir, "a.docx");
        var upper = Write(dir, "A.docx");   // another file here, the same path to Windows

        // Blank, whitespace-only and missing paths are dropped, and of the two paths that differ
        // only by case, only the first is kept.
        var staged = Emailer.Stage([a, "", "  ", Path.Combine(dir, "missing.pdf"), upper], zip: false, "unused");

        Assert.Equal([a], staged);
    }

    [Fact]
    public void FilesOfOneNameAreZippedSideBySide()
    {
        var dir = TestEnvironment.NewFolder();
        var first = Write(Path.Combine(dir, "one"), "a.docx");
        var second = Write(Path.Combine(dir, "two"), "a.docx");

        var staged = Emailer.Stage([first, second], zip: true, "Report.zip");

        var zip = Assert.Single(staged);
        Assert.Equal("Report.zip", Path.GetFileName(zip));
        using var archive = ZipFile.OpenRead(zip);
        // Two entries with the same name get " (2)" before the extension of the second, instead of
        // one overwriting the other.
        Assert.Equal(["a.docx", "a (2).docx"], archive.Entries.Select(e => e.FullName));
    }
}
