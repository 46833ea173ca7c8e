// Keeps namespace ExcelDataReader.DataSet (ExcelDataReader.DataSet, not served here) in existence: the program names it in a using only.
namespace ExcelDataReader.DataSet
{
    internal static class NamespaceAnchor
    {
    }
}
