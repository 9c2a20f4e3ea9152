/*
 * Writes a plain-text file and a one-page PDF built with PdfPig into a fresh temp folder, then
 * reads both back through Documents.ReadText.
 */
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Cue.Tests;

public sealed class DocumentsTests
{
    [Fact]
    public void ReadsTheTextOfATxtAndOfAPdf()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var txt = Path.Combine(folder, "notes.txt");
        File.WriteAllText(txt, "Five years of Rust.");

        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("Led the billing team.", 12, new UglyToad.PdfPig.Core.PdfPoint(40, 700), font);
        var pdf = Path.Combine(folder, "resume.PDF");
        File.WriteAllBytes(pdf, builder.Build());

        Assert.Equal("Five years of Rust.", Documents.ReadText(txt));
        // Contains rather than Equal, so text the PDF extraction yields around the line does not
        // fail the test; the file's upper-case .PDF extension is part of what gets read.
        Assert.Contains("Led the billing team.", Documents.ReadText(pdf));
    }
}
