// Part of the stand-in for itext7.pdfhtml (not served here): turns HTML into paragraphs of text.
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace iText.Html2pdf
{
    /// <summary>
    /// Walks an HTML document parsed by HtmlAgilityPack and returns its text as blocks: headings are
    /// bold and larger, list items get a bullet or number, table rows have their cells joined by " | "
    /// (bold for header cells), &lt;pre&gt; keeps its line breaks, &lt;br&gt; breaks a line.
    /// CSS, scripts and the head are left out; inline markup (bold, links...) is kept as plain text.
    /// </summary>
    internal sealed class HtmlBlockReader
    {
        private const double BodySize = 9;
        /// <summary>
        /// A no-break space is collapsed with the other blanks here, unlike pdfHTML, which keeps
        /// it, as the CSS white-space rules do.
        /// </summary>
        private static readonly Regex Blanks = new Regex(@"[ \t\r\n\f\u00A0]+", RegexOptions.Compiled);
        private static readonly HashSet<string> Skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "head", "script", "style", "title", "meta", "link", "noscript", "template", "#comment",
        };
        private static readonly HashSet<string> Blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "html", "body", "p", "div", "section", "article", "header", "footer", "main", "nav", "aside",
            "blockquote", "figure", "figcaption", "form", "fieldset", "address", "dl", "dt", "dd", "caption", "center",
        };

        private readonly List<HtmlBlock> blocks = new List<HtmlBlock>();
        private readonly StringBuilder pending = new StringBuilder();

        internal static List<HtmlBlock> Read(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html ?? string.Empty);
            var reader = new HtmlBlockReader();
            var body = new HtmlBlock { FontSize = BodySize, SpaceAfter = 4 };
            reader.Visit(doc.DocumentNode, body);
            reader.Flush(body);
            return reader.blocks;
        }

        private void Visit(HtmlNode node, HtmlBlock style)
        {
            foreach (HtmlNode child in node.ChildNodes)
            {
                VisitNode(child, style);
            }
        }

        private void VisitNode(HtmlNode node, HtmlBlock style)
        {
            if (node.NodeType == HtmlNodeType.Text)
            {
                AppendInline(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text));
                return;
            }
            if (node.NodeType != HtmlNodeType.Element || Skipped.Contains(node.Name))
            {
                return;
            }

            string name = node.Name.ToLowerInvariant();
            switch (name)
            {
                case "br":
                    pending.Append('\n');
                    return;
                case "hr":
                    Flush(style);
                    return;
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                    // Heading sizes in points are fixed here, and no stylesheet can change them;
                    // pdfHTML takes them from its default CSS and from the page's own styles.
                    double[] sizes = { 16, 14, 12, 10.5, 9.5, 9 };
                    VisitBlock(node, With(style, size: sizes[name[1] - '1'], bold: true, before: 6, after: 4), style);
                    return;
                case "pre":
                    Flush(style);
                    string raw = HtmlEntity.DeEntitize(node.InnerText).Replace("\r\n", "\n").Replace('\t', ' ').Trim('\n');
                    Add(raw, With(style, monospace: true, after: 4));
                    return;
                case "ul":
                case "ol":
                    Flush(style);
                    int number = 0;
                    foreach (HtmlNode item in node.ChildNodes)
                    {
                        if (item.NodeType == HtmlNodeType.Element && item.Name.Equals("li", StringComparison.OrdinalIgnoreCase))
                        {
                            number++;
                            VisitBlock(item, With(style, indent: style.Indent + 12, after: 2), style,
                                name == "ol" ? number + ". " : "\u2022 ");
                        }
                        else
                        {
                            VisitNode(item, style);
                        }
                    }
                    Flush(style);
                    return;
                case "li":
                    VisitBlock(node, With(style, indent: style.Indent + 12, after: 2), style, "\u2022 ");
                    return;
                case "table":
                    Flush(style);
                    // Each row, including the rows of nested tables, becomes one line of text with
                    // its cells joined by " | "; pdfHTML instead lays the table out as a grid of
                    // cells.
                    foreach (HtmlNode row in node.Descendants("tr"))
                    {
                        var cells = row.ChildNodes
                            .Where(c => c.NodeType == HtmlNodeType.Element && (c.Name == "td" || c.Name == "th"))
                            .ToList();
                        string text = string.Join(" | ", cells.Select(c => Normalize(HtmlEntity.DeEntitize(c.InnerText))));
                        Add(text, With(style, bold: cells.Count > 0 && cells.All(c => c.Name == "th"), after: 2));
                    }
                    if (blocks.Count > 0)
                    {
                        blocks[blocks.Count - 1].SpaceAfter = 6;
                    }
                    return;
                default:
                    if (Blocks.Contains(name))
                    {
                        VisitBlock(node, style, style);
                    }
                    else
                    {
                        Visit(node, style); // inline element
                    }
                    return;
            }
        }

        /// <summary>Ends the text before the element, reads the element as its own block (starting with
        /// <paramref name="prefix"/>, a bullet or number), then goes on in the outer style.</summary>
        private void VisitBlock(HtmlNode node, HtmlBlock inner, HtmlBlock outer, string prefix = "")
        {
            Flush(outer);
            pending.Append(prefix);
            Visit(node, inner);
            Flush(inner);
        }

        private void AppendInline(string text)
        {
            string collapsed = Blanks.Replace(text, " ");
            if (collapsed.Length == 0)
            {
                return;
            }
            if (collapsed[0] == ' ' && (pending.Length == 0 || pending[pending.Length - 1] == ' ' || pending[pending.Length - 1] == '\n'))
            {
                collapsed = collapsed.Substring(1);
            }
            pending.Append(collapsed);
        }

        private void Flush(HtmlBlock style)
        {
            string text = string.Join("\n", pending.ToString().Split('\n').Select(l => l.Trim())).Trim('\n');
            pending.Clear();
            if (text.Length > 0)
            {
                Add(text, style);
            }
        }

        private void Add(string text, HtmlBlock style)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            HtmlBlock block = With(style);
            block.Text = text;
            blocks.Add(block);
        }

        private static string Normalize(string text) => Blanks.Replace(text, " ").Trim();

        private static HtmlBlock With(HtmlBlock s, double? size = null, bool? bold = null, bool? monospace = null,
            double? indent = null, double? before = null, double? after = null) => new HtmlBlock
        {
            FontSize = size ?? s.FontSize,
            Bold = bold ?? s.Bold,
            Monospace = monospace ?? s.Monospace,
            Indent = indent ?? s.Indent,
            SpaceBefore = before ?? 0,
            SpaceAfter = after ?? s.SpaceAfter,
        };
    }
}
