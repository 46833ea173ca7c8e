/*
 * Keeps a per-company, per-module field dictionary table in step with the columns of a DataTable,
 * and gives views friendly labels for date parts. ajusta_dicionario reads the module and company
 * from ContextManager and checks the aplicativos table for an ordering flag. It then adds a
 * default dictionary row for each column that lacks one, collects date-part labels into ViewBag,
 * and deletes dictionary rows whose field is no longer a column. pega_tipo reads the current
 * module's connection type from the same aplicativos table. Both methods pass every value spliced
 * into SQL text through sqlesc.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Microsoft.AspNetCore.Mvc.Controller
    {
        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null becomes an empty string.
        /// </summary>
        private static string sqlesc(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

        public void ajusta_dicionario(DataTable dt)
        {
            // Both ViewBag entries are reset first, so views see empty strings even when dt is
            // null.
            ViewBag.edata = "";
            ViewBag.eedata = "";

            string vempresa = ContextManager.GetValue("lempresa") ?? ""; ;

            if (dt is not null)
            {
                Dictionary<string, Dictionary<string, string>> lb = new Dictionary<string, Dictionary<string, string>>();

                string vmodulo = ContextManager.GetValue("modulo") ?? string.Empty;

                DataTable dtp = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + sqlesc(vmodulo) + "' and empresa='" + sqlesc(vempresa) + "'", fconexaoap(),
                                                        "sqlite", "", "", 0, null);
                string vorder = "";
                // Only the first matching aplicativos row is read; when no row matches, no
                // ordering is added.
                bool vordcampos = (dtp is not null) && (dtp.Rows.Count > 0) ? sbool(dtp.Rows[0]["ordenar"].ToString()) : false;
                if (vordcampos)
                {
                    // Appended to both dictionary queries below, so their rows come back in SQLite
                    // rowid order.
                    vorder = " order by rowid";
                }

                for (int i = 0; i <= dt.Columns.Count - 1; i++)
                {
                    var nome = snull(dt.Columns[i].ColumnName, "");//cabeça de tabela na coluna
                    var tipo = "";//tipo coluna;
                    try
                    {
                        // Any exception in this block is swallowed, so a failing column may end up
                        // with partial or no date labels, while the dictionary sync below still
                        // runs for it.
                        tipo = dt.Columns[nome].DataType.ToString();

                        // Matches any type name containing "Date", such as System.DateTime; each
                        // name is added with a trailing comma, e.g. "dtcad,dtvenc,".
                        if (tipo.IndexOf("Date") >= 0)
                        {
                            ViewBag.edata = ViewBag.edata + nome + ",";
                            // The readdicamig result is passed to getlabeldata for each of the ten
                            // date parts; the map, keyed by column name and then part name,
                            // becomes ViewBag.LabelsDatas.
                            string cadigo = readdicamig(nome, vmodulo);
                            lb[nome] = new Dictionary<string, string>();
                            lb[nome]["Ano"] = getlabeldata(vempresa, vmodulo, nome, "Ano", cadigo);
                            lb[nome]["Mês"] = getlabeldata(vempresa, vmodulo, nome, "Mês", cadigo);
                            lb[nome]["Dia"] = getlabeldata(vempresa, vmodulo, nome, "Dia", cadigo);
                            lb[nome]["Dia da Semana"] = getlabeldata(vempresa, vmodulo, nome, "Dia da Semana", cadigo);
                            lb[nome]["Hora"] = getlabeldata(vempresa, vmodulo, nome, "Hora", cadigo);
                            lb[nome]["Trimestre"] = getlabeldata(vempresa, vmodulo, nome, "Trimestre", cadigo);
                            lb[nome]["Ano/Mês"] = getlabeldata(vempresa, vmodulo, nome, "Ano/Mês", cadigo);
                            lb[nome]["Semestre"] = getlabeldata(vempresa, vmodulo, nome, "Semestre", cadigo);
                            lb[nome]["Quadrimestre"] = getlabeldata(vempresa, vmodulo, nome, "Quadrimestre", cadigo);
                            lb[nome]["Bimestre"] = getlabeldata(vempresa, vmodulo, nome, "Bimestre", cadigo);
                        }
                    }
                    catch { }


                    DataTable dtm = ExecutaSQLDataTable("Select * from dicionario where modulo='" + sqlesc(vmodulo) + "' and campo='" + sqlesc(nome) + "' and empresa='" + sqlesc(vempresa) + "' " + vorder, fconexaodic(),
                                                            "sqlite", "", "", 0, null);

                    // A column with no dictionary row gets one that uses its own name as the
                    // friendly name and is marked visible with 'S'; existing rows are left
                    // unchanged.
                    if ((dtm is null) || (dtm.Rows.Count == 0))
                    {

                        var w = "Insert into dicionario (empresa,modulo,campo,amigavel,visivel) values('" + sqlesc(vempresa) + "','" + sqlesc(vmodulo) + "','" + sqlesc(nome) + "','" + sqlesc(nome) + "','S')";
                        var x = ExecutaSQLScalar(w, fconexaodic(),
                                      "sqlite");
                        // A non-empty return from ExecutaSQLScalar is treated as an error text,
                        // which is logged rather than thrown.
                        if (x != "")
                        {
                            grava_log("Erro insert dicionario", x, "", 0);
                        }
                    }
                }


                ViewBag.LabelsDatas = lb;

                DataTable dture = ExecutaSQLDataTable("Select * from dicionario where modulo='" + sqlesc(vmodulo) + "' and empresa='" + sqlesc(vempresa) + "' " + vorder, fconexaodic(),
                                                      "sqlite", "", "", 0, null);



                // The >= 0 test also admits an empty result; the loop then runs zero times.
                if ((dture is not null) && (dture.Rows.Count >= 0))
                {
                    for (int i = 0; i <= dture.Rows.Count - 1; i++)
                    {
                        var campoc = snull(dture.Rows[i]["campo"], "");

                        // The DataColumnCollection indexer yields null for an unknown name, so
                        // rows for dropped columns are deleted and each deletion or failure is
                        // logged.
                        if (dt.Columns[campoc] is null)
                        {

                            var w = "Delete from dicionario where modulo='" + sqlesc(vmodulo) + "' and campo='" + sqlesc(campoc) + "' and empresa='" + sqlesc(vempresa) + "'";
                            var x = ExecutaSQLScalar(w, fconexaodic(),
                                          "sqlite");
                            if (x != "")
                            {
                                grava_log("Erro delete dicionario", x, "", 0);
                            }
                            else
                            {
                                grava_log("Deletado dicionario", w, "", 0);
                            }
                        }


                    }
                }
            }
        }

        /// <summary>
        /// Returns "" when no aplicativos row matches; otherwise the tipoconexao text as mapped by
        /// acha_tipoc.
        /// </summary>
        public string pega_tipo()
        {

            string tipo = "";
            string vmod = ContextManager.GetValue("modulo") ?? string.Empty;
            // There is no null fallback here, but sqlesc turns a null company into an empty string
            // in the query.
            string vempresa = ContextManager.GetValue("lempresa");

            DataTable dtp = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + sqlesc(vmod) + "' and empresa = '" + sqlesc(vempresa) + "'", fconexaoap(),
                                                     "sqlite", "", "", 0, null);

            if ((dtp is not null) && (dtp.Rows.Count > 0))
            {

                tipo = (dtp is not null) && (dtp.Rows.Count > 0) ? snull(dtp.Rows[0]["tipoconexao"], "") : "";

                tipo = acha_tipoc(tipo);

            }
            return tipo;
        }


    }
}
