/*
 * Builds the dashboard data connections for one empresa and login and hands them to a DevExpress
 * DashboardConfigurator. CarregaConexoes reads the empresa's rows from the conexoes table and lets
 * a row stored for the login take the place of each one. It then picks a connection string in a
 * fixed order of precedence: a user string, an empresa string from context, or the row's own
 * cstring. The type column chooses which DevExpress connection parameters or data source is built
 * for each row; these go to the CustomProvider nn by name, to an in-memory data-source storage, or
 * to both. ContextManager is shared state, and some keys are written back after decifrar so later
 * rows and later calls skip that step.
 */
using TelleNo.Architecture.Web.Services;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.DashboardCommon;
using DevExpress.DataAccess.MongoDB;
using DevExpress.DashboardWeb;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System;
using System.Data;
using System.Text.RegularExpressions;

using BIWeb7.Architecture.Web;
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController :  Controller
    {

        /// <summary>
        /// Fills nn and a new DataSourceInMemoryStorage from the conexoes rows of empresa, then
        /// sets both on configurator. projeto is used only to build the dashboard path, and login
        /// chooses per-user rows and the special cases for "adm" and "master". Nothing is returned.
        /// A failing row is skipped and the loop goes on, while a failure outside the loop is
        /// caught silently at the end.
        /// </summary>
        public void CarregaConexoes(DashboardConfigurator configurator,string empresa,string projeto,CustomProvider nn,string login)
        {
            string e = empresa;
            string dashName = string.Empty;
            string m = mpathr() + "/";

            // m is rebuilt from mpathr() plus empresa, "/intranet/" and projeto. For empresa "E"
            // and projeto "P" it ends in "/E/intranet/P", and "/DashboardWeb" is appended when it
            // is passed to ObtenhaDashboardIdPelaOrdem with order 1.
            m = mpathr() + "/" + empresa + "/intranet/" + projeto;
            dashName = ObtenhaDashboardIdPelaOrdem(m + "/DashboardWeb", 1);

            // Covers everything that follows. An exception raised outside the per-row catch ends
            // the method quietly, possibly before configurator receives the storage and provider.
            try
            {
                // Collects every data source registered below. The same instance is given to
                // configurator inside the row block and again at the end.
                DataSourceInMemoryStorage ds = new DataSourceInMemoryStorage();
                // A separate BaseController instance on which all the query, snull, decifrar and
                // path helpers are called.
                BaseController bc = new BaseController();
                // Appended to the first query as it stands; while it is empty the query filters by
                // empresa alone.
                string whereQuery = "";


                // Single quotes in empresa are doubled, so a quote stays inside the SQL literal.
                // For example, O'Neil is sent as 'O''Neil'.
                DataTable dtfirst = bc.ExecutaSQLDataTable("Select * from conexoes where empresa='" + (e ?? "").Replace("'", "''") + "'" + whereQuery, bc.fconexaocon(), "sqlite", "", "", 0, null, "", false);
                // With no rows (or a null table) the loop and the first pair of configurator calls
                // are skipped. The audit block and the final calls still run with an empty
                // storage.
                if (dtfirst != null && dtfirst.Rows.Count > 0)
                {
                    string nomecon = "";
                    // These two flags live across loop iterations. Once a context value has been
                    // passed through decifrar and written back, later rows read the already
                    // processed value and must not process it again.
                    bool empTipoDecifrado = false;
                    bool uStringDecifrado = false;
                    // Walks the rows from 0 to j, which is the last index, inclusive.
                    for (int i = 0, j = dtfirst.Rows.Count - 1; i <= j; i++)
                    {
                        // Per-row guard: any exception in this row, for example an int.Parse of a
                        // bad port, lands in the catch below, and the loop continues with the next
                        // row.
                        try
                        {

                            // The name is read before the possible overwrite below. The per-user
                            // query filters on this same name, so the name stays the same either
                            // way.
                            nomecon = bc.snull(dtfirst.Rows[i]["nome"], "");
                            string cnomeusuario = login;
                            // Looks for a row with the same name and empresa whose usuario equals
                            // the login, with quotes doubled as in the first query.
                            var filtro = "Select * from conexoes where nome='" + (nomecon ?? "").Replace("'", "''") + "' and empresa='" + (e ?? "").Replace("'", "''") + "' and usuario='" + (cnomeusuario ?? "").Replace("'", "''") + "'";
                            DataTable pdt = bc.ExecutaSQLDataTable(filtro, bc.fconexaocon(), "sqlite", "", "", 0, null, "", false);
                            if (pdt != null)
                            {
                                if (pdt.Rows.Count > 0)
                                {
                                    // When the login has its own rows, the current row takes the
                                    // values of the first of them. Every column read below for this
                                    // iteration then comes from it.
                                    dtfirst.Rows[i].ItemArray = pdt.Rows[0].ItemArray;
                                }
                            }

                            // ncon is the key under which this row's entry is added to nn and
                            // registered in ds in every case below.
                            string ncon = nomecon;
                            // Read after the overwrite, so when a per-user row exists the type
                            // comes from it.
                            string tipobanco = bc.snull(dtfirst.Rows[i]["tipo"], "");

                            // A row missing either its type or its name builds nothing and moves
                            // on to the next row.
                            if (!string.IsNullOrEmpty(tipobanco) & !string.IsNullOrEmpty(nomecon))
                            {
                                string sservidor = "";
                                string sbanco = "";
                                // The password and login columns each pass through decifrar. The
                                // results feed the field-based connection parameters in the cases
                                // below.
                                string senha = bc.decifrar(bc.snull(dtfirst.Rows[i]["senha"], ""));
                                string susuario = bc.decifrar(bc.snull(dtfirst.Rows[i]["login"], ""));
                                string cstring = bc.snull(dtfirst.Rows[i]["cstring"], "");
                                // The row's own string gets decifrar. CR and LF each become a
                                // space, so "a\r\nb" turns into "a  b", and the token "#senha#" is
                                // replaced by this row's password. It is used only as the last
                                // fallback below.
                                if (!string.IsNullOrEmpty(cstring))
                                {
                                    cstring = bc.decifrar(cstring);
                                    cstring = Strings.Replace(cstring, "\r", " ");
                                    cstring = Strings.Replace(cstring, "\n", " ");
                                    cstring = Strings.Replace(cstring, "#senha#", senha);
                                }


                                //  Verifica se existe conexões padrões para o usuário
                                string emp_string = ContextManager.GetValue("empstring");
                                // The empresa-wide string is rebuilt on every row from the
                                // "empstring" context key, which is never written back. Its
                                // "#senha#" is filled with the "empsenhastring" value as it
                                // stands, without decifrar.
                                if (emp_string != "")
                                {
                                    emp_string = bc.decifrar(emp_string);
                                    emp_string = Strings.Replace(emp_string, "\r", " ");
                                    emp_string = Strings.Replace(emp_string, "\n", " ");
                                    emp_string = Strings.Replace(emp_string, "#senha#", ContextManager.GetValue("empsenhastring"));
                                }

                                string emp_tipoString = ContextManager.GetValue("emptipostring");

                                // Only the first row with a value runs decifrar. The result is
                                // stored back under "emptipostring" below, so later rows and later
                                // calls read the processed type.
                                if (!string.IsNullOrEmpty(emp_tipoString) && !empTipoDecifrado)
                                {
                                    emp_tipoString = bc.decifrar(emp_tipoString);
                                    empTipoDecifrado = true;
                                }

                                if (emp_tipoString != null)
                                {
                                    ContextManager.SetValue("emptipostring", emp_tipoString);
                                }

                                // Verifica se existe conexões específicas para o usuário
                                string uString = ContextManager.GetValue("ustring");
                                // Remembers whether the user string came from context before the
                                // row's cstring can take its place. The step that runs decifrar
                                // further down depends on this.
                                bool uStringDoContexto = !string.IsNullOrEmpty(uString);
                                // Read from "tconexao" and passed through decifrar on every row,
                                // but written back under a different key, "tustring".
                                string tipo_u_String = ContextManager.GetValue("tconexao");

                                if (!string.IsNullOrEmpty(tipo_u_String))
                                {
                                    tipo_u_String = bc.decifrar(tipo_u_String);
                                }



                                // As with the empresa type, decifrar runs once per call, and the
                                // result is written back to "ustring" in the else branch so later
                                // rows read it already processed.
                                if (!string.IsNullOrEmpty(uString) && !uStringDecifrado)
                                {
                                    uString = bc.decifrar(uString);
                                    uStringDecifrado = true;

                                }
                                // With no user string in context, the row's raw cstring and type
                                // take its place here. That raw string gets decifrar further down,
                                // because uStringDoContexto is false.
                                if (string.IsNullOrEmpty(uString))
                                {
                                    uString = bc.snull(dtfirst.Rows[i]["cstring"], "");
                                    tipo_u_String = bc.snull(dtfirst.Rows[i]["tipo"], "");
                                }
                                else
                                {
                                    if (uString != null)
                                    {
                                        ContextManager.SetValue("ustring", uString);
                                    }
                                    if (tipo_u_String != null)
                                    {
                                        ContextManager.SetValue("tustring", tipo_u_String);
                                    }
                                }

                                // Builds a key from modulo and the "dashboardId" context value.
                                string keynotificacao = "notificacao_" + this.modulo + "_" + ContextManager.GetValue("dashboardId");
                                // Normalises the chosen user string the same way as cstring: CR
                                // and LF become spaces, and "#senha#" is replaced. The password
                                // here is "usenhastring" from context after decifrar, not the
                                // row's password.
                                if (!string.IsNullOrEmpty(uString))
                                {
                                    if (!uStringDoContexto)
                                    {
                                        uString = bc.decifrar(uString);
                                    }
                                    uString = Strings.Replace(uString, "\r", " ");
                                    uString = Strings.Replace(uString, "\n", " ");
                                    uString = Strings.Replace(uString, "#senha#", bc.decifrar(ContextManager.GetValue("usenhastring")));

                                }

                                // When both "uustring" and "ttustring" are set, they replace the
                                // string and type chosen so far. They are taken as stored, without
                                // decifrar or the "#senha#" replacement.
                                if (!string.IsNullOrEmpty(ContextManager.GetValue("uustring")) & !string.IsNullOrEmpty(ContextManager.GetValue("ttustring")))
                                {
                                    uString = ContextManager.GetValue("uustring");
                                    tipo_u_String = ContextManager.GetValue("ttustring");
                                }

                                // For these two logins every user-level string is cleared,
                                // including one from "uustring". They then fall through to the
                                // empresa string or the row's own cstring.
                                if (login == "adm" || login=="master")
                                {

                                    uString = "";
                                    tipo_u_String = "";
                                }

                                // Order of precedence: a non-blank user string brings its own
                                // type; otherwise the empresa string brings "emptipostring";
                                // otherwise the row's cstring is used with the row's type. Blank
                                // means empty or only spaces after Trim.
                                if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                {
                                    tipobanco = tipo_u_String;
                                }
                                if (string.IsNullOrEmpty(Strings.Trim(uString)) & !string.IsNullOrEmpty(Strings.Trim(emp_string)))
                                {
                                    uString = emp_string;
                                    tipobanco = emp_tipoString;
                                }
                                // Only the string changes here; tipobanco keeps the row's type.
                                if (string.IsNullOrEmpty(Strings.Trim(uString)) & !string.IsNullOrEmpty(Strings.Trim(cstring)))
                                {
                                    uString = cstring;
                                }

                                // Database and server columns, each through decifrar. The fallback
                                // branches below use them when no connection string was chosen.
                                sbanco = bc.decifrar(bc.snull(dtfirst.Rows[i]["datasource"], ""));
                                sservidor = bc.decifrar(bc.snull(dtfirst.Rows[i]["servidor"], ""));

                                // Only the row whose name matches the "nomeConexao" context value,
                                // in any case, gets the database and server overrides from
                                // context.
                                if (string.Equals(nomecon, ContextManager.GetValue("nomeConexao"), StringComparison.OrdinalIgnoreCase))
                                {
                                    // The database name is replaced only when the row already had
                                    // one. An empty sbanco stays empty even when "nomebanco" is
                                    // set.
                                    if (!string.IsNullOrEmpty(ContextManager.GetValue("nomebanco")) && sbanco != "")
                                    {
                                        sbanco = ContextManager.GetValue("nomebanco");
                                    }

                                    // The chosen string is rewritten too, through trocabanco with
                                    // the "nomebanco" value, so string-based and field-based
                                    // connections get the same override.
                                    if (!string.IsNullOrEmpty(uString) && !string.IsNullOrEmpty(ContextManager.GetValue("nomebanco")))
                                    {
                                        uString = bc.trocabanco(uString, ContextManager.GetValue("nomebanco"));
                                    }
                                    // Same rule for the server: sservidor is replaced only when it
                                    // was non-empty, and the string goes through trocaservidor.
                                    if (!string.IsNullOrEmpty(ContextManager.GetValue("nomeservidor")) && sservidor != "")
                                    {
                                        sservidor = ContextManager.GetValue("nomeservidor");
                                    }
                                    if (!string.IsNullOrEmpty(uString) && !string.IsNullOrEmpty(ContextManager.GetValue("nomeservidor")))
                                    {
                                        uString = bc.trocaservidor(uString, ContextManager.GetValue("nomeservidor"));
                                    }

                                }
                                // All three Google settings are read from config_<empresa>.ini
                                // under mpath(empresa)/TXTs and passed through decifrar for every
                                // row, whatever its type. Only the BigQuery and Google Drive cases
                                // use them.
                                string google_clientid = bc.decifrar(bc.rread(bc.mpath(empresa) + "/TXTs/config_" + empresa + ".ini", "google-clientid"));
                                string google_clientsecret = bc.decifrar(bc.rread(bc.mpath(empresa) + "/TXTs/config_" + empresa + ".ini", "google-clientsecret"));
                                string google_urlredirect = bc.decifrar(bc.rread(bc.mpath(empresa) + "/TXTs/config_" + empresa + ".ini", "google-urlredirect"));



                                // Logs the connection name with a fixed "[connection string]"
                                // marker instead of the string, or an empty text when no string
                                // was chosen.
                                grava_log("vcon-2:" + nomecon, string.IsNullOrEmpty(uString) ? "" : "[connection string]", login, 1);

                                // The type is compared lower-cased and trimmed, so "MySQL "
                                // matches "mysql". A type matching no case registers nothing for
                                // this row.
                                switch (Strings.Trim(Strings.LCase(tipobanco)) ?? "")
                                {
                                    // The server column holds the file path here. The entry goes
                                    // to nn only, with no data source in ds.
                                    case "access":
                                        string bpath = sservidor;
                                        // cBanktemp is declared in this section, but C# switch
                                        // sections share one scope, so each later case assigns it
                                        // before use. It always equals ncon.
                                        string cBanktemp = ncon;
                                        Access2007ConnectionParameters acc = new Access2007ConnectionParameters();
                                        acc.FileName = bpath;
                                        string type = ncon;
                                        // The connection name is also passed as the second
                                        // argument.
                                        nn.AddConnectionParameter(ncon, type, acc);
                                        break;

                                    case "sql":
                                        cBanktemp = ncon;
                                        // With a chosen string the entry is a custom-string
                                        // connection. Without one, the fields below are used. In
                                        // both branches the sql entry goes to nn only, with
                                        // nothing registered in ds.
                                        if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                        {
                                            // A string without an XpoProvider entry gets the
                                            // MSSqlServer provider. The server key is renamed to
                                            // Data Source and the database key to Initial Catalog,
                                            // ignoring case. For example, "server=h;database=d"
                                            // becomes "@XpoProvider=MSSqlServer;Data
                                            // Source=h;Initial Catalog=d".
                                            if (Strings.InStr(Strings.LCase(uString), "xpoprovider") == 0)
                                            {
                                                uString = "@XpoProvider=MSSqlServer;" + Regex.Replace(Regex.Replace(uString, @"(^|;)\s*server\s*=", "$1Data Source=", RegexOptions.IgnoreCase), @"(^|;)\s*database\s*=", "$1Initial Catalog=", RegexOptions.IgnoreCase);

                                            }

                                            // Built from the string as it stands after the
                                            // rewrite, so its provider entry and key names follow
                                            // the MSSqlServer form.
                                            var cs = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon,cBanktemp, cs);

                                            // Leaves the switch here, so the field-based
                                            // parameters below are built only when no string was
                                            // chosen.
                                            break;
                                        }

                                        // Conexão via valores: servidor, database e usuario 
                                        var sql = new DevExpress.DataAccess.ConnectionParameters.MsSqlConnectionParameters();
                                        sql.ServerName = sservidor;
                                        sql.DatabaseName = sbanco;
                                        sql.UserName = susuario;
                                        sql.Password = senha;
                                        sql.TrustServerCertificate = DevExpress.Utils.DefaultBoolean.True;
                                        nn.AddConnectionParameter(ncon,cBanktemp, sql);

                                        break;

                                    case "sqlite":
                                        cBanktemp = ncon;
                                        // SQLite is registered twice: as an nn entry and as a
                                        // named SqlDataSource serialised to XML in ds under the
                                        // same name.
                                        if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                        {
                                            //// Conexão via String de Conexão
                                            DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters stringParameters = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon, cBanktemp, stringParameters);
                                            SqlDataSource sqlDataSource = new SqlDataSource(stringParameters);
                                            sqlDataSource.Name = ncon;
                                            ds.RegisterDataSource(ncon, sqlDataSource.SaveToXml());
                                        }
                                        else
                                        {
                                            // Without a string, the server column is the database
                                            // file path.
                                            var sqlite = new DevExpress.DataAccess.ConnectionParameters.SQLiteConnectionParameters();

                                            sqlite.FileName = sservidor;
                                            nn.AddConnectionParameter(ncon, cBanktemp, sqlite);
                                            SqlDataSource sqliteDataSource = new SqlDataSource(sqlite);
                                            sqliteDataSource.Name = ncon;
                                            ds.RegisterDataSource(ncon, sqliteDataSource.SaveToXml());

                                        }
                                        break;

                                    case "mysql":
                                        cBanktemp = ncon;
                                        string srvPort = "";
                                        // The port separator searched for here is a colon. Text
                                        // after the colon is treated as the port.
                                        int i1 = Strings.InStr(sservidor, ":", CompareMethod.Binary);
                                        // Worked split: "db:3306" gives i1 = 3, because InStr is
                                        // 1-based, so the port is "3306" and the server is "db".
                                        // The split is done before the string check but matters
                                        // only to the field-based branch.
                                        if (i1 > 0)
                                        {
                                            srvPort = Strings.Mid(sservidor, i1 + 1);
                                            sservidor = Strings.Mid(sservidor, 1, i1 - 1);
                                        }

                                        // A chosen string wins, and the split port is then
                                        // ignored.
                                        if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                        {
                                            // Conexão via String de Conexão
                                            DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters stringParameters = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon, cBanktemp, stringParameters);
                                            SqlDataSource sqlDataSource = new SqlDataSource(stringParameters);
                                            ds.RegisterDataSource(ncon, sqlDataSource.SaveToXml());
                                        }
                                        else
                                        {
                                            // A non-blank port must parse as an integer. Text such
                                            // as "x" throws in int.Parse, the row's catch takes
                                            // it, and nothing is added for this row.
                                            if (!string.IsNullOrEmpty(Strings.Trim(srvPort)))
                                            {
                                                //// Conexão via server_IP:Port
                                                var mysqlPort = new DevExpress.DataAccess.ConnectionParameters.MySqlConnectionParameters();
                                                mysqlPort.ServerName = sservidor;
                                                mysqlPort.PortNumber = int.Parse(srvPort);
                                                mysqlPort.DatabaseName = sbanco;
                                                mysqlPort.UserName = susuario;
                                                mysqlPort.Password = senha;
                                                // The SSL mode is chosen from the raw row through
                                                // MySqlConnectionOptions.DisableSsl: None when it
                                                // returns true, Required otherwise.
                                                mysqlPort.SslMode = MySqlConnectionOptions.DisableSsl(dtfirst.Rows[i]) ? MySqlSslMode.None : MySqlSslMode.Required;
                                                nn.AddConnectionParameter(ncon, cBanktemp,mysqlPort);
                                                SqlDataSource mysqlPortDataSource = new SqlDataSource(mysqlPort);
                                                ds.RegisterDataSource(ncon, mysqlPortDataSource.SaveToXml());

                                            }
                                            else
                                            {

                                                // Without a port, the server name is used alone and
                                                // the port is left to the default of the parameters
                                                // class.
                                                var mysql = new DevExpress.DataAccess.ConnectionParameters.MySqlConnectionParameters();

                                                mysql.ServerName = sservidor;
                                                mysql.DatabaseName = sbanco;
                                                mysql.UserName = susuario;
                                                mysql.Password = senha;
                                                // Same SSL rule as the port branch above.
                                                mysql.SslMode = MySqlConnectionOptions.DisableSsl(dtfirst.Rows[i]) ? MySqlSslMode.None : MySqlSslMode.Required;
                                                nn.AddConnectionParameter(ncon, cBanktemp,mysql);
                                                SqlDataSource mysqlDataSource = new SqlDataSource(mysql);
                                                ds.RegisterDataSource(ncon, mysqlDataSource.SaveToXml());
                                            }

                                        }

                                        break;

                                    case "db2":
                                        cBanktemp = ncon;
                                        // DB2 follows the common pattern: a string connection if
                                        // one was chosen, otherwise the four fields. In both
                                        // branches the entry goes to nn and to ds.
                                        if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                        {
                                            // Conexão via String de Conexão
                                            DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters stringParameters = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon, cBanktemp,stringParameters);
                                            SqlDataSource sqlDataSource = new SqlDataSource(stringParameters);
                                            ds.RegisterDataSource(ncon, sqlDataSource.SaveToXml());
                                        }
                                        else
                                        {
                                            //// Conexão via servidor,banco,usuario,senha.
                                            var db2 = new DevExpress.DataAccess.ConnectionParameters.DB2ConnectionParameters();
                                            db2.ServerName = sservidor;
                                            db2.DatabaseName = sbanco;
                                            db2.UserName = susuario;
                                            db2.Password = senha;
                                            nn.AddConnectionParameter(ncon, cBanktemp, db2);
                                            SqlDataSource sqlDataSource = new SqlDataSource(db2);
                                            ds.RegisterDataSource(ncon, sqlDataSource.SaveToXml());

                                        }

                                        break;

                                    case "sap hana":
                                        string hanaPort = "";
                                        // SAP HANA splits host and port at a colon followed by
                                        // four spaces.
                                        int i2 = Strings.InStr(sservidor, ":    ", CompareMethod.Binary);
                                        // Worked split: "h:    30015" gives i2 = 2, so the server
                                        // is "h" and the port text is "    30015" with its four
                                        // leading spaces. int.Parse accepts leading white space by
                                        // default. A plain colon without the spaces is not found,
                                        // and the server text stays whole.
                                        if (i2 > 0)
                                        {
                                            hanaPort = Strings.Mid(sservidor, i2 + 1);
                                            sservidor = Strings.Mid(sservidor, 1, i2 - 1);
                                        }
                                        cBanktemp = ncon;

                                        if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                        {
                                            //// Conexão via String de Conexão
                                            DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters stringParameters = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon, cBanktemp,stringParameters);
                                            SqlDataSource sqlDataSource = new SqlDataSource(stringParameters);
                                            ds.RegisterDataSource(ncon, sqlDataSource.SaveToXml());
                                        }
                                        else
                                        {
                                            // The port text is checked after Trim, so four spaces
                                            // with nothing after them count as no port.
                                            if (!string.IsNullOrEmpty(Strings.Trim(hanaPort)))
                                            {
                                                var hana1 = new DevExpress.DataAccess.ConnectionParameters.HanaConnectionParameters();
                                                hana1.ServerName = sservidor;
                                                hana1.PortNumber = int.Parse(hanaPort);
                                                hana1.DatabaseName = sbanco;
                                                hana1.UserName = susuario;
                                                hana1.Password = senha;
                                                nn.AddConnectionParameter(ncon, cBanktemp, hana1);
                                                SqlDataSource sqlhana = new SqlDataSource(hana1);
                                                ds.RegisterDataSource(ncon, sqlhana.SaveToXml());

                                            }
                                            else
                                            {

                                                //// Conexão via servidor,banco,usuario,senha.
                                                var hana = new DevExpress.DataAccess.ConnectionParameters.HanaConnectionParameters();
                                                hana.ServerName = sservidor;
                                                hana.DatabaseName = sbanco;
                                                hana.UserName = susuario;
                                                hana.Password = senha;
                                                nn.AddConnectionParameter(ncon, cBanktemp, hana);
                                                SqlDataSource sqlhana = new SqlDataSource(hana);
                                                ds.RegisterDataSource(ncon, sqlhana.SaveToXml());

                                            }
                                        }
                                        break;

                                    case "firebird":
                                        cBanktemp = ncon;
                                        // Unlike MySQL, Firebird splits the port only in the
                                        // field-based branch, after the string check.
                                        if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                        {
                                            //// Conexão via String de Conexão
                                            DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters sParameters = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon, cBanktemp, sParameters);
                                            SqlDataSource titanDataSource = new SqlDataSource(sParameters);
                                            ds.RegisterDataSource(ncon, titanDataSource.SaveToXml());
                                        }
                                        else
                                        {
                                            string bkPort = "";
                                            int i3 = Strings.InStr(sservidor, ":", CompareMethod.Binary);
                                            // Splits at the first colon: "fb:3050" gives server
                                            // "fb" and port "3050". A non-numeric port makes
                                            // int.Parse throw, and the row is skipped.
                                            if (i3 > 0)
                                            {
                                                bkPort = Strings.Mid(sservidor, i3 + 1);
                                                sservidor = Strings.Mid(sservidor, 1, i3 - 1);
                                            }
                                            if (string.IsNullOrEmpty(bkPort))
                                            {

                                                //// Conexão via servidor,banco,usuario,senha.
                                                var titan = new DevExpress.DataAccess.ConnectionParameters.FireBirdConnectionParameters()
                                                {
                                                    ServerName = sservidor,
                                                    DatabaseName = sbanco,
                                                    UserName = susuario,
                                                    Password = senha
                                                };
                                                nn.AddConnectionParameter(ncon, cBanktemp, titan);
                                                SqlDataSource titanDataSource = new SqlDataSource(titan);
                                                ds.RegisterDataSource(ncon, titanDataSource.SaveToXml());

                                            }
                                            else
                                            {
                                                var titanPort = new DevExpress.DataAccess.ConnectionParameters.FireBirdConnectionParameters()
                                                {
                                                    ServerName = sservidor,
                                                    DatabaseName = sbanco,
                                                    UserName = susuario,
                                                    Password = senha,
                                                    PortNumber = int.Parse(bkPort)
                                                };
                                                nn.AddConnectionParameter(ncon, cBanktemp,titanPort);
                                                SqlDataSource titanDataSource = new SqlDataSource(titanPort);
                                                ds.RegisterDataSource(ncon, titanDataSource.SaveToXml());
                                            }


                                        }


                                        break;

                                    case "mongodb":
                                        // The "parameters" column names the collection. When it is
                                        // blank or white space, the database name is used in its
                                        // place.
                                        string collectionName = bc.snull(dtfirst.Rows[i]["parameters"], "");
                                        // The data source is created with tipobanco and ncon as
                                        // its two constructor arguments.
                                        var mongo = new DevExpress.DashboardCommon.DashboardMongoDBDataSource(tipobanco, ncon);

                                        // Built from the server, login and password fields. A
                                        // chosen string is not used here, but the row's processed
                                        // cstring is passed to ResolveCollectionNames below.
                                        mongo.ConnectionParameters = MongoDbEndpointParser.CreateConnectionParameters(
                                            sservidor,
                                            susuario,
                                            senha,
                                            string.IsNullOrWhiteSpace(collectionName) ? sbanco : collectionName);

                                        var mongoQueries = MongoDbEndpointParser.ResolveCollectionNames(
                                            sservidor,
                                            susuario,
                                            senha,
                                            string.IsNullOrWhiteSpace(collectionName) ? sbanco : collectionName,
                                            sbanco,
                                            cstring);

                                        // Adds one query per name returned, each against the
                                        // database named by sbanco.
                                        foreach (string mongoQuery in mongoQueries)
                                        {
                                            mongo.Queries.Add(new MongoDBQuery
                                            {
                                                DatabaseName = sbanco,
                                                CollectionName = mongoQuery
                                            });
                                        }


                                        // MongoDB goes to ds only; nothing is added to nn.
                                        ds.RegisterDataSource(ncon, mongo.SaveToXml());
                                        break;

                                    case "oracle":
                                        cBanktemp = ncon;


                                        if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                        {
                                            //// Conexão via String de Conexão
                                            DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters stringParameters = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon, cBanktemp,stringParameters);
                                            SqlDataSource sqlDataSource = new SqlDataSource(stringParameters);
                                            ds.RegisterDataSource(ncon, sqlDataSource.SaveToXml());
                                        }
                                        else
                                        {

                                            var oracle = new DevExpress.DataAccess.ConnectionParameters.OracleConnectionParameters();
                                            // The field-based Oracle connection uses the unmanaged
                                            // ODAC provider.
                                            oracle.ProviderType = DevExpress.DataAccess.ConnectionParameters.OracleProviderType.OdacUnmanaged;


                                            // Only server, user and password are set; the database
                                            // column is not used for Oracle.
                                            oracle.ServerName = sservidor;
                                            oracle.UserName = susuario;
                                            oracle.Password = senha;
                                            nn.AddConnectionParameter(ncon, cBanktemp, oracle);
                                            SqlDataSource oracleDataSource = new SqlDataSource(oracle);
                                            ds.RegisterDataSource(ncon, oracleDataSource.SaveToXml());

                                        }

                                        break;

                                    case "sybase":
                                        string artpor = "";
                                        cBanktemp = ncon;
                                        if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                        {
                                            //// Conexão via String de Conexão
                                            DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters stringParameters = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon, cBanktemp, stringParameters);
                                            SqlDataSource sqlDataSource = new SqlDataSource(stringParameters);
                                            ds.RegisterDataSource(ncon, sqlDataSource.SaveToXml());
                                        }
                                        else
                                        {
                                            // The server column may hold "server/host": "srv/h1"
                                            // gives i5 = 4, server "srv" and Hostname "h1".
                                            // Without a slash, Hostname is set to an empty string.
                                            int i5 = Strings.InStr(sservidor, "/", CompareMethod.Binary);
                                            if (i5 > 0)
                                            {
                                                artpor = Strings.Mid(sservidor, i5 + 1);
                                                sservidor = Strings.Mid(sservidor, 1, i5 - 1);
                                            }

                                            //// Conexão via servidor,banco,usuario,senha.
                                            var sybase = new DevExpress.DataAccess.ConnectionParameters.AsaConnectionParameters();
                                            sybase.ServerName = sservidor;
                                            sybase.UserName = susuario;
                                            sybase.Password = senha;
                                            sybase.DatabaseName = sbanco;
                                            sybase.Hostname = artpor;
                                            nn.AddConnectionParameter(ncon, cBanktemp, sybase);
                                            SqlDataSource sybaseDataSource = new SqlDataSource(sybase);
                                            ds.RegisterDataSource(ncon, sybaseDataSource.SaveToXml());
                                        }

                                        break;

                                    case "postgre":
                                        string srvport2 = "";
                                        // Splits at the first colon before the string check, like
                                        // MySQL. "pg:5432" gives server "pg" and port "5432".
                                        int i7 = Strings.InStr(sservidor, ":", CompareMethod.Binary);
                                        if (i7 > 0)
                                        {
                                            srvport2 = Strings.Mid(sservidor, i7 + 1);
                                            sservidor = Strings.Mid(sservidor, 1, i7 - 1);
                                        }
                                        cBanktemp = ncon;

                                        if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                        {
                                            //// Conexão via String de Conexão
                                            DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters stringParameters = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon, cBanktemp, stringParameters);
                                            SqlDataSource sqlDataSource = new SqlDataSource(stringParameters);
                                            ds.RegisterDataSource(ncon, sqlDataSource.SaveToXml());
                                        }
                                        else
                                        {
                                            // A port is set only when the text is numeric. For
                                            // "pg:abc" the ":abc" is still removed from the
                                            // server, and no port is set. Empty text, when there
                                            // is no colon, is not numeric either.
                                            if (Information.IsNumeric(srvport2))
                                            {
                                                DevExpress.DataAccess.ConnectionParameters.PostgreSqlConnectionParameters postgres1 = new DevExpress.DataAccess.ConnectionParameters.PostgreSqlConnectionParameters();
                                                postgres1.ServerName = sservidor;
                                                postgres1.PortNumber = int.Parse(srvport2);
                                                postgres1.DatabaseName = sbanco;
                                                postgres1.UserName = susuario;
                                                postgres1.Password = senha;
                                                nn.AddConnectionParameter(ncon, cBanktemp, postgres1);
                                                SqlDataSource postgresDataSource = new SqlDataSource(postgres1);
                                                ds.RegisterDataSource(ncon, postgresDataSource.SaveToXml());

                                            }
                                            else
                                            {
                                                //// Conexão via servidor,banco,usuario,senha.
                                                var postgres = new DevExpress.DataAccess.ConnectionParameters.PostgreSqlConnectionParameters();
                                                postgres.ServerName = sservidor;
                                                postgres.DatabaseName = sbanco;
                                                postgres.UserName = susuario;
                                                postgres.Password = senha;
                                                nn.AddConnectionParameter(ncon, cBanktemp, postgres);
                                                SqlDataSource postgresDataSource = new SqlDataSource(postgres);
                                                ds.RegisterDataSource(ncon, postgresDataSource.SaveToXml());
                                            }

                                        }
                                        break;

                                    // This type and the json, excel, csv and odbc types register
                                    // only an empty object data source named ncon in ds, with
                                    // nothing in nn.
                                    case "mariadb":
                                        string wbanco = ncon;
                                        DashboardObjectDataSource csv2 = new DashboardObjectDataSource(wbanco);
                                        ds.RegisterDataSource(wbanco, csv2.SaveToXml());
                                        break;

                                    case "json":
                                        string wbanco2 = ncon;
                                        DashboardObjectDataSource json2 = new DashboardObjectDataSource(wbanco2);
                                        ds.RegisterDataSource(wbanco2, json2.SaveToXml());
                                        break;

                                    // Registered only when a string was chosen. Without one, this
                                    // type adds nothing.
                                    case "json_nativo":

                                        cBanktemp = ncon;

                                        if (!string.IsNullOrEmpty(Strings.Trim(uString)))
                                        {
                                            //// Conexão via String de Conexão
                                            DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters stringParameters = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon, cBanktemp, stringParameters);
                                            SqlDataSource sqlDataSource = new SqlDataSource(stringParameters);
                                            ds.RegisterDataSource(ncon, sqlDataSource.SaveToXml());
                                        }
                                        break;
                                    case "excel":
                                        string wbanco3 = ncon;
                                        DashboardObjectDataSource csv3 = new DashboardObjectDataSource(wbanco3);
                                        ds.RegisterDataSource(wbanco3, csv3.SaveToXml());
                                        break;

                                    case "google bigquery":
                                        // The refresh token is fetched for empresa e before the
                                        // access-token attempt and stored in context whether that
                                        // attempt succeeds or not.
                                        string refreshToken = GoogleTokenService.GetRefreshToken(e);
                                        try
                                        {
                                            // A failure to get the access token is only logged
                                            // under "erro_token_bigquery", and the connection is
                                            // still built with the refresh token.
                                            string oauthAccessToken = GoogleTokenService.GetAccessToken(e, google_clientid, google_clientsecret, google_urlredirect, false);
                                            ContextManager.SetValue("google_access_token", oauthAccessToken);
                                            
                                        }
                                        catch (System.Exception ex)
                                        {
                                            GoogleTokenService.Log("erro_token_bigquery", e, ex.Message);
                                        }
                                        ContextManager.SetValue("google_refresh_token", refreshToken);

                                        // Field mapping for BigQuery: the server column holds the
                                        // project ID and the database column holds the dataset ID.
                                        // The OAuth client ID and secret come from the config file
                                        // read above.
                                        string projectId = sservidor;
                                        string oauthClientId = google_clientid;
                                        string oauthClientSecret = google_clientsecret;
                                        string oauthClientRefreshToken = refreshToken;
                                        string datasetId = sbanco;
                                        string dsn = "";
                                        cBanktemp = ncon;
                                        // A non-blank string takes precedence and is added as a
                                        // custom-string connection. BigQuery entries go to nn
                                        // only, in every branch.
                                        if (!string.IsNullOrWhiteSpace(uString))
                                        {
                                            var bigquery5 = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(uString);
                                            nn.AddConnectionParameter(ncon, cBanktemp, bigquery5);
                                            break;
                                        }

                                        if (!string.IsNullOrWhiteSpace(dsn))
                                        {
                                            var bigquery2 = new DevExpress.DataAccess.ConnectionParameters.BigQueryConnectionParameters()
                                            {
                                                ProjectID = projectId,
                                                AuthorizationType = DevExpress.DataAccess.ConnectionParameters.BigQueryAuthorizationType.OwnOAuthCredentials,
                                                OAuthClientID = oauthClientId,
                                                OAuthClientSecret = oauthClientSecret,
                                                OAuthRefreshToken = oauthClientRefreshToken,
                                                DataSetID = datasetId,
                                                Dsn =dsn,

                                            };
                                            nn.AddConnectionParameter(ncon, cBanktemp, bigquery2);
                                            break;
                                        }
                                        else
                                        {
                                            // Uses the empresa's own OAuth credentials and the
                                            // refresh token. No DSN is set on this path.
                                            var bigquery3 = new DevExpress.DataAccess.ConnectionParameters.BigQueryConnectionParameters()
                                            {
                                                ProjectID = projectId,
                                                AuthorizationType = DevExpress.DataAccess.ConnectionParameters.BigQueryAuthorizationType.OwnOAuthCredentials,
                                                OAuthClientID = oauthClientId,
                                                OAuthClientSecret = oauthClientSecret,
                                                OAuthRefreshToken = oauthClientRefreshToken,
                                                DataSetID = datasetId,

                                            };
                                            nn.AddConnectionParameter(ncon, cBanktemp, bigquery3);
                                            break;
                                        }


                                    case "googledrive":
                                    case "excel - google drive spreadsheet":

                                        try
                                        {
                                            string gname = ncon;
                                            string spreadsheetID = sbanco;
                                            string workSheetName = sservidor;
                                            // The data source is built only when all three Google
                                            // settings are present. Otherwise this type registers
                                            // nothing, and no error is raised.
                                            if (!string.IsNullOrEmpty(google_clientid) & !string.IsNullOrEmpty(google_clientsecret) & !string.IsNullOrEmpty(google_urlredirect))
                                            {

                                                // These four DashboardConfig values are set again
                                                // for each Google Drive row, so the last such row's
                                                // values are the ones left in place.
                                                DashboardConfig.ClientID = google_clientid;
                                                DashboardConfig.ClientSecret = google_clientsecret;
                                                DashboardConfig.RedirectUri = google_urlredirect;

                                                // The state text is "|" + the "lempresa" context
                                                // value + "|" + login + "|" + modulo. For example,
                                                // "E", "L" and "M" give "|E|L|M".
                                                DashboardConfig.State = "|" + ContextManager.GetValue("lempresa") + "|" + login + "|" + modulo;

                                                var gexcel = new DashboardExcelDataSource();
                                                gexcel.Name = gname;
                                                // The database column holds the spreadsheet ID, used
                                                // as the worksheet setting, and the server column
                                                // holds the worksheet name, used as FileName.
                                                gexcel.SourceOptions = new DevExpress.DataAccess.Excel.ExcelSourceOptions(new DevExpress.DataAccess.Excel.ExcelWorksheetSettings(spreadsheetID));
                                                gexcel.StreamDocumentFormat = DevExpress.DataAccess.Excel.ExcelDocumentFormat.Xlsx;
                                                gexcel.FileName = workSheetName;
                                                // Both values are also stored in context under keys
                                                // joined from login, modulo and empresa, such as
                                                // "L_M_E_Filename".
                                                ContextManager.SetValue(login + "_" + modulo + "_" + e + "_Filename", workSheetName);
                                                ContextManager.SetValue(login + "_" + modulo + "_" + e + "_FileId", spreadsheetID);
                                                if (gexcel != null)
                                                {
                                                    ds.RegisterDataSource(gname, gexcel.SaveToXml());
                                                }
                                            }

                                        }
                                        catch (Exception err)
                                        {

                                        }
                                        break;


                                    // The braces here only scope the local; registration is the
                                    // same empty object data source as for mariadb.
                                    case "csv":
                                        string name = ncon;
                                        {

                                            DashboardObjectDataSource csv = new DashboardObjectDataSource(name);
                                            ds.RegisterDataSource(name, csv.SaveToXml());

                                        }
                                        break;

                                    case "odbc":

                                        string name2 = ncon;


                                        {
                                            DashboardObjectDataSource odbc = new DashboardObjectDataSource(name2);
                                            ds.RegisterDataSource(name2, odbc.SaveToXml());

                                        }
                                        break;


                                }

                            }
                        }

                        catch (Exception err)
                        {
                            // The failing row's index is kept in a local only; the exception is
                            // otherwise discarded, and the loop moves to the next row.
                            string e2 = i.ToString();
                        }
                    }


                    // Reached only when conexoes returned rows. The same storage and provider
                    // objects are handed over again at the end of the method.
                    configurator.SetDataSourceStorage(ds);
                    configurator.SetConnectionStringsProvider(nn);


                }


                // The audit module gets one more SQLite source, "audcon". Its file path is
                // relative and fixed, and it is added to both nn and ds.
                if (modulo == "AuditoriaAcesso")
                {
                    string cBankTemp2 = "../BIWebIAdb/estatistica.db";
                    var stringParameters2 = new DevExpress.DataAccess.ConnectionParameters.SQLiteConnectionParameters();
                    stringParameters2.FileName = cBankTemp2;
                    nn.AddConnectionParameter("audcon", "audcon", stringParameters2);
                    SqlDataSource sqlDataSource2 = new SqlDataSource(stringParameters2);
                    sqlDataSource2.Name = "audcon";
                    ds.RegisterDataSource("audcon", sqlDataSource2.SaveToXml());

                }




                // Runs whether or not any row was found, so configurator always receives the
                // storage and provider when no exception escaped above, including the "audcon"
                // source when it was added.
                configurator.SetDataSourceStorage(ds);
                configurator.SetConnectionStringsProvider(nn);



            }
            catch
            {


            }
        }
    }
}
