/*
 * Turns a Markdown subset into HTML and an HTML document into A4 PDF bytes. MarkdownToSafeHtml
 * reads the text line by line, grouping plain lines into paragraphs and items into lists, and
 * passes each line's text through Inline, which HTML-encodes it before adding tags. HtmlToPdf
 * flattens the HTML with ReadBlocks into (kind, text) blocks, picks fonts through Font and breaks
 * each block into lines with Wrap. A running y position decides when a new page starts.
 * DocumentCss is a fixed stylesheet for the HTML documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Renders the MyCheckList documents (execution reports, copilot exports): the shared CSS, a
    /// Markdown subset turned into HTML that never carries the source's own markup, and a PDF of
    /// an HTML document written with PdfSharpCore as flowing text (headings, paragraphs, list items).
    /// </summary>
    internal static class MyCheckListDocumentRenderer
    {
        internal const string DocumentCss = "*{box-sizing:border-box}body{font-family:Arial,Helvetica,sans-serif;color:#19324d;margin:0;background:#f4f7fb}.document{background:#fff;max-width:1000px;margin:0 auto;padding:32px 40px}header{border-top:7px solid #4e80da;padding-top:16px;margin-bottom:20px}header h1{font-size:32px;margin:8px 0}h2{border-bottom:1px solid #d8e2ee;padding-bottom:8px}.filters{border:1px solid #d8e2ee;border-radius:12px;padding:14px;margin-bottom:18px}.message{border:1px solid #d8e2ee;border-radius:12px;padding:14px;margin-bottom:14px;break-inside:avoid}.message.user{background:#f4f7fb}.message.assistant{border-left:5px solid #4e80da}.message h3{margin:0 0 4px}small{color:#667085}table{border-collapse:collapse}td,th{border:1px solid #d8e2ee;padding:4px 8px}footer{margin-top:24px;color:#667085;font-size:12px}@media print{body{background:#fff}.document{max-width:none}}";

        /// <summary>
        /// The text is HTML-encoded before any Markdown is read, so tags in it come out as text.
        /// Supports headings (#..###), bullet and numbered lists, **bold**, *italic*, `code` and
        /// paragraphs separated by blank lines.
        /// </summary>
        internal static string MarkdownToSafeHtml(string markdown)
        {
            var html = new StringBuilder();
            var paragraph = new List<string>();
            string list = null;
            // Consecutive plain lines become one paragraph, joined by <br> so their line breaks
            // survive. A blank line, heading, list item or the end of input flushes it.
            void FlushParagraph() { if (paragraph.Count > 0) { html.Append("<p>").Append(string.Join("<br>", paragraph)).Append("</p>"); paragraph.Clear(); } }
            void CloseList() { if (list != null) { html.Append("</").Append(list).Append('>'); list = null; } }
            // A null input yields an empty string.
            foreach (var raw in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.TrimEnd();
                if (string.IsNullOrWhiteSpace(line)) { FlushParagraph(); CloseList(); continue; }
                var heading = Regex.Match(line, @"^\s*(#{1,6})\s+(.*)$");
                if (heading.Success)
                {
                    FlushParagraph(); CloseList();
                    // The heading level is one deeper than the hash count and capped at 6. For
                    // example, "# Title" becomes <h2>, while "#####" and "######" both become
                    // <h6>.
                    var level = Math.Min(6, heading.Groups[1].Length + 1);
                    html.Append($"<h{level}>").Append(Inline(heading.Groups[2].Value)).Append($"</h{level}>");
                    continue;
                }
                // The marker must be followed by whitespace, so "* item" is a bullet but "**bold**
                // text" is not.
                var bullet = Regex.Match(line, @"^\s*[-*+]\s+(.*)$");
                var numbered = Regex.Match(line, @"^\s*\d+[.)]\s+(.*)$");
                if (bullet.Success || numbered.Success)
                {
                    FlushParagraph();
                    var kind = bullet.Success ? "ul" : "ol";
                    // Consecutive items of one kind share a list. A switch between bullet and
                    // numbered items closes the open list and opens the other kind.
                    if (list != kind) { CloseList(); html.Append('<').Append(kind).Append('>'); list = kind; }
                    html.Append("<li>").Append(Inline((bullet.Success ? bullet : numbered).Groups[1].Value)).Append("</li>");
                    continue;
                }
                // A plain line ends any open list, so text under an item starts a paragraph
                // instead.
                CloseList();
                paragraph.Add(Inline(line.Trim()));
            }
            FlushParagraph(); CloseList();
            return html.ToString();
        }

        private static string Inline(string text)
        {
            // Encoding turns <, >, & and quotes into entities but leaves `, * and _ alone, so the
            // Markdown patterns below still match.
            var encoded = WebUtility.HtmlEncode(text ?? "");
            encoded = Regex.Replace(encoded, @"`([^`]+)`", "<code>$1</code>");
            encoded = Regex.Replace(encoded, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
            encoded = Regex.Replace(encoded, @"__(.+?)__", "<strong>$1</strong>");
            // By this step ** pairs are already <strong>. A single * counts only when it is not
            // next to another * or a word character and has no space just inside, so "a*b*c" stays
            // literal.
            encoded = Regex.Replace(encoded, @"(?<![\*\w])\*(?!\s)(.+?)(?<!\s)\*(?!\*)", "<em>$1</em>");
            return encoded;
        }

        /// <summary>
        /// Writes the document's text as an A4 PDF. Style and script blocks are dropped, images are
        /// left out, and each block element starts a new line.
        /// </summary>
        internal static byte[] HtmlToPdf(string html)
        {
            var blocks = ReadBlocks(html ?? "");
            using var document = new PdfDocument();
            var regular = Font(10, XFontStyle.Regular);
            var bold = Font(10, XFontStyle.Bold);
            var title = Font(16, XFontStyle.Bold);
            const double margin = 40;
            // Each page gets its own XGraphics; NewPage releases the previous one before adding
            // the next page.
            PdfPage page = null; XGraphics gfx = null; double y = 0;
            void NewPage()
            {
                gfx?.Dispose();
                page = document.AddPage(); page.Size = PdfSharpCore.PageSize.A4;
                gfx = XGraphics.FromPdfPage(page); y = margin;
            }
            NewPage();
            foreach (var (kind, text) in blocks)
            {
                // h1 uses 16pt bold, h2 to h6 use 10pt bold, and every other block uses 10pt
                // regular.
                var font = kind == "h1" ? title : kind.StartsWith("h") ? bold : regular;
                var width = page.Width.Point - 2 * margin;
                foreach (var line in Wrap(gfx, text, font, width))
                {
                    var height = font.GetHeight() * 1.25;
                    // A line that would cross the bottom margin moves to a fresh page.
                    if (y + height > page.Height.Point - margin) NewPage();
                    gfx.DrawString(line, font, XBrushes.Black, new XRect(margin, y, width, height), XStringFormats.TopLeft);
                    y += height;
                }
                // Each block is followed by a small gap, larger after headings.
                y += kind.StartsWith("h") ? 6 : 3;
            }
            gfx?.Dispose();
            using var stream = new MemoryStream();
            // Passing false keeps the MemoryStream open so ToArray can read it afterwards.
            document.Save(stream, false);
            return stream.ToArray();
        }

        private static XFont Font(double size, XFontStyle style)
        {
            Exception last = null;
            // The first family that constructs wins. The exception is raised only after all four
            // fail, carrying the last failure.
            foreach (var family in new[] { "Arial", "Liberation Sans", "DejaVu Sans", "Verdana" })
            {
                try { return new XFont(family, size, style); }
                catch (Exception ex) { last = ex; }
            }
            throw new InvalidOperationException("Nenhuma fonte disponível para gerar o PDF.", last);
        }

        private static List<(string Kind, string Text)> ReadBlocks(string html)
        {
            // The \1 backreference makes the closing tag match the opening one, and Singleline
            // lets the removed content span lines.
            var text = Regex.Replace(html, @"<(style|script|head)\b[^>]*>.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<li\b[^>]*>", "\n• ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(h[1-6])\b[^>]*>", m => "\n\u0001" + m.Groups[1].Value.ToLowerInvariant() + "\u0002", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</?(p|div|section|header|footer|main|tr|ul|ol|h[1-6]|table)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            // Cell ends become two spaces, so a table row stays on one line.
            text = Regex.Replace(text, @"</t[dh]>", "  ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>]+>", "");
            // Decoding comes after stripping, so encoded text such as "&lt;b&gt;" ends up as
            // literal text instead of being removed as a tag.
            text = WebUtility.HtmlDecode(text);
            var blocks = new List<(string, string)>();
            foreach (var raw in text.Split('\n'))
            {
                var kind = "p"; var line = raw;
                var m = Regex.Match(line, "^\\s*\u0001(h[1-6])\u0002(.*)$", RegexOptions.Singleline);
                if (m.Success) { kind = m.Groups[1].Value; line = m.Groups[2].Value; }
                // Runs of whitespace collapse to one space, and blank lines produce no block.
                line = Regex.Replace(line, @"\s+", " ").Trim();
                if (line.Length > 0) blocks.Add((kind, line));
            }
            return blocks;
        }

        private static IEnumerable<string> Wrap(XGraphics gfx, string text, XFont font, double width)
        {
            var current = new StringBuilder();
            foreach (var word in text.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                // A break happens only when the line already holds a word. A single word wider
                // than the width therefore still goes out on its own line.
                if (current.Length > 0 && gfx.MeasureString(candidate, font).Width > width)
                {
                    yield return current.ToString();
                    current.Clear().Append(word);
                }
                else { current.Clear().Append(candidate); }
            }
            if (current.Length > 0) yield return current.ToString();
        }
    }
}
