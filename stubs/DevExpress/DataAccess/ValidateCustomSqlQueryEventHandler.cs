// Stand-in for DevExpress.DataAccess.ValidateCustomSqlQueryEventHandler (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess;

public delegate void ValidateCustomSqlQueryEventHandler(object sender, ValidateCustomSqlQueryEventArgs e);
