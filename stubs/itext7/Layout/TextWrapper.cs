// Part of the stand-in for itext7 (not served here): line breaking for the text the HTML converter writes.
namespace iText.Layout
{
    /// <summary>Breaks text into lines no wider than a given width, at spaces, or inside a word too long for a line.</summary>
    internal static class TextWrapper
    {
        internal static IEnumerable<string> Wrap(string text, double maxWidth, Func<string, double> measure)
        {
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = string.Empty;
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (measure(candidate) <= maxWidth)
                    {
                        line = candidate;
                        continue;
                    }
                    if (line.Length > 0)
                    {
                        yield return line;
                    }
                    // The word alone: cut it where it overflows.
                    line = word;
                    while (line.Length > 1 && measure(line) > maxWidth)
                    {
                        int fit = 1;
                        while (fit < line.Length && measure(line.Substring(0, fit + 1)) <= maxWidth)
                        {
                            fit++;
                        }
                        yield return line.Substring(0, fit);
                        line = line.Substring(fit);
                    }
                }
                yield return line;
            }
        }
    }
}
