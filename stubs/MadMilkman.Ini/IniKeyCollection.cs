// Stand-in for MadMilkman.Ini.IniKeyCollection (MadMilkman.Ini, not served here): only the members this program calls.
using System.Collections;

namespace MadMilkman.Ini
{
    /// <summary>The keys of an <see cref="IniSection"/>, in file order.</summary>
    public sealed class IniKeyCollection : IEnumerable<IniKey>
    {
        private readonly List<IniKey> items = new List<IniKey>();

        internal IniKeyCollection()
        {
        }

        /// <summary>The first key with that name (case-insensitive), or null when there is none.</summary>
        public IniKey this[string keyName] =>
            items.FirstOrDefault(k => string.Equals(k.Name, keyName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Removes that key; true when it was in the section.</summary>
        public bool Remove(IniKey key) => items.Remove(key);

        internal void Add(IniKey key) => items.Add(key);

        public IEnumerator<IniKey> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
