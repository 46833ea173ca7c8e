// Stand-in for DevExpress.DataAccess.Excel.ExcelDocumentFormat (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Excel;

public enum ExcelDocumentFormat
{
    Xlsx, Xlsm, Xls, Csv
}
