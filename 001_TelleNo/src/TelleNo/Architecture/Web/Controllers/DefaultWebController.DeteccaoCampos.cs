/*
 * Works out which columns a dashboard data source yields and turns an AI-generated plan item into
 * an HtmlTemplate custom dashboard item. DetectarCampos looks up the data source's connection in
 * the company's conexoes table and builds a connection string for each matching row according to
 * its database type. It then either runs the data source's custom SQL or reads a file, ODBC table
 * or spreadsheet directly, and collects each column as a CampoInfo. CriarHtmlTemplate accepts such
 * a CampoInfo list. It uses the list to drop numeric and date columns from the plan's dimensions.
 * It then binds the remaining dimensions and measures to the new item and stores the template
 * settings as custom properties. CaminhoNaPasta confines every uploaded-file path to the upload
 * folder, and the small Adicionar helpers keep name lists free of case-insensitive duplicates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic;
using DashboardCommon = DevExpress.DashboardCommon;
using Sql = DevExpress.DataAccess.Sql;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        #region HTML TEMPLATE IA
        /// <summary>
        /// Returns null only when no SQL data source matches dsName and no object data source is
        /// named objectDataSource1 (compared ignoring case). In every other case it returns the
        /// list it has built, which is empty when nothing matched. An exception stops the work and
        /// returns whatever was collected up to that point. Columns are not de-duplicated across
        /// connection rows, so two matching rows can each add the same column.
        /// </summary>
        public List<CampoInfo> DetectarCampos(DashboardCommon.Dashboard dash, string dsName, string path, string dashid)
        {
            // Each connection row appends its columns here, either directly in the file, ODBC and
            // Excel branches or after running the query at the end of the loop.
            List<CampoInfo> campos2 = new List<CampoInfo>();
            string connectionName = "";

            try
            {
                // Matching on either ComponentName or Name lets a caller pass either identifier;
                // the first source that matches is used.
                var sqlDs = dash.DataSources.OfType<DashboardCommon.DashboardSqlDataSource>()
                    .FirstOrDefault(x => x.ComponentName == dsName || x.Name == dsName);
                Sql.CustomSqlQuery customSqlQuery;
                string sql;
                string lempresa;
                DataTable conDt;


                // With no SQL source, the caller's dsName is replaced, so the fallback always
                // looks for objectDataSource1, and the connection is looked up by that object
                // source's Name.
                if (sqlDs == null)
                {
                    dsName = "objectDataSource1";
                    var objDs = dash.DataSources.OfType<DashboardCommon.DashboardObjectDataSource>().FirstOrDefault(x => string.Equals(x.ComponentName, dsName, StringComparison.OrdinalIgnoreCase));

                    if (objDs == null)
                        return null;

                    connectionName = objDs.Name;
                }
                else
                    connectionName = sqlDs.ConnectionName;

                // Only the first CustomSqlQuery is used. For an object data source both
                // customSqlQuery and sql stay null, so the later query receives a null statement.
                customSqlQuery = sqlDs != null ? sqlDs.Queries.OfType<Sql.CustomSqlQuery>().FirstOrDefault() : null;
                sql = customSqlQuery?.Sql;

                lempresa = Session("lempresa");

                modulo = Session("modulo");
                // The company is written to the controller's lempresa field as well as to the
                // local variable used below.
                this.lempresa = lempresa;
                // Looks first for a connection of this name owned by the current login. Only when
                // that finds nothing does the query at 54 retry without the usuario filter, so a
                // same-named connection of the company is used.
                conDt = ExecutaSQLDataTable($"Select * from conexoes where empresa='{EscaparSql(lempresa)}' and nome='{EscaparSql(connectionName)}' and usuario='{EscaparSql(Session("login"))}'", fconexaocon(), "sqlite");
                if (conDt == null || conDt.Rows.Count == 0)
                {
                    conDt = ExecutaSQLDataTable($"Select * from conexoes where empresa='{EscaparSql(lempresa)}' and nome='{EscaparSql(connectionName)}'", fconexaocon(), "sqlite");
                }

                // When neither lookup returns rows, nothing is added and an empty list is
                // returned.
                if (conDt != null && conDt.Rows.Count > 0)
                {
                    string empstringweb = "";
                    string senhastringweb = "";
                    string emptipostring = "";

                    // The company-level connection string, password and type are read once, before
                    // the loop. They serve as the fallback for every row that has no connection
                    // string of its own.
                    var edt = ExecutaSQLDataTable($"Select * from empresas where empresa='{EscaparSql(lempresa)}'", fconexaoemp(), "sqlite");
                    if (edt != null && edt.Rows.Count > 0)
                    {
                        empstringweb = snull(edt.Rows[0]["empstringweb"], "");
                        senhastringweb = snull(edt.Rows[0]["empsenhastringweb"], "");
                        emptipostring = snull(edt.Rows[0]["emptipostring"], "");
                    }
                    string fieldName = "";
                    // Each row runs inside its own try, so a bad row, such as an unparsable port
                    // or a missing file, is skipped and the next row is still processed.
                    for (int i = 0; i <= conDt.Rows.Count - 1; i++)
                    {
                        try
                        {
                            fieldName = snull(conDt.Rows[i]["nome"], "");
                            string linhainicial = snull(conDt.Rows[i]["linhainicial"], "");
                            string tipo = fieldName;

                            string tipodb = snull(conDt.Rows[i]["tipo"], "");
                            // A row with no type or no name contributes nothing.
                            if (!string.IsNullOrEmpty(tipodb) && !string.IsNullOrEmpty(fieldName))
                            {

                                string server = "";
                                string datasour = "";
                                string senha = decifrar(snull(conDt.Rows[i]["senha"], ""));
                                string login = decifrar(snull(conDt.Rows[i]["login"], ""));

                                // cstring2 is the row's stored string after decifrar, with line
                                // breaks turned into spaces and #senha# replaced by the row's
                                // password. For example, "Server=h;Pwd=#senha#" with the password
                                // abc becomes "Server=h;Pwd=abc". Most branches below prefer this
                                // value when it is not blank.
                                string cstring2 = snull(conDt.Rows[i]["cstring"], "");
                                if (!string.IsNullOrEmpty(cstring2))
                                {
                                    cstring2 = decifrar(cstring2);
                                    cstring2 = Strings.Replace(cstring2, "\r", " ");
                                    cstring2 = Strings.Replace(cstring2, "\n", " ");
                                    cstring2 = Strings.Replace(cstring2, "#senha#", senha);
                                }

                                string cstring = "";
                                string tipo2 = "";
                                if (string.IsNullOrEmpty(cstring))
                                {
                                    // cstring reads the same column but skips the #senha#
                                    // substitution. It is only tested for emptiness, to decide
                                    // between the row's own settings and the company's.
                                    cstring = snull(conDt.Rows[i]["cstring"], "");
                                    tipo2 = snull(conDt.Rows[i]["tipo"], "");
                                }
                                if (!string.IsNullOrEmpty(cstring))
                                {
                                    cstring = decifrar(cstring);
                                    cstring = Strings.Replace(cstring, "\r", " ");
                                    cstring = Strings.Replace(cstring, "\n", " ");
                                }

                                // When the row has its own string, the row's type stays in effect,
                                // which keeps the company type at 121 from replacing it.
                                if (!string.IsNullOrEmpty(Strings.Trim(cstring)))
                                {
                                    tipodb = tipo2;
                                }

                                // Se a connectionstring específica não estiver preenchida, tenta usar a da empresa
                                if (string.IsNullOrEmpty(Strings.Trim(cstring)) && !string.IsNullOrEmpty(Strings.Trim(empstringweb)))
                                {
                                    // With no row string, the company string is taken without
                                    // passing through decifrar, and the company type replaces the
                                    // row's type. The switch below therefore picks the company's
                                    // database kind.
                                    cstring = empstringweb;
                                    cstring2 = empstringweb;
                                    tipodb = emptipostring;
                                }

                                // Se ainda estiver vazia, usa a string com a senha aplicada
                                if (string.IsNullOrEmpty(Strings.Trim(cstring)) && !string.IsNullOrEmpty(Strings.Trim(cstring2)))
                                {
                                    cstring = cstring2;
                                }

                                // datasour is used differently by each branch: as the database
                                // name for the server providers, the sheet name for Excel and the
                                // table name for ODBC.
                                datasour = decifrar(snull(conDt.Rows[i]["datasource"], ""));
                                server = decifrar(snull(conDt.Rows[i]["servidor"], ""));

                                string vGoogleClientId = decifrar(cread($"{mpath(lempresa)}/TXTs/config_{lempresa}.ini", "google-clientid", ""));
                                string vGoogleClientSecret = decifrar(cread($"{mpath(lempresa)}/TXTs/config_{lempresa}.ini", "google-clientsecret", ""));
                                string vGoogleUrlRedirect = decifrar(cread($"{mpath(lempresa)}/TXTs/config_{lempresa}.ini", "google-urlredirect", ""));


                                // connectionString stays empty for the odbc, oledb, mariadb, txt,
                                // csv and excel branches and for any unrecognised type. An empty
                                // string skips the query at 482, so those rows add columns only
                                // inside their own branch.
                                string connectionString = "";
                                // The type is matched after lower-casing and trimming, so "SQL "
                                // and "sql" pick the same branch.
                                switch (Strings.Trim(tipodb.ToLower()) ?? "")
                                {
                                    case "sap hana":
                                        {
                                        string port = "";
                                        // check if contains port number
                                        int pos = Strings.InStr(server, ":");
                                        // Strings.InStr and Strings.Mid are 1-based. For
                                        // "hana01:30015", pos is 7, the port becomes "30015" and
                                        // the server becomes "hana01".
                                        if (pos > 0)
                                        {
                                            port = Strings.Mid(server, pos + 1);
                                            server = Strings.Mid(server, 1, pos - 1);
                                        }

                                        // check connectionstring already has it
                                        if (!string.IsNullOrEmpty(Strings.Trim(cstring2)))
                                        {
                                            // A stored string wins over the parts. When neither a
                                            // stored string nor a port is present,
                                            // connectionString stays empty and the row adds
                                            // nothing.
                                            connectionString = cstring2;
                                        }
                                        else if (!string.IsNullOrEmpty(Strings.Trim(port)))
                                        {
                                            // int.Parse throws on a non-numeric port. The per-row
                                            // catch then skips the row.
                                            connectionString = DevExpress.Xpo.DB.HanaConnectionProvider.GetConnectionString(server, int.Parse(port), login, senha, datasour);
                                        }

                                        break;
                                        }

                                    case "oracle":
                                        if (string.IsNullOrEmpty(Strings.Trim(cstring2)))
                                        {
                                            // The XpoProvider=ODPManaged prefix built here is
                                            // removed again at 484 before the query runs.
                                            connectionString = $"XpoProvider=ODPManaged;User Id={login};Password={senha};Data Source={server};";
                                        }
                                        else
                                        {
                                            connectionString = cstring2;
                                        }

                                        break;

                                    case "sybase":
                                        if (!string.IsNullOrEmpty(Strings.Trim(cstring2)))
                                        {
                                            connectionString = cstring2;
                                        }
                                        else
                                        {
                                            int vposserver = Strings.InStr(server, "/");
                                            // The server value may carry "/dbname". For "host/db",
                                            // vposserver is 5 and the server becomes "host".
                                            if (vposserver > 0)
                                            {
                                                // como o parametro server pode conter o dbname, verifica se contem para tirar antes de chamar rotina
                                                server = Strings.Mid(server, 1, vposserver - 1);
                                            }

                                            connectionString = DevExpress.Xpo.DB.AsaConnectionProvider.GetConnectionString(server, datasour, login, senha);
                                        }

                                        break;

                                    case "db2":
                                        if (string.IsNullOrEmpty(Strings.Trim(cstring2)))
                                        {
                                            string vport = "";
                                            // Same host:port split as for HANA. Both calls record
                                            // the server through grava_log, and the portless call
                                            // also passes the empty port.
                                            int vposserver = Strings.InStr(server, ":");
                                            if (vposserver > 0)
                                            {
                                                vport = Strings.Mid(server, vposserver + 1);
                                                server = Strings.Mid(server, 1, vposserver - 1);
                                            }

                                            if (!string.IsNullOrEmpty(Strings.Trim(vport)))
                                            {
                                                connectionString = DevExpress.Xpo.DB.DB2ConnectionProvider.GetConnectionString(server, int.Parse(vport), datasour, login, senha);
                                                grava_log("testar", server);
                                            }
                                            else
                                            {
                                                connectionString = DevExpress.Xpo.DB.DB2ConnectionProvider.GetConnectionString(server, datasour, login, senha);
                                                grava_log("testar", server, vport);
                                            }
                                        }
                                        else
                                        {
                                            connectionString = cstring2;
                                        }

                                        break;

                                    case "sqlite":
                                        if (string.IsNullOrEmpty(Strings.Trim(cstring2)))
                                        {
                                            // For SQLite the server value is handed to the
                                            // provider as its file location.
                                            connectionString = DevExpress.Xpo.DB.SQLiteConnectionProvider.GetConnectionString(server);
                                        }
                                        else
                                        {
                                            connectionString = cstring2;
                                        }

                                        break;

                                    case "sql":
                                        if (string.IsNullOrEmpty(Strings.Trim(cstring2)))
                                        {
                                            connectionString = DevExpress.Xpo.DB.MSSqlConnectionProvider.GetConnectionString(server, login, senha, datasour);
                                            // TrustServerCertificate=True is appended only to
                                            // strings built from parts; a stored string is used
                                            // unchanged.
                                            connectionString += ";TrustServerCertificate=True";
                                        }
                                        else
                                            connectionString = cstring2;

                                        break;

                                    case "access":
                                        {
                                            // Access always builds from the server value resolved
                                            // under the upload folder and ignores any stored
                                            // string. A path that leaves the folder throws, and
                                            // the row is skipped.
                                            string vpathconn = CaminhoNaPasta(mpath("") + "/upload", server);
                                            connectionString = DevExpress.Xpo.DB.AccessConnectionProvider.GetConnectionString(vpathconn);
                                            break;
                                        }

                                    case "mysql":
                                        {
                                            try
                                            {
                                                string port = "";
                                                int pos = Strings.InStr(server, ":");
                                                if (pos > 0)
                                                {
                                                    port = Strings.Mid(server, pos + 1);
                                                    server = Strings.Mid(server, 1, pos - 1);
                                                }

                                                // Unlike most branches, this test does not trim, so
                                                // a stored string made only of spaces is used as is.
                                                if (cstring2 != null && cstring2 != "")
                                                {
                                                    connectionString = cstring2;
                                                }
                                                else if (!string.IsNullOrEmpty(Strings.Trim(port)))
                                                {
                                                    connectionString = DevExpress.Xpo.DB.MySqlConnectionProvider.GetConnectionString(server, int.Parse(port), login, senha, datasour);
                                                }
                                                else
                                                {
                                                    connectionString = DevExpress.Xpo.DB.MySqlConnectionProvider.GetConnectionString(server, login, senha, datasour);
                                                }
                                                // SslMode=None is added only to built strings, and
                                                // only when MySqlConnectionOptions.DisableSsl
                                                // accepts the row. For example, "Server=h;...;"
                                                // becomes "Server=h;...;SslMode=None;".
                                                if (Services.MySqlConnectionOptions.DisableSsl(conDt.Rows[i]) && string.IsNullOrEmpty(cstring2))
                                                {
                                                    connectionString = connectionString.TrimEnd(';') + ";SslMode=None;";
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                            }

                                            break;
                                        }

                                    case "firebird":
                                        // The comparison is with "" and not trimmed, so a
                                        // whitespace-only stored string is used instead of a built
                                        // one.
                                        if (cstring2 != "")
                                        {
                                            connectionString = cstring2;
                                        }
                                        else
                                        {
                                            connectionString = DevExpress.Xpo.DB.FirebirdConnectionProvider.GetConnectionString(server, login, senha, datasour);
                                        }

                                        break;

                                    case "postgre":
                                        {
                                            string port = "";
                                            int pos = Strings.InStr(server, ":");
                                            if (pos > 0)
                                            {
                                                port = Strings.Mid(server, pos + 1);
                                                server = Strings.Mid(server, 1, pos - 1);
                                            }

                                            if (string.IsNullOrEmpty(Strings.Trim(cstring2)))
                                            {
                                                // The port is used only when it is numeric. For
                                                // "pg:abc" the server becomes "pg" and the provider
                                                // gets no port.
                                                if (!Information.IsNumeric(port))
                                                {
                                                    connectionString = DevExpress.Xpo.DB.PostgreSqlConnectionProvider.GetConnectionString(server, login, senha, datasour);
                                                }
                                                else
                                                {
                                                    connectionString = DevExpress.Xpo.DB.PostgreSqlConnectionProvider.GetConnectionString(server, int.Parse(port), login, senha, datasour);
                                                }
                                            }
                                            else
                                            {
                                                connectionString = cstring2;
                                            }

                                            break;
                                        }

                                        case "oledb":
                                    case "mariadb":
                                    case "odbc":
                                        {
                                            // MariaDB is queried as "mysql", and oledb and odbc
                                            // are queried as "odbc". The server value is passed as
                                            // the connection itself.
                                            string tipodb2 = "odbc";

                                            if (Strings.Trim(tipodb.ToLower()) == "mariadb")
                                                tipodb2 = "mysql";

                                            if (cstring2 == "")
                                            {
                                                // Selecting every row of the datasour table is how
                                                // its columns are obtained. A null result adds
                                                // nothing.
                                                DataTable odt = ExecutaSQLDataTable($"Select * From {datasour}", server, tipodb2);
                                                if (odt != null)
                                                    foreach (DataColumn col in odt.Columns)
                                                        campos2.Add(new CampoInfo { Nome = col.ColumnName, Field = col.ColumnName, Tipo = col.DataType.Name, Summary = IsNumericType(col.DataType) ? "Sum" : "None" });
                                            }
                                            else
                                            {
                                                // With a stored string, this branch only opens a
                                                // connection through oconexao and adds no columns.
                                                var vCon = oconexao(server, tipodb2, "");
                                                if (vCon == null)
                                                    break;
                                            }

                                            break;
                                        }

                                    case "txt":
                                    case "csv":
                                        {
                                            // The file is read as the data source reads it: from the company's upload
                                            // folder, split on the connection's separator, ";" when none is set.
                                            string vfile = CaminhoNaPasta($"{mpath("")}/upload", server);
                                            string vsheet = Strings.Trim(decifrar(snull(conDt.Rows[i]["separador"], "")));
                                            if (string.IsNullOrEmpty(vsheet))
                                                vsheet = ";";
                                            try
                                            {
                                                // linhainicial must parse as an integer. An empty
                                                // value throws, the local catch swallows it, and the
                                                // file adds no columns.
                                                DataTable ddt = LoadTextFromFileToDataTable(vfile, vsheet, true, int.Parse(linhainicial));
                                                foreach (DataColumn col in ddt.Columns)
                                                    campos2.Add(new CampoInfo { Nome = col.ColumnName, Field = col.ColumnName, Tipo = col.DataType.Name, Summary = IsNumericType(col.DataType) ? "Sum" : "None" });
                                            }
                                            catch (Exception ex)
                                            {
                                            }

                                            break;
                                        }

                                    case "excel":
                                        {
                                            try
                                            {
                                                // Allows DevExpress data resources to read from the
                                                // upload folder; a failure to set the rules is
                                                // ignored.
                                                DevExpress.Security.Resources.AccessSettings.DataResources.SetRules(DevExpress.Security.Resources.DirectoryAccessRule.Allow($"{mpath("")}/upload"), DevExpress.Security.Resources.UrlAccessRule.Allow());
                                            }
                                            catch (Exception ex)
                                            {
                                            }

                                            var planilha = fieldName;
                                            string sPath = CaminhoNaPasta($"{mpath("")}/upload", server);
                                            grava_log("resfile", sPath);
                                            using var file = new FileStream(sPath, FileMode.Open, FileAccess.Read);
                                            // XSSFWorkbook reads the Office Open XML format only,
                                            // so an older .xls file throws and the row is skipped.
                                            var xlsx = new NPOI.XSSF.UserModel.XSSFWorkbook(file);
                                            var sheetI = 0;
                                            // The loop does not stop at a match, so the last sheet
                                            // named datasour wins; with no match, the first sheet
                                            // is used.
                                            for (var x = 0; x < xlsx.NumberOfSheets; x++)
                                            {
                                                if (xlsx.GetSheetName(x) == datasour)
                                                {
                                                    sheetI = x;
                                                }
                                            }

                                            grava_log("resfile", sPath, sheetI.ToString());
                                            var sheet = xlsx.GetSheetAt(sheetI);
                                            var row = sheet.GetRow(0);
                                            // LastCellNum is one past the last cell index, so the
                                            // loop covers every header cell in row 0.
                                            var headerCount = row.LastCellNum;
                                            for (var colIndex = 0; colIndex < headerCount; colIndex++)
                                            {
                                                Type xtype = typeof(string);
                                                var cell = row.GetCell(colIndex);

                                                // obtém o tipo da proxima linha
                                                if (sheet.LastRowNum >= 1)
                                                {
                                                    int ii = 1;
                                                    try
                                                    {
                                                        var vrownext = sheet.GetRow(ii);
                                                        if (vrownext != null)
                                                        {
                                                            var cellnext = vrownext.GetCell(colIndex);

                                                            if (cellnext != null)
                                                            {
                                                                // The type comes from the cell under the header.
                                                                // Plain numbers give double, and date-formatted
                                                                // numbers stay string. Formulas follow their cached
                                                                // result, and booleans give bool.
                                                                switch (cellnext.CellType)
                                                                {
                                                                    case NPOI.SS.UserModel.CellType.Numeric:
                                                                        if (NPOI.SS.UserModel.DateUtil.IsCellDateFormatted(cellnext))
                                                                            break; // Já definido como string
                                                                        xtype = typeof(double);
                                                                        break;

                                                                    case NPOI.SS.UserModel.CellType.Formula:
                                                                        switch (cellnext.CachedFormulaResultType)
                                                                        {
                                                                            case NPOI.SS.UserModel.CellType.Numeric:
                                                                                xtype = typeof(double);
                                                                                break;

                                                                            case NPOI.SS.UserModel.CellType.String:
                                                                                xtype = typeof(string);
                                                                                break;

                                                                            default:
                                                                                xtype = typeof(string);
                                                                                break;
                                                                        }

                                                                        break;

                                                                    case NPOI.SS.UserModel.CellType.Boolean:
                                                                        xtype = typeof(bool);
                                                                        break;

                                                                    case NPOI.SS.UserModel.CellType.String:
                                                                        xtype = typeof(string);
                                                                        break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch
                                                    {
                                                        xtype = typeof(string); // Em caso de erro, define como string por segurança
                                                    }

                                                    // Tipo here is a full type name such as
                                                    // System.Double, unlike the Integer, Decimal, Date
                                                    // and Text labels used at 512. Only double gets Sum.
                                                    campos2.Add(new CampoInfo
                                                    {
                                                        Nome = cell.ToString(),
                                                        Field = cell.ToString(),
                                                        Tipo = xtype.ToString(),
                                                        Summary = xtype == typeof(double) ? "Sum" : "None"
                                                    });
                                                }
                                            }

                                            break;
                                        }
                                }

                                if (connectionString != "")
                                {
                                    // Removes the text up to and including the first semicolon
                                    // after xpoprovider=. For "XpoProvider=ODPManaged;User
                                    // Id=u;..." that is position 1, then the semicolon at 23,
                                    // leaving "User Id=u;...". Any text before the prefix is
                                    // dropped as well.
                                    var vposxp = Strings.InStr(Strings.LCase(connectionString), "xpoprovider=");
                                    if (vposxp > 0)
                                    {
                                        var vpossemi = Strings.InStr(vposxp + 1, connectionString, ";");
                                        connectionString = Strings.Mid(connectionString, vpossemi + 1);
                                    }

                                    // These checks look for the words anywhere in the string,
                                    // including server or database names, and more than one
                                    // Provider prefix can be added.
                                    if (Strings.InStr(Strings.LCase(connectionString), "mysql") > 0)
                                    {
                                        connectionString = $"Provider=MySQL;{connectionString}";
                                    }

                                    if (Strings.InStr(Strings.LCase(connectionString), "postgre") > 0)
                                    {
                                        connectionString = $"Provider=PostgreSQL;{connectionString}";
                                    }

                                    if (Strings.InStr(Strings.LCase(connectionString), "sqlite") > 0)
                                    {
                                        connectionString = $"Provider=SQLite;{connectionString}";
                                    }

                                    // Runs the data source's own SQL so that the returned columns
                                    // match what the dashboard will query. A null result adds
                                    // nothing.
                                    var dt = ExecutaSQLDataTable(sql, connectionString, tipodb);
                                    if (dt != null)
                                    {
                                        foreach (DataColumn col in dt.Columns)
                                        {
                                            string tipoCampo;
                                            // The label comes from the column's TypeCode. For
                                            // example, Int64 maps to Integer, Decimal maps to
                                            // Decimal, and Byte or String map to Text. Summary is
                                            // decided separately by IsNumericType.
                                            switch (Type.GetTypeCode(col.DataType))
                                            {
                                                case TypeCode.Int16:
                                                case TypeCode.Int32:
                                                case TypeCode.Int64:
                                                    tipoCampo = "Integer";
                                                    break;
                                                case TypeCode.Single:
                                                case TypeCode.Double:
                                                case TypeCode.Decimal:
                                                    tipoCampo = "Decimal";
                                                    break;
                                                case TypeCode.DateTime:
                                                    tipoCampo = "Date";
                                                    break;
                                                default:
                                                    tipoCampo = "Text";
                                                    break;
                                            }

                                            var campo = new CampoInfo
                                            {
                                                Nome = col.ColumnName,
                                                Field = col.ColumnName,
                                                Tipo = tipoCampo,
                                                Summary = IsNumericType(col.DataType) ? "Sum" : "None"
                                            };

                                            campos2.Add(campo);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The message is discarded, and the loop continues with the next
                            // connection row.
                            var vvv = ex.Message;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An outer failure, such as in the connection lookups, keeps the fields collected
                // so far.
                var vvv = ex.Message;
            }

            // May be empty, but is never null at this point.
            return campos2;
        }


        /// <summary>
        /// Throws UnauthorizedAccessException when the resolved path leaves pasta. Leading slashes
        /// are stripped so rooted names are read as relative. The trailing separator on raiz keeps
        /// a sibling such as "uploadX" from passing the prefix test. The returned path is pasta +
        /// "/" + arquivo as given, not the resolved one. For example, "a/b.csv" gives
        /// ".../upload/a/b.csv", "../x" throws, and null gives pasta followed by "/".
        /// </summary>
        private static string CaminhoNaPasta(string pasta, string arquivo)
        {
            string raiz = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string completo = Path.GetFullPath(Path.Combine(raiz, (arquivo ?? "").TrimStart('/', '\\')));
            if (!completo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Arquivo fora da pasta de upload.");
            return pasta + "/" + arquivo;
        }

        /// <summary>
        /// Returns null when planItem is null or when no field and no measure remains after
        /// filtering. Fields come from bindings.Fields, then the HTML placeholders, then the plan's
        /// fields and categoryField. Measures come from bindings.Measures, then valueFields.
        /// </summary>
        DevExpress.DashboardCommon.CustomDashboardItem CriarHtmlTemplate(string titulo, string dataSourceName, string dataMember, DashboardPlanItem planItem, List<CampoInfo> campos)
        {
            if (planItem == null)
                return null;

            campos = campos ?? new List<CampoInfo>();

            var item = new DevExpress.DashboardCommon.CustomDashboardItem();
            item.CustomItemType = "HtmlTemplate";
            item.Name = string.IsNullOrWhiteSpace(titulo) ? "HTML Template" : titulo;
            // Eight hex digits of a new Guid keep the ComponentName distinct from other items in
            // the dashboard.
            item.ComponentName = "customItemDashboardItem" + Guid.NewGuid().ToString("N").Substring(0, 8);

            // É assim que o item fica ligado ao DataSource,
            // enxergando os campos em Bindings/Measures na tela de Publish fields.
            item.DataMember = dataMember ?? "";

            List<string> fields = new List<string>();
            List<string> measures = new List<string>();

            string html = !string.IsNullOrWhiteSpace(planItem.HtmlTemplate) ? planItem.HtmlTemplate : "";
            string css = !string.IsNullOrWhiteSpace(planItem.CssStyles) ? planItem.CssStyles : "";

            // Coleta explícita feita pela IA em fields/measures
            if (planItem.bindings != null)
            {
                if (planItem.bindings.Fields != null)
                {
                    foreach (var f in planItem.bindings.Fields)
                        AdicionarCampoUnico(fields, f);
                }

                if (planItem.bindings.Measures != null)
                {
                    foreach (var m in planItem.bindings.Measures)
                        AdicionarMedidaUnica(measures, m);
                }
            }

            // Placeholders do HTML
            var placeholders = ExtrairPlaceholdersHtmlTemplate(html);
            foreach (var ph in placeholders)
                AdicionarCampoUnico(fields, ph);

            // Compatibilidade com plano antigo
            if (planItem.fields != null)
            {
                foreach (var f in planItem.fields)
                    AdicionarCampoUnico(fields, f);
            }

            if (!string.IsNullOrWhiteSpace(planItem.categoryField))
                AdicionarCampoUnico(fields, planItem.categoryField);

            if (planItem.valueFields != null)
            {
                foreach (var vf in planItem.valueFields)
                    AdicionarMedidaUnica(measures, vf);
            }

            // A second case-insensitive pass also removes blanks and duplicates from both lists.
            fields = fields.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            measures = measures.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Não usar campo de data como dimensão principal automática
            fields = fields.Where(f => EhCampoTextoDimensao(f, campos)).ToList();

            // Fallback seguro: se sobrou medida sem dimensão, não cria KPI solto
            if (fields.Count == 0 && measures.Count > 0 && string.IsNullOrWhiteSpace(planItem.AutomaticJavascript) && string.IsNullOrWhiteSpace(planItem.formula))
            {
                var dimensaoTexto = campos
                    .Where(c => c != null && !c.IsNumerico && !c.IsData)
                    .FirstOrDefault();

                if (dimensaoTexto != null)
                    AdicionarCampoUnico(fields, !string.IsNullOrWhiteSpace(dimensaoTexto.Field) ? dimensaoTexto.Field : dimensaoTexto.Nome);
            }

            if (fields.Count == 0 && measures.Count == 0)
                return null;

            // Fallback: se a IA não mandou HTML, cria um padrão bonito
            if (string.IsNullOrWhiteSpace(html))
            {
                // The title falls back from planItem.title to titulo, then to "Painel HTML".
                html = MontarHtmlTemplatePadrao(planItem.title ?? titulo ?? "Painel HTML", fields, measures);
            }

            // Fallback: se a IA não mandou CSS, usa CSS padrão
            if (string.IsNullOrWhiteSpace(css))
            {
                css = MontarCssHtmlTemplatePadrao();
            }

            // Cria dimensões
            var dimensions = fields
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => new DashboardCommon.Dimension(f))
                .Cast<DashboardCommon.DataItem>()
                .ToArray();

            // Cria medidas
            var measuresArray = measures
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => new DashboardCommon.Measure(f))
                .Cast<DashboardCommon.DataItem>()
                .ToArray();

            AdicionarVinculosPainelIA(item, dimensions, measuresArray);

            // Blank plan values fall back to the defaults first, single and "Sem dados". The two
            // flags are stored as the strings "true" and "false".
            string rowMode = string.IsNullOrWhiteSpace(planItem.RowMode) ? "first" : planItem.RowMode;
            string renderMode = string.IsNullOrWhiteSpace(planItem.RenderMode) ? "single" : planItem.RenderMode;
            string rowSeparator = planItem.RowSeparator ?? "";
            string emptyValueText = string.IsNullOrWhiteSpace(planItem.EmptyValueText) ? "Sem dados" : planItem.EmptyValueText;
            string allowScripts = planItem.AllowScripts ? "true" : "false";
            string scrollOverflow = planItem.ScrollOverflow ? "true" : "false";

            item.CustomProperties.SetValue("HtmlTemplate", html ?? "", true);
            item.CustomProperties.SetValue("CssStyles", css ?? "", true);
            item.CustomProperties.SetValue("RowMode", rowMode ?? "first", true);
            item.CustomProperties.SetValue("RenderMode", renderMode ?? "single", true);
            item.CustomProperties.SetValue("RowSeparator", rowSeparator ?? "", true);
            item.CustomProperties.SetValue("EmptyValueText", emptyValueText ?? "Sem dados", true);
            item.CustomProperties.SetValue("AllowScripts", allowScripts ?? "false", true);
            item.CustomProperties.SetValue("ScrollOverflow", scrollOverflow ?? "true", true);

            // Logs the final field and measure lists so the bindings chosen for the item can be
            // checked afterwards.
            grava_log("CriarHtmlTemplate", "Fields=" + string.Join(",", fields) + " | Measures=" + string.Join(",", measures), "", 1);

            return item;
        }

        /// <summary>
        /// Returns the distinct placeholder names in the order they first appear, or an empty list
        /// for blank HTML.
        /// </summary>
        List<string> ExtrairPlaceholdersHtmlTemplate(string html)
        {
            List<string> lista = new List<string>();

            if (string.IsNullOrWhiteSpace(html))
                return lista;

            try
            {
                // Matches {name} and {name:raw}, where the name has no braces or colons. In
                // "{Cliente} {Total:raw} {a:b}", the first two give Cliente and Total, and {a:b}
                // does not match.
                var matches = System.Text.RegularExpressions.Regex.Matches(html, @"\{([^{}:]+)(?::raw)?\}");

                foreach (System.Text.RegularExpressions.Match m in matches)
                {
                    if (m.Success && m.Groups.Count >= 2)
                    {
                        string campo = Strings.Trim(m.Groups[1].Value);

                        // Names are trimmed, and a later spelling that differs only by case is
                        // dropped, so the first spelling is kept.
                        if (!string.IsNullOrWhiteSpace(campo) && !lista.Any(x => string.Equals(x, campo, StringComparison.OrdinalIgnoreCase)))
                            lista.Add(campo);
                    }
                }
            }
            catch
            {
            }

            return lista;
        }

        /// <summary>
        /// Registers dimensions first, then measures, under the ids DataItem0, DataItem1 and so on.
        /// With two dimensions and one measure, the dimensions get DataItem0 and DataItem1 and the
        /// measure gets DataItem2. The Fields and Measures bindings are added only when their
        /// arrays are not empty.
        /// </summary>
        static void AdicionarVinculosPainelIA(DashboardCommon.CustomDashboardItem item, DashboardCommon.DataItem[] dimensions, DashboardCommon.DataItem[] measures)
        {
            int bindingIndex = 0;

            foreach (DashboardCommon.DataItem dataItem in dimensions.Concat(measures))
                item.DataItemRepository.Add(dataItem, "DataItem" + bindingIndex++);

            if (dimensions.Length > 0)
                item.AddBindings("Fields", true, dimensions);

            if (measures.Length > 0)
                item.AddBindings("Measures", true, measures);
        }
        #endregion

    
        /// <summary>Adds a field name (trimmed) once, ignoring case; blanks are skipped.</summary>
        private static void AdicionarCampoUnico(List<string> campos, string campo)
        {
            campo = (campo ?? "").Trim();
            if (campo.Length > 0 && !campos.Contains(campo, StringComparer.OrdinalIgnoreCase))
                campos.Add(campo);
        }

        /// <summary>Adds a measure name (trimmed) once, ignoring case; blanks are skipped.</summary>
        private static void AdicionarMedidaUnica(List<string> medidas, string medida)
        {
            medida = (medida ?? "").Trim();
            if (medida.Length > 0 && !medidas.Contains(medida, StringComparer.OrdinalIgnoreCase))
                medidas.Add(medida);
        }

        /// <summary>
        /// Whether a field may be a dimension of a template: a known field that is neither a date
        /// nor a number; a field the data source does not describe is kept.
        /// </summary>
        private static bool EhCampoTextoDimensao(string campo, List<CampoInfo> campos)
        {
            // The first column whose Field or Nome equals the name, ignoring case, decides the
            // result.
            var info = (campos ?? new List<CampoInfo>()).FirstOrDefault(c => c != null &&
                (string.Equals(c.Field, campo, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Nome, campo, StringComparison.OrdinalIgnoreCase)));
            return info == null || (!info.IsData && !info.IsNumerico);
        }
}
}
