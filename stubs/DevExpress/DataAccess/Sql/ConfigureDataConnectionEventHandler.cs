// Stand-in for DevExpress.DataAccess.Sql.ConfigureDataConnectionEventHandler (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public delegate void ConfigureDataConnectionEventHandler(object sender, ConfigureDataConnectionEventArgs e);
