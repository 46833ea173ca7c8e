// Stand-in for ExcelDataReader.ExcelDataTableConfiguration (ExcelDataReader.DataSet, not served here): only the members this program calls.
namespace ExcelDataReader
{
    /// <summary>How one sheet becomes a DataTable.</summary>
    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// When true the sheet's first row gives the column names and is not a data row; otherwise
        /// the columns are named Column0, Column1...
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }
}
