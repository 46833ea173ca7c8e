// Stand-in for MadMilkman.Ini.IniSectionCollection (MadMilkman.Ini, not served here): only the members this program calls.
using System.Collections;

namespace MadMilkman.Ini
{
    /// <summary>The sections of an <see cref="IniFile"/>, in file order.</summary>
    public sealed class IniSectionCollection : IEnumerable<IniSection>
    {
        private readonly List<IniSection> items = new List<IniSection>();

        internal IniSectionCollection()
        {
        }

        /// <summary>The first section with that name (case-insensitive), or null when there is none.</summary>
        public IniSection this[string sectionName] =>
            items.FirstOrDefault(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase));

        internal void Add(IniSection section) => items.Add(section);

        internal void Clear() => items.Clear();

        public IEnumerator<IniSection> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
