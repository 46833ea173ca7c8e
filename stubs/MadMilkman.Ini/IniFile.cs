// Stand-in for MadMilkman.Ini.IniFile (MadMilkman.Ini, not served here): only the members this program calls.
using System.Text;

namespace MadMilkman.Ini
{
    /// <summary>
    /// An INI document: "[Section]" headers, "name=value" keys, ";" or "#" comment lines.
    /// Keys that come before the first header go to a section with an empty name.
    /// Comments and blank lines are kept and written back in place by <see cref="Save(string)"/>.
    /// Section and key names are matched without regard to case.
    /// </summary>
    public class IniFile
    {
        private readonly List<string> trailingLines = new List<string>();

        public IniFile()
        {
            Sections = new IniSectionCollection();
        }

        public IniSectionCollection Sections { get; }

        public void Load(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                Load(stream);
            }
        }

        public void Load(Stream fileStream)
        {
            // Detects a byte-order mark, UTF-8 otherwise. The stream is left open for the caller.
            using (var reader = new StreamReader(fileStream, new UTF8Encoding(false), true, 4096, leaveOpen: true))
            {
                Load(reader);
            }
        }

        private void Load(TextReader reader)
        {
            Sections.Clear();
            trailingLines.Clear();

            var pending = new List<string>();
            IniSection current = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == ';' || trimmed[0] == '#')
                {
                    pending.Add(line);
                    continue;
                }

                if (trimmed[0] == '[')
                {
                    int close = trimmed.IndexOf(']');
                    string name = close > 0 ? trimmed.Substring(1, close - 1).Trim() : trimmed.Substring(1).Trim();
                    current = new IniSection(name);
                    current.LeadingLines.AddRange(pending);
                    pending.Clear();
                    Sections.Add(current);
                    continue;
                }

                if (current == null)
                {
                    current = new IniSection(string.Empty) { IsImplicit = true };
                    Sections.Add(current);
                }

                int eq = line.IndexOf('=');
                IniKey key = eq < 0
                    ? new IniKey(trimmed, null)
                    : new IniKey(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                key.LeadingLines.AddRange(pending);
                pending.Clear();
                current.Keys.Add(key);
            }

            trailingLines.AddRange(pending);
        }

        public void Save(string filePath)
        {
            using (var stream = File.Create(filePath))
            {
                Save(stream);
            }
        }

        public void Save(Stream fileStream)
        {
            using (var writer = new StreamWriter(fileStream, new UTF8Encoding(false), 4096, leaveOpen: true))
            {
                foreach (IniSection section in Sections)
                {
                    foreach (string l in section.LeadingLines)
                    {
                        writer.WriteLine(l);
                    }
                    if (!section.IsImplicit)
                    {
                        writer.WriteLine("[" + section.Name + "]");
                    }
                    foreach (IniKey key in section.Keys)
                    {
                        foreach (string l in key.LeadingLines)
                        {
                            writer.WriteLine(l);
                        }
                        writer.WriteLine(key.Value == null ? key.Name : key.Name + "=" + key.Value);
                    }
                }
                foreach (string l in trailingLines)
                {
                    writer.WriteLine(l);
                }
            }
        }
    }
}
