// Stand-in for ExcelDataReader.ExcelDataSetConfiguration (ExcelDataReader.DataSet, not served here): only the members this program calls.
namespace ExcelDataReader
{
    /// <summary>How <see cref="ExcelDataReaderExtensions.AsDataSet"/> reads a workbook.</summary>
    public class ExcelDataSetConfiguration
    {
        /// <summary>Called at the start of each sheet, with the reader on that sheet, for the sheet's options.</summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }
}
