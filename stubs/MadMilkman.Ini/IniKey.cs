// Stand-in for MadMilkman.Ini.IniKey (MadMilkman.Ini, not served here): only the members this program calls.
namespace MadMilkman.Ini
{
    /// <summary>A "name=value" line of an INI section.</summary>
    public sealed class IniKey
    {
        internal IniKey(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        /// <summary>The text after the first '=' with surrounding blanks removed; null for a line without '='.</summary>
        public string Value { get; set; }

        /// <summary>Comment and blank lines read just above the key; written back on save.</summary>
        internal List<string> LeadingLines { get; } = new List<string>();
    }
}
