// Stand-in for DevExpress.Utils.DeserializationSettings (DevExpress Utilities, not available here): only the members this program calls.

namespace DevExpress.Utils;

public static class DeserializationSettings
{
    static readonly HashSet<Type> trusted = new HashSet<Type>();
    public static void RegisterTrustedClass(Type type) { lock (trusted) trusted.Add(type); }
    public static bool IsTrustedType(Type type) { lock (trusted) return trusted.Contains(type); }
}
