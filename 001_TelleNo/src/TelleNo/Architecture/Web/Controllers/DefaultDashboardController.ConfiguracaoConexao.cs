/*
 * Supplies the dashboard engine with database connection settings and expands placeholder tokens
 * in dashboard text. The connection handler reads the company, module and dashboard id from
 * ContextManager and swaps in SQLite files or offline extract files by data source or connection
 * name. repc replaces #name# tokens with session, profile, group, parameter and ViewBag filter
 * values, and uses extrai to find the next token still left. ObtenhaPaletasCores reads a colour
 * palette setting from a dashboard ini file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using TelleNo.Architecture.Web.Services;
using DevExpress.DashboardAspNetCore;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultDashboardController : DashboardController
	{
        private static readonly SemaphoreSlim _lock = new(1, 1);

        static readonly ConcurrentDictionary<string, object> _leConexoesLocksPorCtx = new();

        public void DashboardConfigurator_ConfigureDataConnection(object sender, ConfigureDataConnectionWebEventArgs e)
        {
            // Logs each connection request before any rewrite, so the diagnostics show the name
            // and parameter type the engine asked for.
            DashboardRequestDiagnostics.Write("connection.configure",
               new
               {
                   ConnectionName = e.ConnectionName,
                   DataSource = e.DataSourceName,
                   Params = e.ConnectionParameters?.GetType().FullName,
               });

            if (e.ConnectionName != null)
            {
                BaseController bs = new BaseController();
                var lempresa = ContextManager.GetValue("lempresa");
               
                var modulo = ContextManager.GetValue("modulo");
                var dashboardid = ContextManager.GetValue("dashboardid");
                

                // The data source name is checked before any connection name, so these three
                // sources always use the statistics SQLite file, even under a connection that a
                // later branch would match.
                if (e.DataSourceName == "estats" || e.DataSourceName == "ativos" || e.DataSourceName == "AuditoriaHistorico")
                    
                {
                    String sqlitebanco = "../BIWebIAdb" + "/" + "estatistica.db";
                    SQLiteConnectionParameters newStatisticsConnectionParameters = new SQLiteConnectionParameters
                    {
                        FileName = sqlitebanco,
                    };
                    e.ConnectionParameters = newStatisticsConnectionParameters;
                    return;
                }
                if (e.ConnectionName == "BancoMyBI_Modelo")
                {
                    String sqlitebanco ="./Banco"+"/"+ "Dados_BI.db";
                    SQLiteConnectionParameters newStatisticsConnectionParameters = new SQLiteConnectionParameters
                    {
                        FileName = sqlitebanco,
                    };
                    e.ConnectionParameters = newStatisticsConnectionParameters;
                    return;
                }
                if (e.ConnectionName == "BancoMyBI_Checklist")
                {
                    SQLiteConnectionParameters newStatisticsConnectionParameters = new SQLiteConnectionParameters
                    {
                        FileName = bs.fmychecklistpath()

                    };
                    e.ConnectionParameters = newStatisticsConnectionParameters;
                    return;
                }
                

                // Rebuilds the path of the saved dashboard XML under
                // company/intranet/module/DashboardWeb. If the file is missing or no SQL source in
                // it matches, the connection parameters are left as the engine passed them.
                if (e.ConnectionName.Contains("extract_"))
                {
                    string dirPath = Directory.GetCurrentDirectory().Replace(@"\", "/");
                    dirPath = dirPath  + "/" + lempresa + "/" + "intranet/" + modulo+ "/" + "DashboardWeb" + "/" +
                        dashboardid
                       + ".xml";
                    DevExpress.DashboardCommon.Dashboard dasboard = new DevExpress.DashboardCommon.Dashboard();


                    if (System.IO.File.Exists(dirPath) == true)
                    {
                        dasboard.LoadFromXml(dirPath);


                        foreach (object i in dasboard.DataSources)
                            if (i is DevExpress.DashboardCommon.DashboardSqlDataSource)
                            {

                                var dashboardDataSource = i as DashboardSqlDataSource;
                                // Offline sources carry an "_offline" suffix that the saved
                                // dashboard does not have, so it is stripped before comparing.
                                // Every matching source is handled, and the last one matched sets
                                // the parameters.
                                if (dashboardDataSource.Name == e.DataSourceName.Replace("_offline", ""))
                                {
                                    var sqlDataSource = i as DevExpress.DataAccess.Sql.SqlDataSource;
                                    string strExtractFileName = temustring(sqlDataSource.Queries[0].Name).extr;

                                    // Example: company "emp", module "vendas", dashboard "d1",
                                    // source "Vendas_offline" and an extract part "X" give
                                    // .../emp/intranet/vendas/dados_offline/VendasX_d1.dat.
                                    string filepath = Directory.GetCurrentDirectory().Replace(@"\", "/") + "/" + lempresa + "/" +
                                            "intranet/" + modulo + "/" + "dados_offline/" + e.DataSourceName.Replace("_offline", "") + strExtractFileName + "_" + dashboardid + ".dat";

                                    ExtractDataSourceConnectionParameters extractConnectionParameters = new ExtractDataSourceConnectionParameters(filepath);
                                    e.ConnectionParameters = extractConnectionParameters;
                                }
                            }
                    }
                }
            }


        }
        public string ObtenhaPaletasCores()
        {
            BaseController bs = new BaseController();

            try
            {
                // Any failure in building the path or reading the file is logged, and the method
                // then returns null instead of a palette string.
                string path = bs.mpathr() + "/TXTs";
                


                return Strings.Trim(bs.rread1(path + "/config_dashboard.ini", string.Empty, "paletas_cores", ""));
         
            }
            catch (Exception ex)
            {
                bs.grava_log("Erro ao salvar", ex.Message);


            }
            return null;

        }
       

      

        /// <summary>
        /// Tokens are replaced in a fixed order: login, last-update expansion, profile, friendly
        /// login, user groups, the "parametroav" pair, listparam values, then date, project and
        /// company. The ViewBag filters are last. Because of this order, a value put in by an
        /// earlier step can itself hold tokens for a later step.
        /// </summary>
        public string repc(string x, string lastname= "", string mask = "")
        {

            string repcStr = null;
            string v = "";
        
            string login = Convert.ToString(ContextManager.GetValue("login")) ?? string.Empty;

            x = x.Replace("#login#", login);

            x = DashboardLastUpdate.Expand(new BaseController(), x);

            // Only the profile token is matched without regard to case; the other replacements
            // here are case-sensitive.
            x = x.Replace("#perfil#", Convert.ToString(ContextManager.GetValue("perfil")) ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    

            if (x.IndexOf("#login_amigavel#") >= 0)
            {

                string loginv1 = ContextManager.GetValue("amigavel");
              

                x = x.Replace("#login_amigavel#", loginv1);
                repcStr = x;

            }
			if (x.IndexOf("#grupousuario#") >= 0)
			{

				BaseController bs = new BaseController();

				string g = snull(bs.readu("grupousuario", login), "");

				// An empty or missing group list leaves #grupousuario# in the text, to be met
				// again by the loop at the end.
				if ((Strings.InStr(x, "#grupousuario#") > 0) & !(string.IsNullOrEmpty(g)))
				{
					string[] gg = Strings.Split(g, ",");
					if (gg.Length == 1)
					{
						x = x.Replace("#grupousuario#", Strings.Trim(g));
					}else
					{
						string gm = "";
						// The first item gets no opening quote and the last no closing one, so "a,
						// b, c" becomes a','b','c. Inside a token already written as
						// '#grupousuario#' this gives 'a','b','c'.
						for (var i = 0; i <= gg.Length - 1; i++)
						{


							if (!string.IsNullOrEmpty(Strings.Trim(gm)))
							{
								gm += ",";
							}

							string ap = "'";
							string af = "'";
							if (i == 0)
							{
								ap = "";
							}

							if (i == gg.Length - 1)
							{
								af = "";
							}

							gm = gm + ap + Strings.Trim(gg[i]) + af;
						}

						x = x.Replace("#grupousuario#", Strings.Trim(gm));

					}
				}

			}
			if (ContextManager.GetValue("parametroav") != "")
            {
                // The context value is read as "name=value" and #name# is replaced by the value;
                // only the first "=" part after the name is used.
                string[] lp = ContextManager.GetValue("parametroav")?.ToString().Split("=");
                x = Strings.Replace(x, "#" + lp[0] + "#", lp[1]);
            }

            if(listparam != null)
            {
                foreach(Itemsparametros Ip in listparam)
                {
                    // A mask applies only to date values. Entries are split on "//", each as
                    // "pattern--parameterName". An entry without "--" applies to every date
                    // parameter, while a named entry applies only to that parameter. In the
                    // pattern, yyyy becomes the four-digit year, mm the two-digit month and dd the
                    // two-digit day.
                    if ((mask != "")  && Microsoft.VisualBasic.Information.IsDate(Ip.conteudo) )
                    {
                        string[] validMask = Strings.Split(mask, "//");
                        for (var i = 0; i <= validMask.Length - 1; i++)
                        {
                            string[] oneMask = Strings.Split(validMask[i], "--");
                            if (oneMask.Length > 1)
                            {
                                if (Ip.nome == oneMask[1])
                                {
                                    x = Strings.Replace(x, "#" + Ip.nome + "#", oneMask[0].Replace("yyyy", DateTime.Parse(Ip.conteudo).Year.ToString()).Replace("mm", DateTime.Parse(Ip.conteudo).ToString("MM")).Replace("dd", DateTime.Parse(Ip.conteudo).ToString("dd")));
                                }
                            }
                            else
                            {
                                x = Strings.Replace(x, "#" + Ip.nome + "#", oneMask[0].Replace("yyyy", DateTime.Parse(Ip.conteudo).Year.ToString()).Replace("mm", DateTime.Parse(Ip.conteudo).ToString("MM")).Replace("dd", DateTime.Parse(Ip.conteudo).ToString("dd")));
                            }

                        }
                    }
                    else
                    {       
                            // Non-date values, or any value when no mask is given, are put in as
                            // they stand.
                            x = Strings.Replace(x, "#" + Ip.nome + "#", Ip.conteudo);
                    }
                }
            }
           
            x = x.Replace("#dataehora#", DateTime.Now.ToString());
            // #login# is replaced a second time, for tokens brought in by the parameter and group
            // values put in above.
            x = x.Replace("#login#", login);
            x = x.Replace("#projeto#", ContextManager.GetValue("modulo"));
            x = x.Replace("#empresa#", ContextManager.GetValue("lempresa"));

            int pp = 0;
            try {
                // Each pass takes the first #...# token. A tfiltro token is replaced from ViewBag
                // and so goes away. Any other token leaves x unchanged, so extrai finds it again
                // next pass, and the loop ends after ten such passes.
                while (Strings.InStr(Strings.LCase(x), "#tfiltro4") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro3") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro2") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro") > 0 | Strings.InStr(Strings.LCase(x), "#combo") > 0 | Strings.InStr(Strings.LCase(x), "gauge_") > 0 | Strings.InStr(Strings.LCase(x), "label_") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro") > 0 | Strings.InStr(Strings.LCase(x), "#") > 0 | Strings.InStr(Strings.LCase(x), "#diasuteis#") > 0)
                {                
                v = extrai(x);

                if (Strings.LCase(v) == "tfiltro")
                {
                    x = x.Replace("#tfiltro#", ViewBag.tfiltro);
                    repcStr = x;
                }
                else if (Strings.LCase(v) == "tfiltro2")
                {
                    x = x.Replace("#tfiltro2#", ViewBag.tfiltro2);
                    repcStr = x;
                }
                else if (Strings.LCase(v) == "tfiltro3")
                {
                    x = x.Replace("#tfiltro3#", ViewBag.tfiltro3);
                    repcStr = x;
                }
                else if (Strings.LCase(v) == "tfiltro4")
                {
                    x = x.Replace("#tfiltro4#", ViewBag.tfiltro4);
                    repcStr = x;                    
                }
                else
                    {
                        pp++;
                        if (pp == 10)
                        {
                            break;
                        }
                    }                
            }
                // Whether the loop ends or throws, the text as far as it was replaced is returned.
                repcStr = x;
            }
            catch (Exception)
            {               
                repcStr = x;
            }
            return repcStr;
        }

        /// <summary>
        /// Returns the text between the first "#" and the next "#", after every "parse" is removed.
        /// For "a #tfiltro2# b" it returns "tfiltro2". With no closing "#" it returns the whole
        /// string with "parse" removed. Indexes start at 1, as Strings.Mid needs.
        /// </summary>
        public string extrai(string k)
        {
            string extraiStr = null;
            bool xx = false;

            k = Strings.Replace(k, "parse", "");
            extraiStr = k;

            string x = "";

            for (var i = 1; i <= Strings.Len(k); i++)
            {
                if (Strings.Mid(k, i, 1) == "#" & xx == true)
                {
                    extraiStr = x;
                    return extraiStr;
                }

                if (xx == true)
                {
                    x = x + Strings.Mid(k, i, 1);
                }

                if (Strings.Mid(k, i, 1) == "#" & xx == false)
                {
                    xx = true;
                }
            }
            return extraiStr;
        }
    }

	/// <summary>
	/// Holds dashboard information as one string, for a PDF send request.
	/// </summary>
	public class ISendpdf
	{
		public string DashboardInfo { get; set; }
	}
    /// <summary>
    /// Names a dashboard component and dashboard id to export, with the filter states kept as one
    /// string.
    /// </summary>
    public class DashboardExportRequest
    {
        public string ComponenteName { get; set; }

        public string DashboardID { get; set; }
        public string filterStates {  get; set; }
    }
}
