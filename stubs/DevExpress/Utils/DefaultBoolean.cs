// Stand-in for DevExpress.Utils.DefaultBoolean (DevExpress Utilities, not available here): only the members this program calls.

namespace DevExpress.Utils;

public enum DefaultBoolean
{
    True, False, Default
}
