/*
 * Turns a file into plain text: PDFs are opened and each page's text is added on its own line,
 * while every other path is read whole.
 */
using System;
using System.IO;
using System.Text;
using UglyToad.PdfPig;

namespace Cue;

/// Documents become text:
///
///   - .txt / .md: read directly.
///   - .pdf: PdfPig, page by page.
public static class Documents {
    public static readonly string[] Extensions = { ".pdf", ".txt", ".md" };

    public static string ReadText(string path) {
        // Any extension other than .pdf, in any letter case, falls through to a plain read.
        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return File.ReadAllText(path);

        var text = new StringBuilder();
        using (var document = PdfDocument.Open(path)) {
            foreach (var page in document.GetPages()) text.AppendLine(page.Text);
            return text.ToString();
        }
    }
}
