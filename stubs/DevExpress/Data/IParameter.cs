// Stand-in for DevExpress.Data.IParameter (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data;

public interface IParameter
{
    string Name { get; }
    object Value { get; set; }
    Type Type { get; }
}
