/*
 * Runs one saved alert agent from start to finish. It reads the agent's rule from the Alertas
 * table in the alerts SQLite store, resolves the agent's connection and SQL, runs that SQL on the
 * target database, and keeps the rows that pass the stored comparison. The matches are then
 * delivered in one of three ways: posted to an ERP endpoint, returned without sending, or sent by
 * WhatsApp, Telegram and email. Recipients come from fixed lists, from profile expansion and from
 * #CAMPO# templates filled in per row. Errors raised inside the pipeline are caught, logged with
 * grava_log_job and appended as a result entry, so callers mostly receive a list rather than an
 * exception.
 */
using TelleNo.Architecture;
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GoogleApi;
using DevExpress.Xpo.DB;
using RestSharp;
using System.Data.SQLite;
using ExcelDataReader;


using System.Web;
using System.Threading;
using System.DirectoryServices;            // LDAP
using Newtonsoft.Json.Utilities;
using System.Security.Cryptography;
using Hangfire;
using System.Net.Http.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Hosting;
using Microsoft.Data.SqlClient;

using Microsoft.VisualBasic;
using TelleNo.Services;
using DevExpress.XtraReports.UI;
using System.Security.Cryptography.Xml;
using DevExpress.Data.Filtering;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class NotificacoesMetasDashboardJob : BaseController
    {
        /// <summary>
        /// Builds the result list for one agent run. jobId is the Alertas row id and must parse as
        /// a long. A non-empty canalImediato marks an immediate run: it skips the weekday filter,
        /// replaces the stored delivery options and, through usuarioImediato or login, replaces the
        /// stored recipients.
        /// </summary>
        private List<MetaNotificacaoResultado> ExecutarAgenteQueryHangfire(
            string empresa,
            string modulo,
            string dashboardId,
            string componentId,
            string login,
            string jobId,
            string canalImediato = null,
            string usuarioImediato = null)
        {
            // Shared accumulator that every delivery branch appends to. It is returned empty when
            // the agent is inactive, is filtered out by weekday or has no matching rows.
            var resultados = new List<MetaNotificacaoResultado>();

            try
            {
                // Both id checks throw, and the outer catch turns the exception into an "Erro
                // AGENTE_QUERY:" result entry instead of letting it reach the caller.
                if (string.IsNullOrWhiteSpace(jobId))
                    throw new Exception("O ID do agente não foi identificado.");

                if (!long.TryParse(jobId, out var idAgenteAlerta))
                    throw new Exception("ID do agente inválido: " + jobId);

                // These locals hold the Alertas row. Each starts as "" so that later checks only
                // need IsNullOrWhiteSpace, whether the column was NULL or absent.
                string coluna = "";
                string operador = "";
                string valorReferencia = "";
                string valorReferenciaManual = "";
                string opcoes = "";
                string campoWhats = "";
                string destinatariosWhats = "";
                string destinatariosEmail = "";
                string ativo = "";
                string mensagemBase = "";
                string usuariosAlerta = "";
                string dadosAgente = "";

                string diasSemana = "";

                // The connection is disposed when this block ends, so every value the rest of the
                // method needs must be copied into the locals above before leaving it.
                using (SQLiteConnection conn = new SQLiteConnection(fconexaoalertas()))
                {
                    conn.Open();

                    using var cmd = conn.CreateCommand();
                    // The row must match the id, the company and the component together, so an id
                    // that belongs to another component is reported as not found.
                    cmd.CommandText = @"
                SELECT
                    ValorCampo1,
                    Operador,
                    ValorCampo2,
                    ValorCampo2Manual,
                    Ativo,
                    NotificacaoMensagem,
                    UsuariosPara,
                    DiasSemana,
                    Opcoes,
                    CampoWhats,
                    NotificacaoWhatsApp,
                    Emails,
                    PerfisPara
                FROM Alertas
                WHERE id = @Id
                  AND Empresa = @Empresa
                  AND ComponenteId = @ComponenteId
                LIMIT 1;";

                    cmd.Parameters.AddWithValue("@Id", idAgenteAlerta);
                    // Null arguments are bound as "", so a null company or component only matches
                    // rows stored with an empty value.
                    cmd.Parameters.AddWithValue("@Empresa", empresa ?? "");
                    cmd.Parameters.AddWithValue("@ComponenteId", componentId ?? "");

                    using var rd = cmd.ExecuteReader();

                    // A missing row throws. The outer catch turns this into the "Agente não
                    // encontrado" result entry.
                    if (!rd.Read())
                        throw new Exception("Agente não encontrado na tabela Alertas.");

                    // Ordinals follow the SELECT list by position. UsuariosPara (6) goes into
                    // destinatariosWhats, CampoWhats (9) into dadosAgente, which is parsed later
                    // as the agent JSON, NotificacaoWhatsApp (10) into campoWhats and PerfisPara
                    // (12) into usuariosAlerta. Reordering the SELECT list changes which value
                    // lands in which variable.
                    coluna = rd.IsDBNull(0) ? "" : rd.GetString(0);
                    operador = rd.IsDBNull(1) ? "" : rd.GetString(1);
                    valorReferencia = rd.IsDBNull(2) ? "" : rd.GetString(2);
                    valorReferenciaManual = rd.IsDBNull(3) ? "" : rd.GetString(3);
                    ativo = rd.IsDBNull(4) ? "" : rd.GetString(4);
                    mensagemBase = rd.IsDBNull(5) ? "" : rd.GetString(5);
                    destinatariosWhats = rd.IsDBNull(6) ? "" : rd.GetString(6);
                    diasSemana = rd.IsDBNull(7) ? "" : rd.GetString(7);
                    opcoes = rd.IsDBNull(8) ? "" : rd.GetString(8);
                    dadosAgente = rd.IsDBNull(9) ? "" : rd.GetString(9);
                    campoWhats = rd.IsDBNull(10) ? "" : rd.GetString(10);
                    destinatariosEmail = rd.IsDBNull(11) ? "" : rd.GetString(11);
                    usuariosAlerta = rd.IsDBNull(12) ? "" : rd.GetString(12);
                }

                // Profile expansion runs before the active check. Its Whats value replaces the
                // stored WhatsApp list outright, while its extra WhatsApp and email entries are
                // appended in the next two steps.
                var destinatariosPerfisAgente = ExpandirDestinatariosPorPerfis(
                    empresa,
                    login,
                    usuariosAlerta,
                    destinatariosWhats);
                destinatariosWhats = destinatariosPerfisAgente.Whats;

                if (destinatariosPerfisAgente.WhatsAdicionais.Count > 0)
                {
                    // Blank parts are dropped before joining, so no stray separator appears. For
                    // example, campoWhats "A" with extras [B, C] gives "A,B,C", and an empty
                    // campoWhats gives "B,C".
                    campoWhats = string.Join(",", new[] { campoWhats, string.Join(",", destinatariosPerfisAgente.WhatsAdicionais) }
                        .Where(valor => !string.IsNullOrWhiteSpace(valor)));
                }
                if (destinatariosPerfisAgente.EmailsAdicionais.Count > 0)
                {
                    // Emails are merged the same way but joined with ";". Later parsing splits on
                    // both ";" and ",", so either separator works.
                    destinatariosEmail = string.Join(";", new[] { destinatariosEmail, string.Join(";", destinatariosPerfisAgente.EmailsAdicionais) }
                        .Where(valor => !string.IsNullOrWhiteSpace(valor)));
                }

                // Only "true" or "Sim", compared case-insensitively, counts as active. Any other
                // value, including an empty one, ends the run with an empty list and writes no log
                // entry.
                if (!string.Equals(ativo, "true", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(ativo, "Sim", StringComparison.OrdinalIgnoreCase))
                {
                    return resultados; // agente inativo
                }

                // The weekday filter only applies to scheduled runs. A run with canalImediato set
                // executes on any day.
                if (string.IsNullOrWhiteSpace(canalImediato) && !DiaSemanaPermitido(diasSemana, DateTime.Now.DayOfWeek))
                {
                    return resultados;
                }

                JObject metadata;
                try
                {
                    // An empty JSON value yields an empty object, so every metadata lookup below
                    // falls back to its default. Invalid JSON is reported with a fixed message,
                    // and the parser's own error detail is discarded.
                    metadata = string.IsNullOrWhiteSpace(dadosAgente)
                        ? new JObject()
                        : JObject.Parse(dadosAgente);
                }
                catch
                {
                    throw new Exception("Os dados adicionais do agente são inválidos.");
                }
                string nome = metadata["nome"]?.ToString() ?? "Agente";
                string conexao = metadata["conexao"]?.ToString() ?? "";
                string query = metadata["query"]?.ToString() ?? "";

                // A positive fonteDadosId replaces the connection name and SQL taken from the
                // metadata with those of the linked FontesDadosAgentes row. A source whose Ativo
                // is "false" in any case is treated as missing and throws, while a NULL Ativo
                // counts as active.
                if (long.TryParse(metadata["fonteDadosId"]?.ToString(), out var fonteDadosId) && fonteDadosId > 0)
                {
                    // This second connection is disposed when the if block ends.
                    using var connFonte = new SQLiteConnection(fconexaoalertas());
                    connFonte.Open();
                    using var cmdFonte = connFonte.CreateCommand();
                    cmdFonte.CommandText = @"
                    SELECT Conexao, Query, CamposJson
                      FROM FontesDadosAgentes
                     WHERE Id=@id AND Empresa=@empresa
                       AND (Ativo IS NULL OR lower(Ativo)<>'false')
                     LIMIT 1;";
                    cmdFonte.Parameters.AddWithValue("@id", fonteDadosId);
                    cmdFonte.Parameters.AddWithValue("@empresa", empresa ?? "");
                    using var rdFonte = cmdFonte.ExecuteReader();
                    if (!rdFonte.Read()) throw new Exception("A fonte de dados vinculada ao agente não está disponível.");
                    conexao = rdFonte.IsDBNull(0) ? "" : rdFonte.GetString(0);
                    query = rdFonte.IsDBNull(1) ? "" : rdFonte.GetString(1);
                }

                // Mode selection. An explicit metadata value wins; otherwise "campo" is chosen
                // when a reference field name is stored, and "valor" when it is not. Only "nenhum"
                // and "campo" get special handling in the filter loop, so any other value compares
                // against the manual value.
                var tipoComparacao = metadata["tipoComparacao"]?.ToString()
                    ?? (string.IsNullOrWhiteSpace(valorReferencia) ? "valor" : "campo");
                // A manual value starting with -999999 is treated as absent. For example,
                // ValorCampo2 "" with manual "-999999" ends in "nenhum", so every row counts as an
                // occurrence. If ValorCampo2 names a field, the mode stays as chosen above.
                if ((valorReferenciaManual ?? "").StartsWith("-999999", StringComparison.Ordinal))
                {
                    valorReferenciaManual = "";
                    if (string.IsNullOrWhiteSpace(valorReferencia)) tipoComparacao = "nenhum";
                }
                // Value mode with no manual value has nothing to compare against, so it falls back
                // to "nenhum" and every row matches.
                if (string.Equals(tipoComparacao, "valor", StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrWhiteSpace(valorReferenciaManual)) tipoComparacao = "nenhum";

                // These checks run after the data-source override, so a linked source can supply a
                // connection or SQL that the metadata lacks.
                if (string.IsNullOrWhiteSpace(conexao))
                    throw new Exception("O agente '" + nome + "' não possui conexão.");

                if (string.IsNullOrWhiteSpace(query))
                    throw new Exception("O agente '" + nome + "' não possui query.");

                string amigavelCons = "";
                string grupoCons = "";

                // The caller's friendly name and user group are looked up only when a login is
                // given. They default to "" and are used to expand the markers in the agent's SQL,
                // where the module defaults to MYBI_AI.
                if (!string.IsNullOrWhiteSpace(login))
                {
                    var usuCons = ExecutaSQLDataTable(
                        @"SELECT amigavel, grupousuario 
                  FROM usuarios 
                  WHERE usuario='" + SqlAgente(login) + @"' 
                    AND empresa='" + SqlAgente(empresa) + @"' 
                  LIMIT 1",
                        fconexaou(),
                        "sqlite"
                    );

                    if (usuCons != null && usuCons.Rows.Count > 0)
                    {
                        amigavelCons = snull(usuCons.Rows[0]["amigavel"]);
                        grupoCons = snull(usuCons.Rows[0]["grupousuario"]);
                    }
                }

                // Troca os placeholders dentro da SQL do agente.
                query = ExpandirMarcadoresFonteAgente(
                    query,
                    empresa ?? "",
                    string.IsNullOrWhiteSpace(modulo) ? "MYBI_AI" : modulo,
                    login ?? "",
                    amigavelCons,
                    grupoCons
                );

                // The connection is found by company and name. When more than one row matches,
                // only the first row is used below.
                string sqlConexao = @"SELECT * FROM conexoes
                          WHERE empresa = '" + SqlAgente(empresa) + @"'
                            AND (nome = '" + SqlAgente(conexao) + @"')";

                DataTable dtConexao = ExecutaSQLDataTable(sqlConexao, fconexaocon(), "sqlite");

                if (dtConexao == null || dtConexao.Rows.Count == 0)
                    throw new Exception("Conexão '" + conexao + "' não encontrada.");

                // Server, datasource, password and login pass through decifrar, while tipo and
                // cstring are used exactly as stored.
                string tipoc = "", endereco = "", datasourc = "", senha = "", usuario = "", cstring = "";

                tipoc = snull(dtConexao.Rows[0]["tipo"]);
                endereco = decifrar(snull(dtConexao.Rows[0]["servidor"]));
                datasourc = decifrar(snull(dtConexao.Rows[0]["datasource"]));
                senha = decifrar(snull(dtConexao.Rows[0]["senha"]));
                usuario = decifrar(snull(dtConexao.Rows[0]["login"]));
                cstring = snull(dtConexao.Rows[0]["cstring"]);

                // parms keeps the raw type text for the switch and the logs, because tipoc is
                // rewritten by acha_tipoc after the switch.
                string parms = tipoc;
                // An explicit connection string may carry a #senha# placeholder. For example,
                // "User=x;Password=#senha#" receives the decrypted password in its place.
                cstring = Strings.Replace(cstring, "#senha#", senha);

                string strcase = "";
                string localip = endereco;
                string localusername = usuario;
                string localpassword = senha;
                string localdatabase = datasourc;

                // The log records only whether a connection string is configured, never its text,
                // since that text may now contain the password.
                grava_log("tipo: " + parms, "cstring=" + (string.IsNullOrEmpty(cstring) ? "" : "[configurada]"));

                // Each case fills strcase. An explicit cstring takes precedence over a string
                // built from the parts in every case except access, which always builds one. A
                // type not listed here reaches default, and the method returns null.
                switch (Strings.Trim((parms ?? "").ToLower()))
                {
                    case "sap hana":
                        string localport = "";
                        int hanaPortPos = Strings.InStr(localip, ":");

                        if (hanaPortPos > 0)
                        {
                            localport = Strings.Mid(localip, hanaPortPos + 1);
                            localip = Strings.Mid(localip, 1, hanaPortPos - 1);
                        }

                        if (!string.IsNullOrEmpty(Strings.Trim(cstring)))
                        {
                            strcase = cstring;
                        }
                        else if (!string.IsNullOrEmpty(Strings.Trim(localport)))
                        {
                            // int.Parse throws on a non-numeric port. The outer catch reports that
                            // as an error result.
                            strcase = HanaConnectionProvider.GetConnectionString(localip, int.Parse(localport), localusername, localpassword, localdatabase);
                        }
                        else
                        {
                            // With no connection string and no port there is nothing to connect
                            // with, and the method returns null.
                            return null;
                        }

                        break;

                    case "oracle":
                        if (string.IsNullOrEmpty(Strings.Trim(cstring)))
                        {
                            strcase = OracleConnectionProvider.GetConnectionString(localip, localusername, localpassword);
                        }
                        else
                        {
                            strcase = cstring;
                        }

                        break;

                    case "sybase":
                        if (!string.IsNullOrEmpty(Strings.Trim(cstring)))
                        {
                            strcase = cstring;
                        }
                        else
                        {
                            // When no connection string is given, everything from the first "/"
                            // onward is cut from the server text. For example, "host/abc" becomes
                            // "host".
                            int sybasePort = Strings.InStr(localip, "/");

                            if (sybasePort > 0)
                            {
                                localip = Strings.Mid(localip, 1, sybasePort - 1);
                            }

                            strcase = AsaConnectionProvider.GetConnectionString(localip, localdatabase, localusername, localpassword);
                        }

                        break;

                    case "sqlite":
                        if (string.IsNullOrEmpty(Strings.Trim(cstring)))
                        {
                            // The datasource field is preferred as the SQLite file path, and the
                            // server field is the fallback. When both are blank, the method throws
                            // with the connection's name.
                            string sqlitePath = !string.IsNullOrWhiteSpace(localdatabase)
                                ? localdatabase
                                : localip;

                            if (string.IsNullOrWhiteSpace(sqlitePath))
                                throw new Exception("A conexão SQLite '" + conexao + "' não possui o arquivo do banco configurado.");

                            strcase = SQLiteConnectionProvider.GetConnectionString(sqlitePath);
                        }
                        else
                        {
                            strcase = cstring;
                        }

                        break;

                    case "sql":
                        if (string.IsNullOrEmpty(Strings.Trim(cstring)))
                        {
                            strcase = MSSqlConnectionProvider.GetConnectionString(localip, localusername, localpassword, localdatabase);
                            // TrustServerCertificate is appended only to strings built from the
                            // parts. A stored cstring is used unchanged.
                            strcase = strcase + ";TrustServerCertificate=True;";
                        }
                        else
                        {
                            strcase = cstring;
                        }

                        break;

                    case "access":
                        string _pathUpload = mpath("");
                        string localFile = _pathUpload + "/upload\\" + endereco;
                        strcase = AccessConnectionProvider.GetConnectionString(localFile);
                        var accessDal = DevExpress.Xpo.XpoDefault.GetDataLayer(strcase, AutoCreateOption.DatabaseAndSchema);

                        return null;

                    // As with HANA, "host:port" is split on the first colon. The connection-string
                    // test here is != "", so a whitespace-only cstring is used as given, unlike
                    // the trimmed checks in the other cases.
                    case "mysql":
                        string mySqlPort = "";
                        int mysqlPortPos = Strings.InStr(localip, ":");

                        if (mysqlPortPos > 0)
                        {
                            mySqlPort = Strings.Mid(localip, mysqlPortPos + 1);
                            localip = Strings.Mid(localip, 1, mysqlPortPos - 1);
                        }

                        if (cstring != "")
                            strcase = cstring;
                        else if (!string.IsNullOrEmpty(Strings.Trim(mySqlPort)))
                            strcase = MySqlConnectionProvider.GetConnectionString(localip, int.Parse(mySqlPort), localusername, localpassword, localdatabase);
                        else
                            strcase = MySqlConnectionProvider.GetConnectionString(localip, localusername, localpassword, localdatabase);
                        break;

                    case "firebird":
                        if (cstring != "")
                            strcase = cstring;
                        else
                            strcase = FirebirdConnectionProvider.GetConnectionString(localip, localusername, localpassword, localdatabase);
                        break;

                    case "postgre":
                        string postgrePort = "";
                        // The port is used only when IsNumeric accepts it. For example, "db:abc"
                        // connects to host "db" through the overload without a port.
                        int postgrePortPos = Strings.InStr(localip, ":");

                        if (postgrePortPos > 0)
                        {
                            postgrePort = Strings.Mid(localip, postgrePortPos + 1);
                            localip = Strings.Mid(localip, 1, postgrePortPos - 1);
                        }

                        if (string.IsNullOrEmpty(Strings.Trim(cstring)))
                        {
                            if (!Information.IsNumeric(postgrePort))
                            {
                                strcase = PostgreSqlConnectionProvider.GetConnectionString(localip, localusername, localpassword, localdatabase);
                            }
                            else
                            {
                                strcase = PostgreSqlConnectionProvider.GetConnectionString(localip, int.Parse(postgrePort), localusername, localpassword, localdatabase);
                            }
                        }
                        else
                        {
                            strcase = cstring;
                        }

                        break;

                    case "oledb":
                        // OLE DB is used only on Windows; on any other platform the method returns
                        // null.
                        if (!OperatingSystem.IsWindows())
                            return null;

                        System.Data.OleDb.OleDbConnection connection;

                        // Opening the connection and reading the "Tables" schema acts as a probe.
                        // Any failure returns null, and the finally block disposes the connection
                        // on both paths.
                        connection = new System.Data.OleDb.OleDbConnection(cstring);

                        try
                        {
                            connection.Open();
                            DataTable schema = connection.GetSchema("Tables");
                            // A conexão é válida, o esquema foi obtido com sucesso
                        }
                        catch (Exception)
                        {
                            // A conexão é inválida
                            return null;
                        }
                        finally
                        {
                            connection.Dispose();
                        }

                        strcase = cstring;

                        break;

                    default:
                        return null;
                }

                // acha_tipoc converts the raw type into the type value passed to
                // ExecutaSQLDataTable and compared with "sqlite" below.
                tipoc = acha_tipoc(tipoc);

                // ViewBag entries are controller state, so other code running on this controller
                // instance sees the cleared TableDatadic and the resolved connection string.
                ViewBag.TableDatadic = null;
                // Replace is a case-sensitive literal replacement, so every "path" substring is
                // swapped for mpathr(), including one inside a folder or file name. The ?? keeps
                // the original text if Replace returns null.
                strcase = Strings.Replace(strcase, "path", mpathr()) ?? strcase;
                // On non-Windows hosts, SQLite paths switch backslashes to slashes. For example,
                // "dados\base.db" becomes "dados/base.db".
                if (!OperatingSystem.IsWindows() &&
                    string.Equals(acha_tipoc(tipoc), "sqlite", StringComparison.OrdinalIgnoreCase))
                {
                    strcase = strcase.Replace('\\', '/');
                }
                ViewBag.conexao = strcase;

                // For strings mentioning xpoprovider, the first ";"-separated segment is dropped.
                // With "XpoProvider=X;Data Source=a", IndexOf(";") returns 13 and the 1-based
                // Mid(s, 15) starts at "Data Source=a". A string beginning with ";" is left
                // unchanged.
                if (Strings.InStr(Strings.LCase(strcase), "xpoprovider", Microsoft.VisualBasic.CompareMethod.Binary) > 0)
                {
                    int endpos;
                    endpos = strcase.IndexOf(";");

                    if (endpos > 0)
                    {
                        strcase = Strings.Mid(strcase, endpos + 2);
                    }
                }

                StringBuilder sberr = new StringBuilder();

                // sberr collects the database error detail. A null table is logged together with
                // the full SQL, then rethrown with that detail as its message.
                DataTable dt = ExecutaSQLDataTable(query, strcase, tipoc, "", "", 0, sberr);

                if (dt == null)
                {
                    string erro = sberr.ToString().Trim();

                    grava_log(
                        "Erro AGENTE_QUERY",
                        "Conexão: " + conexao + "; tipo: " + parms + "; detalhe: " + (!string.IsNullOrWhiteSpace(erro) ? erro : "ExecutaSQLDataTable retornou null."),
                        "Query: " + query,
                        1
                    );

                    throw new Exception(!string.IsNullOrWhiteSpace(erro) ? erro : "A query não retornou dados.");
                }

                // "calculo" selects how rows are produced. Purchase-suggestion mode is triggered
                // by calculo.tipo SugestaoCompras or by a comparison column of @SugestaoCompra or
                // @@SugestaoCompra, and aggregate mode by ConsultaAgregada.
                var calculo = metadata["calculo"] as JObject ?? new JObject();
                var tipoCalculo = calculo["tipo"]?.ToString() ?? "";
                var calculoSugestao = string.Equals(tipoCalculo, "SugestaoCompras", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(coluna?.Trim(), "@SugestaoCompra", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(coluna?.Trim(), "@@SugestaoCompra", StringComparison.OrdinalIgnoreCase);
                var calculoAgregado = string.Equals(tipoCalculo, "ConsultaAgregada", StringComparison.OrdinalIgnoreCase);
                var mapeamentoAgente = calculo["mapeamento"] as JObject ?? new JObject();
                // The main field comes from mapeamento.Principal, then mapeamento.Valor, and
                // finally the comparison column. Its format is used to display the manual
                // reference value.
                var campoPrincipalAgente = mapeamentoAgente["Principal"]?.ToString()
                    ?? mapeamentoAgente["Valor"]?.ToString()
                    ?? coluna
                    ?? "";
                // When metadata already holds a "calculo" object, this write changes that same
                // object. CalcularSugestoesComprasAgenteQuery and CalcularConsultaAgregada
                // therefore see the derived formatoValor as well.
                if (string.IsNullOrWhiteSpace(calculo["formatoValor"]?.ToString()))
                {
                    var formatoCampoPrincipal = ObterFormatoCampoAgente(metadata, campoPrincipalAgente);
                    if (!string.IsNullOrWhiteSpace(formatoCampoPrincipal))
                        calculo["formatoValor"] = formatoCampoPrincipal;
                }
                var formatoValorPrincipal = calculo["formatoValor"]?.ToString() ?? "";

                // Only plain row mode requires the comparison column in the result. The computed
                // modes build their own rows, and when a computed row lacks the column, the filter
                // passes null as its value.
                if (!calculoSugestao && !calculoAgregado && !dt.Columns.Contains(coluna))
                    throw new Exception("O campo '" + coluna + "' não foi encontrado na query.");

                // Each row becomes a field-name to value dictionary. Everything after this point
                // (filter, templates, messages) works on these dictionaries rather than on the
                // DataTable.
                List<Dictionary<string, object>> linhas = calculoSugestao
                    ? CalcularSugestoesComprasAgenteQuery(dt, metadata)
                    : calculoAgregado
                        ? CalcularConsultaAgregada(dt, metadata, coluna)
                        : dt.Rows.Cast<DataRow>().Select(LinhaAgenteQueryParaDictionary).ToList();
                var ocorrencias = new List<Dictionary<string, object>>();
                foreach (var linha in linhas)
                {
                    // In "nenhum" mode the comparison is skipped and every row is kept.
                    if (string.Equals(tipoComparacao, "nenhum", StringComparison.OrdinalIgnoreCase))
                    {
                        ocorrencias.Add(linha);
                        continue;
                    }

                    // A row without the comparison column contributes null, and
                    // CompararAgenteQuery decides how null is handled.
                    var valorLinha = linha.TryGetValue(coluna, out var valorCampo) ? valorCampo : null;
                    object valorReferenciaCalculo;
                    if (string.Equals(tipoComparacao, "campo", StringComparison.OrdinalIgnoreCase))
                    {
                        // In "campo" mode, a row that lacks the reference field is skipped rather
                        // than compared.
                        if (!linha.TryGetValue(valorReferencia, out var referenciaColuna)) continue;
                        valorReferenciaCalculo = referenciaColuna;
                    }
                    else
                    {
                        valorReferenciaCalculo = valorReferenciaManual;
                    }
                    if (CompararAgenteQuery(valorLinha, operador, valorReferenciaCalculo))
                        ocorrencias.Add(linha);
                }
                // No matching rows means nothing is sent and no result is recorded.
                if (ocorrencias.Count == 0)
                    return resultados;

                // ERP delivery runs instead of every other channel. The payload includes all
                // occurrences, while totalRegistros counts the raw query rows rather than the
                // computed lines. The response body becomes the single result's Mensagem.
                if (string.Equals(canalImediato, "erp", StringComparison.OrdinalIgnoreCase))
                {
                    var endpointErp = metadata["endpointErp"]?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(endpointErp))
                        throw new Exception("Endpoint ERP não configurado para este agente.");
                    var payloadErp = new
                    {
                        modulo,
                        empresa,
                        alertaId = idAgenteAlerta,
                        agente = nome,
                        conexao,
                        enviadoEm = DateTime.Now,
                        totalRegistros = dt.Rows.Count,
                        totalOcorrencias = ocorrencias.Count,
                        ocorrencias
                    };
                    // The call blocks synchronously for up to two minutes. A non-success status
                    // throws, and the outer catch reports it with the HTTP code and the response
                    // body.
                    using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
                    using var content = new StringContent(JsonSerializer.Serialize(payloadErp), Encoding.UTF8, "application/json");
                    using var response = http.PostAsync(endpointErp, content).GetAwaiter().GetResult();
                    var retornoErp = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"ERP retornou HTTP {(int)response.StatusCode}: {retornoErp}");
                    resultados.Add(new MetaNotificacaoResultado { Condicao = "ERP enviado com sucesso", Mensagem = retornoErp, Empresa = empresa, Modulo = modulo, DashboardId = dashboardId, ComponentId = componentId, MetaOpcoes = "erp", Arquivos = new List<string>() });
                    return resultados;
                }

                if (!string.IsNullOrWhiteSpace(canalImediato))
                {
                    // An immediate run replaces the stored options and recipients and clears the
                    // field and email lists. Because those lists are empty, no #CAMPO# template
                    // recipients exist on this path.
                    opcoes = canalImediato;
                    destinatariosWhats = usuarioImediato ?? login;
                    campoWhats = "";
                    destinatariosEmail = "";
                }

                // By default the global tokenfree from config.ini is used, under the control value
                // "geral". A company row with a non-empty decrypted tokenfree overrides the token
                // and switches the control value to the company name. Both values are handed to
                // SendMessage.
                string tokencontrole = "geral";
                string tokenAtual = snull(cread("config.ini", "tokenfree", ""));

                DataTable dtEmp = ExecutaSQLDataTable("SELECT * FROM empresas WHERE empresa='" + SqlAgente(empresa) + "'", fconexaoemp(), "sqlite");

                if (dtEmp != null && dtEmp.Rows.Count > 0)
                {
                    var tokenEmp = decifrar(snull(dtEmp.Rows[0]["tokenfree"]));

                    if (!string.IsNullOrWhiteSpace(tokenEmp))
                    {
                        tokenAtual = tokenEmp;
                        tokencontrole = empresa;
                    }
                }

                // The options are normalised once, so every channel comparison below can use exact
                // lowercase values.
                opcoes = (opcoes ?? "").Trim().ToLowerInvariant();

                // canalTelegram covers both the WhatsApp and the Telegram paths. It is true for
                // empty, whats, whatsemail, telegram and telegramemail. An unrecognised value sets
                // none of the flags, so nothing is sent and no result is recorded.
                bool canalTelegram = string.IsNullOrWhiteSpace(opcoes) ||
                    opcoes == "whats" ||
                    opcoes == "whatsemail" ||
                    opcoes == "telegram" ||
                    opcoes == "telegramemail";

                bool canalEmail = opcoes == "email" || opcoes == "whatsemail" || opcoes == "telegramemail";
                bool canalRetorno = opcoes == "retorno";

                // Entries are separated by "++", and each entry keeps only the text before its
                // first comma. For example, "u1,x++u2++U1" gives ["u1", "u2"] after
                // case-insensitive de-duplication. destIdent then joins them as "u1;u2".
                var listaWhats = (destinatariosWhats ?? "")
                    .Split(new[] { "++" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Split(',')[0].Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                string destIdent = string.Join(";", listaWhats);

                // Email entries may be separated by ";" or ",". Template entries such as
                // #Email_Vendedor# are still present here and are split off below.
                var listaEmails = (destinatariosEmail ?? "")
                    .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var listaCampoWhats = (campoWhats ?? "")
                    .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Fixed recipients are the entries that are not #...# templates. Email addresses
                // are de-duplicated, and WhatsApp entries are reduced to digits unless they carry
                // a tg: or telegram: prefix.
                var listaEmail = NormalizarEmailsAgente(listaEmails.Where(x => !post_email_invalido(x)));
                var listaWhatsNumerosManual = NormalizarWhatsAgente(listaCampoWhats.Where(x => !post_email_invalido(x)));

                // Template entries are kept as written, to be filled in from each occurrence
                // later.
                var modelosUsuarioEmail = listaEmails.Where(x => post_email_invalido(x)).ToList();
                var modelosUsuarioWhats = listaCampoWhats.Where(x => post_email_invalido(x)).ToList();
                var temDestinatariosUsuario = modelosUsuarioEmail.Count > 0 || modelosUsuarioWhats.Count > 0;

                // Every #CAMPO# placeholder used in a recipient template must exist as a key of
                // the first occurrence. Otherwise the method throws before anything is sent. For
                // example, "#Email_Vendedor#" requires a field named Email_Vendedor.
                if (temDestinatariosUsuario)
                {
                    // Procura campos usados em #CAMPO# dentro dos modelos.
                    var camposModelo = modelosUsuarioEmail
                        .Concat(modelosUsuarioWhats)
                        .SelectMany(modelo => System.Text.RegularExpressions.Regex.Matches(modelo, @"#(?<campo>[^#]+)#").Cast<System.Text.RegularExpressions.Match>())
                        .Select(match => match.Groups["campo"].Value.Trim())
                        .Where(campo => !string.IsNullOrWhiteSpace(campo))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Verifica campos não encontrados na query.
                    var camposNaoEncontrados = camposModelo
                        .Where(campo => !ocorrencias[0].ContainsKey(campo))
                        .ToList();

                    if (camposNaoEncontrados.Count > 0)
                    {
                        throw new Exception("Campo(s) de destinatário não encontrado(s) na query: " + string.Join(", ", camposNaoEncontrados));

                    }

                }

                // In value mode, each occurrence receives a MetaCalculada entry holding the manual
                // target, so messages can show it through #MetaCalculada#. This runs after the ERP
                // branch, so ERP payloads never contain it.
                if (string.Equals(tipoComparacao, "valor", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(valorReferenciaManual))
                {
                    foreach (var ocorrenciaDinamica in ocorrencias)
                        ocorrenciaDinamica["MetaCalculada"] = valorReferenciaManual;
                }

                // Formata mensagem fixa.
                // Ex.: #PEDIDOS# vira número formatado e #CLIENTE# vira nome do cliente.

                string mensagem = "";
                // Placeholder formats are resolved once per distinct field in the message and
                // reused for every occurrence, with field names compared case-insensitively.
                var formatoPorCampoMensagem = System.Text.RegularExpressions.Regex.Matches(mensagemBase ?? "", @"#(?<campo>[^#]+)#")
                    .Cast<System.Text.RegularExpressions.Match>()
                    .Select(match => match.Groups["campo"].Value.Trim())
                    .Where(campo => !string.IsNullOrWhiteSpace(campo))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        campo => campo,
                        campo => ObterFormatoCampoAgente(metadata, campo),
                        StringComparer.OrdinalIgnoreCase);

                List<string> mensagens = new List<string>();

                // Only the first 20 occurrences feed the consolidated message. The count in the
                // email title still reports every occurrence.
                foreach (var ocorrenciaDinamica in ocorrencias.Take(20))
                {
                    string mensagemFormatada = SubstituirCamposAgenteQueryFormatados(
                        mensagemBase,
                        ocorrenciaDinamica,
                        formatoPorCampoMensagem);
                    // In value mode the manual target is formatted with the main field's format
                    // inside each line.
                    if (string.Equals(tipoComparacao, "valor", StringComparison.OrdinalIgnoreCase))
                        mensagemFormatada = FormatarValorManualNaMensagem(mensagemFormatada, valorReferenciaManual, formatoValorPrincipal);
                    mensagens.Add(mensagemFormatada);
                }

                // Lines that are identical apart from letter case collapse into one before
                // ConsolidarMensagensAgente combines them with the base message.
                mensagem = ConsolidarMensagensAgente(
                    mensagemBase,
                    mensagens.Distinct(StringComparer.OrdinalIgnoreCase)
                );

                // Se existir destinatário variável por #CAMPO#, cria um envio por ocorrência.
                // Ex.: #Email_Vendedor#, #Email_Representante#, #Email_do_Cliente#.
                var destinatarios = new List<(Dictionary<string, object> Ocorrencia, string Mensagem, List<string> Emails, List<string> Whats, bool ResumoProprietario, int Quantidade)>();
                // A summary send is kept when fixed recipients exist or when results are only
                // returned. With neither fixed nor template recipients, a summary entry is still
                // added and produces results only in return mode.
                bool manterResumoOriginal = (!string.IsNullOrWhiteSpace(destIdent) || listaEmail.Count > 0 || listaWhatsNumerosManual.Count > 0) || canalRetorno;

                if (manterResumoOriginal || !temDestinatariosUsuario)
                {
                    // The summary takes the first occurrence for its condition values and the
                    // total occurrence count for its email title.
                    destinatarios.Add((ocorrencias[0], mensagem, listaEmail, listaWhatsNumerosManual, true, ocorrencias.Count));
                }

                // Template recipients get one send per occurrence, covering all occurrences rather
                // than only the first 20. Rows whose templates resolve to no valid address or
                // number are skipped. For example, a row with Email_Vendedor "a@x" turns
                // "#Email_Vendedor#" into "a@x".
                if (temDestinatariosUsuario && !canalRetorno)
                {
                    foreach (var ocorrenciaDinamica in ocorrencias)
                    {
                        var emailsDinamicos = NormalizarEmailsAgente(
                            modelosUsuarioEmail.Select(modelo => SubstituirCamposAgenteQuery(modelo, ocorrenciaDinamica))
                        );

                        var whatsDinamicos = NormalizarWhatsAgente(
                            modelosUsuarioWhats.Select(modelo => SubstituirCamposAgenteQuery(modelo, ocorrenciaDinamica))
                        );

                        if (emailsDinamicos.Count == 0 && whatsDinamicos.Count == 0)
                            continue;

                        // Per-row messages use only that row's values. The value-mode formatting
                        // is applied to them inside the send loop.
                        string mensagemDinamica = SubstituirCamposAgenteQueryFormatados(mensagemBase, ocorrenciaDinamica, formatoPorCampoMensagem);

                        destinatarios.Add((ocorrenciaDinamica, mensagemDinamica, emailsDinamicos, whatsDinamicos, false, 1));
                    }
                }

                foreach (var envio in destinatarios)
                {
                    var ocorrenciaDinamica = envio.Ocorrencia;
                    var mensagemEnvio = envio.Mensagem;
                    var emailsEnvio = envio.Emails;
                    var whatsEnvio = envio.Whats;

                    if (string.Equals(tipoComparacao, "valor", StringComparison.OrdinalIgnoreCase))
                        mensagemEnvio = FormatarValorManualNaMensagem(mensagemEnvio, valorReferenciaManual, formatoValorPrincipal);

                    // Raw values for the condition text come from the send's own occurrence.
                    // Missing fields print as empty.
                    object rawCondicao = ocorrenciaDinamica.ContainsKey(coluna) ? ocorrenciaDinamica[coluna] : "";
                    object rawRef = string.Equals(tipoComparacao, "nenhum", StringComparison.OrdinalIgnoreCase)
                        ? ""
                        : string.Equals(tipoComparacao, "campo", StringComparison.OrdinalIgnoreCase)
                            ? (ocorrenciaDinamica.ContainsKey(valorReferencia) ? ocorrenciaDinamica[valorReferencia] : "")
                            : valorReferenciaManual;
                    // The condition text shows the rule and the actual values, for example
                    // "Vendas: total < 100 (87 < 100)"; with no comparison it is the filled message,
                    // for example "A: 80.\n\nB: 70,25.".
                    string condicao = string.Equals(tipoComparacao, "nenhum", StringComparison.OrdinalIgnoreCase)
                        ? mensagemEnvio
                        : nome + ": " + coluna + " " + operador + " " + (string.Equals(tipoComparacao, "campo", StringComparison.OrdinalIgnoreCase) ? valorReferencia : valorReferenciaManual) +
                        " (" + rawCondicao + " " + operador + " " + rawRef + ")";

                    // Return mode records one result per send and skips every delivery channel.
                    if (canalRetorno)
                    {
                        resultados.Add(new MetaNotificacaoResultado
                        {
                            Condicao = condicao,
                            Mensagem = mensagemEnvio,
                            Empresa = empresa,
                            Modulo = modulo,
                            DashboardId = dashboardId,
                            ComponentId = componentId,
                            MetaOpcoes = "retorno",
                            Arquivos = new List<string>()
                        });

                        continue;
                    }

                    // ---------------------------------------------------------
                    // WhatsApp
                    // ---------------------------------------------------------
                    if (envio.ResumoProprietario && !string.IsNullOrWhiteSpace(destIdent) && (canalEmail || canalTelegram))
                    {
                        // The summary's fixed identifiers all go to SendMessage in a single call,
                        // joined with ";". The condition also accepts a pure "email" option. The
                        // result is recorded before sending, and a reported failure adds a second,
                        // error entry.
                        resultados.Add(new MetaNotificacaoResultado
                        {
                            Condicao = condicao,
                            Whatsapp = destIdent,
                            Mensagem = mensagemEnvio,
                            Empresa = empresa,
                            Modulo = modulo,
                            DashboardId = dashboardId,
                            ComponentId = componentId,
                            MetaOpcoes = opcoes,
                            Arquivos = new List<string>()
                        });

                        // Envia no servidor.
                        var retornoWhats = SendMessage(
                            condicao,
                            destIdent,                  // destinatários
                            mensagemEnvio,              // mensagem novamente
                            empresa,
                            modulo,
                            dashboardId,
                            componentId,
                            opcoes,
                            new List<string>(),         // arquivos
                            tokencontrole,
                            tokenAtual,
                            null,
                            null
                        ).GetAwaiter().GetResult();

                        // The reply is read dynamically. A JsonResult without success or message
                        // raises a binder error that the catch below ignores, and non-JsonResult
                        // replies are not inspected at all.
                        if (retornoWhats is JsonResult jr && jr.Value != null)
                        {
                            try
                            {
                                dynamic val = jr.Value;

                                if (!(bool)val.success)
                                {
                                    resultados.Add(new MetaNotificacaoResultado
                                    {
                                        Condicao = "Erro no envio: " + Convert.ToString(val.message),
                                        Empresa = empresa,
                                        Modulo = modulo,
                                        DashboardId = dashboardId,
                                        ComponentId = componentId,
                                        Arquivos = new List<string>()
                                    });
                                }
                            }
                            catch
                            {
                                // retorno sem propriedades esperadas: ignora
                            }
                        }
                    }
                    // ---------------------------------------------------------
                    // Email
                    // ---------------------------------------------------------
                    if (canalEmail && emailsEnvio.Count > 0)
                    {
                        // Each address becomes its own user entry, with the address also used as
                        // the display name.
                        var usuariosEmail = emailsEnvio
                            .Select(email => new ListaUsuario
                            {
                                Nome = email,
                                Whatsapp = "",
                                Email = email
                            })
                            .ToList();

                        // For example, agent "Vendas" with 3 occurrences gets the title "Vendas -
                        // 3 ocorrência(s) encontrada(s)". A per-row send always reports 1.
                        string titulo = $"{nome} - {envio.Quantidade} ocorrência(s) encontrada(s)";

                        // The message is HTML-encoded before line breaks become <br>, so "a<b\nc"
                        // renders as "a&lt;b<br>c".
                        string telaHtml =
                            "<div style='font-family:Arial,sans-serif;font-size:14px;'>" +
                            WebUtility.HtmlEncode(mensagemEnvio)
                                .Replace("\r\n", "<br>")
                                .Replace("\n", "<br>") +
                            "</div>";

                        // The dashboard mail helper is called with no attachments and the "pdf"
                        // format. The result below is recorded without checking how the send went.
                        EnviarDashboardUsuario(
                            usuariosEmail,
                            new List<string>(),
                            titulo,
                            telaHtml,
                            "pdf",
                            ""
                        );

                        resultados.Add(new MetaNotificacaoResultado
                        {
                            Condicao = condicao,
                            Whatsapp = "",
                            Mensagem = mensagemEnvio,
                            Empresa = empresa,
                            Modulo = modulo,
                            DashboardId = dashboardId,
                            ComponentId = componentId,
                            MetaOpcoes = "email",
                            Arquivos = new List<string>()
                        });
                    }
                    // Telegram resolution runs on the send's own WhatsApp list, not on destIdent.
                    // When the option starts with "telegram", bare entries gain a "telegram:"
                    // prefix before Recipients resolves them.
                    var telegramDireto = new TelleNo.Services.TelegramDelivery(this);
                    if (canalTelegram)
                    {
                        var telegram = envio.Whats.SelectMany(n =>
                            telegramDireto.Recipients(empresa, opcoes.StartsWith("telegram") && !n.StartsWith("tg:") && !n.StartsWith("telegram:") ? "telegram:" + n : n)).Distinct().ToList();
                        // Only resolved "tg:" recipients are sent through Telegram here. A
                        // returned error string throws, which aborts all remaining sends and
                        // surfaces as an error result.
                        foreach (var usu in telegram.Where(n => n.StartsWith("tg:")))
                        {
                            var tgErr = telegramDireto.Send(usu, mensagemEnvio, empresa).GetAwaiter().GetResult();
                            if (!string.IsNullOrEmpty(tgErr))
                                throw new InvalidOperationException(tgErr);
                            resultados.Add(new MetaNotificacaoResultado
                            {
                                Condicao = condicao,
                                Whatsapp = usu,
                                Mensagem = mensagemEnvio,
                                Empresa = empresa,
                                Modulo = modulo,
                                DashboardId = dashboardId,
                                ComponentId = componentId,
                                MetaOpcoes = "telegram",
                                Arquivos = new List<string>()
                            });
                        }
                        // Entries that did not resolve to "tg:" stay in the list for WhatsApp
                        // delivery below.
                        whatsEnvio = telegram.Where(n => !n.StartsWith("tg:")).ToList();
                    }
                    if (canalTelegram && whatsEnvio.Count > 0)
                    {
                        // WhatsApp settings are read from config.ini and decrypted on every send.
                        // A company row with a non-empty integration type replaces all five
                        // values, taking them as stored without decifrar.
                        var regIni = Strings.Trim(decifrar(cread($"{mpathr()}/config.ini", "ddltipoIntegracaoWhatsApp", "")));
                        var apiUrl = Strings.Trim(decifrar(cread($"{mpathr()}/config.ini", "zapiUrl", "")));
                        var apiClienttoken = Strings.Trim(decifrar(cread($"{mpathr()}/config.ini", "zapiClientToken", "")));
                        var apiInstanceId = Strings.Trim(decifrar(cread($"{mpathr()}/config.ini", "zapiInstanceId", "")));
                        var apiInstancetoken = Strings.Trim(decifrar(cread($"{mpathr()}/config.ini", "zapiInstanceToken", "")));

                        try
                        {
                            var dtWhatsEmp = ExecutaSQLDataTable(
                                $@"SELECT tipoIntegracaoWhatsApp,
                                     zapiUrl,
                                     zapiInstanceId,
                                     zapiInstanceToken,
                                     zapiClientToken
                              FROM empresas
                              WHERE empresa='{SqlAgente(empresa)}' LIMIT 1",
                                fconexaoemp(),
                                "sqlite");

                            if (dtWhatsEmp != null && dtWhatsEmp.Rows.Count > 0)
                            {
                                var row = dtWhatsEmp.Rows[0];
                                var tipoEmp = snull(row["tipoIntegracaoWhatsApp"]);
                                if (!string.IsNullOrWhiteSpace(tipoEmp))
                                {
                                    regIni = tipoEmp;
                                    apiUrl = snull(row["zapiUrl"]);
                                    apiInstanceId = snull(row["zapiInstanceId"]);
                                    apiInstancetoken = snull(row["zapiInstanceToken"]);
                                    apiClienttoken = snull(row["zapiClientToken"]);
                                }
                            }
                        }
                        catch (Exception exWhatsCfg)
                        {
                            // A failed company lookup is only logged, and the config.ini values
                            // stay in effect.
                            grava_log_job("Erro configuração WhatsApp AGENTE_QUERY", exWhatsCfg.Message, empresa);
                        }

                        if (string.Equals(regIni, "ZAPI", StringComparison.OrdinalIgnoreCase))
                        {
                            // ZAPI needs the URL, instance id, instance token and client token. If
                            // any is blank, the whole batch is logged once and skipped.
                            if (string.IsNullOrWhiteSpace(apiUrl) || string.IsNullOrWhiteSpace(apiInstanceId) || string.IsNullOrWhiteSpace(apiInstancetoken) || string.IsNullOrWhiteSpace(apiClienttoken))
                            {
                                grava_log_job("AGENTE_QUERY ZAPI", "Configuração incompleta", empresa);
                            }
                            else
                            foreach (var whatsIndividual in whatsEnvio)
                            {
                                try
                                {
                                    // Numbers that do not already start with 55 get that prefix.
                                    // For example, "11999990000" is sent as "5511999990000".
                                    string numero = whatsIndividual.StartsWith("55")
                                        ? whatsIndividual
                                        : "55" + whatsIndividual;

                                    // The send URL combines the base URL, the instance id and the
                                    // instance token, while the client token travels in the
                                    // Client-Token header.
                                    string urllocal = $"{apiUrl}/instances/{apiInstanceId}/token/{apiInstancetoken}/send-text";

                                    var body = new
                                    {
                                        phone = numero,
                                        message = mensagemEnvio
                                    };
                                    string json = JsonSerializer.Serialize(body);

                                    using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };
                                    using var req = new HttpRequestMessage(HttpMethod.Post, urllocal);
                                    req.Headers.Add("Client-Token", apiClienttoken);
                                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");

                                    using var response = httpClient.SendAsync(req).GetAwaiter().GetResult();
                                    string resultLocal = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                    // Per-number failures, from either the HTTP status or an
                                    // exception, are only logged. A result is recorded only when a
                                    // number succeeds, so one bad number does not stop the rest.
                                    if (!response.IsSuccessStatusCode)
                                    {
                                        grava_log_job("Erro ZAPI AGENTE_QUERY", response.StatusCode.ToString(), resultLocal);
                                    }
                                    else
                                    {

                                        resultados.Add(new MetaNotificacaoResultado
                                        {
                                            Condicao = condicao,
                                            Whatsapp = numero,
                                            Mensagem = mensagemEnvio,
                                            Empresa = empresa,
                                            Modulo = modulo,
                                            DashboardId = dashboardId,
                                            ComponentId = componentId,
                                            MetaOpcoes = "whats",
                                            Arquivos = new List<string>()
                                        });
                                    }
                                }
                                catch (Exception exWhats)
                                {
                                    grava_log_job("Erro WhatsApp AGENTE_QUERY", exWhats.Message, whatsIndividual);
                                }
                            }
                        }
                        else
                        {
                            // Other integration types use the company's loaded WhatsApp
                            // configuration. EnviarTextoWhats signals success with an empty error
                            // string.
                            var cfgWhatsEmpresa = CarregarConfigWhatsEmpresa(empresa);

                            foreach (var whatsIndividual in whatsEnvio)
                            {
                                string erroEnvio = EnviarTextoWhats(cfgWhatsEmpresa, whatsIndividual, mensagemEnvio, empresa);

                                if (string.IsNullOrEmpty(erroEnvio))
                                {
                                    resultados.Add(new MetaNotificacaoResultado
                                    {
                                        Condicao = condicao,
                                        Whatsapp = whatsIndividual,
                                        Mensagem = mensagemEnvio,
                                        Empresa = empresa,
                                        Modulo = modulo,
                                        DashboardId = dashboardId,
                                        ComponentId = componentId,
                                        MetaOpcoes = "whats",
                                        Arquivos = new List<string>()
                                    });
                                }
                                else
                                {
                                    grava_log_job(
                                        "AGENTE_QUERY WhatsApp - falha envio (" + cfgWhatsEmpresa.Tipo + ")",
                                        erroEnvio,
                                        whatsIndividual);
                                }
                            }
                        }
                    }
                }

                return resultados;
            }
            catch (Exception ex)
            {
                // resultados is the same list the delivery branches fill, so entries recorded
                // before a failure stay in it, followed by the error entry.
                grava_log_job("Erro AGENTE_QUERY", ex.Message, ex.StackTrace ?? "");

                resultados.Add(new MetaNotificacaoResultado
                {
                    Condicao = "Erro AGENTE_QUERY: " + ex.Message,
                    Empresa = empresa,
                    Modulo = modulo,
                    DashboardId = dashboardId,
                    ComponentId = componentId,
                    Arquivos = new List<string>()
                });

                return resultados;
            }

            // Local helper, usable anywhere in the method. It splits on ";" or ",", trims, drops
            // blanks and #...# templates, and de-duplicates case-insensitively. For example, "a@x;
            // b@x,#C#" gives ["a@x", "b@x"].
            List<string> NormalizarEmailsAgente(IEnumerable<string> destinos)
            {
                return (destinos ?? Enumerable.Empty<string>())
                    .SelectMany(x => (x ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x) && !post_email_invalido(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // Reduces WhatsApp entries to digits and keeps tg: or telegram: identifiers unchanged.
            // For example, "(11) 9999-0000" becomes "1199990000", and an entry with no digits
            // becomes "" and is dropped.
            List<string> NormalizarWhatsAgente(IEnumerable<string> destinos)
            {
                return (destinos ?? Enumerable.Empty<string>())
                    .SelectMany(x => (x ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    .Select(x => x.Trim())
                    .Select(x => x.StartsWith("tg:", StringComparison.OrdinalIgnoreCase) || x.StartsWith("telegram:", StringComparison.OrdinalIgnoreCase) ? x : System.Text.RegularExpressions.Regex.Replace(x, @"[^0-9]", ""))
                    .Where(x => !string.IsNullOrWhiteSpace(x) && !post_email_invalido(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        // A recipient written as a field template such as "#Email_Vendedor#" is not an address of its own:
        // it is resolved per row of the result.
        private static bool post_email_invalido(string destino)
        {
            var valor = (destino ?? "").Trim();
            // The length check makes "##" or "#" count as an ordinary entry, while "#X#" counts as
            // a template.
            return valor.Length > 2 && valor.StartsWith("#") && valor.EndsWith("#");
        }
    }
}
