// Stand-in for MadMilkman.Ini.IniSection (MadMilkman.Ini, not served here): only the members this program calls.
namespace MadMilkman.Ini
{
    /// <summary>A "[Name]" block of an INI file and its keys.</summary>
    public sealed class IniSection
    {
        internal IniSection(string name)
        {
            Name = name;
            Keys = new IniKeyCollection();
        }

        public string Name { get; }

        public IniKeyCollection Keys { get; }

        /// <summary>Comment and blank lines read just above the header; written back on save.</summary>
        internal List<string> LeadingLines { get; } = new List<string>();

        /// <summary>True for the nameless section holding keys found before the first header.</summary>
        internal bool IsImplicit { get; set; }
    }
}
