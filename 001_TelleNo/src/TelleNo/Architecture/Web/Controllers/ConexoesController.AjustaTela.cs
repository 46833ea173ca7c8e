/*
 * Sets up the connection form for one connection type by writing values into ViewBag: CSS display
 * strings ("Display: block" or "Display: none") that show or hide panels, "true"/"false" flags,
 * and Portuguese field labels. ajustatela first writes a baseline for nearly every key, then a
 * switch on the type overrides only the keys that differ for that type. An unrecognised type keeps
 * the baseline. ViewBag lasts for a single request, so the method has to run in the same action
 * that renders the view reading these keys.
 */
using System;
using TelleNo.Architecture.Web.Controllers;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Mvc;
using DevExpress.DashboardAspNetCore;
using DevExpress.XtraReports.Web.Extensions;
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;
using DevExpress.DataAccess.Wizard.Services;
using DevExpress.XtraReports.Web.QueryBuilder;
using DevExpress.XtraReports.Web.QueryBuilder.Services;
using System.Data.SQLite;
using System.Data.OleDb;
using Microsoft.AspNetCore.Http;
using DevExpress.DataAccess.DataFederation;
using Microsoft.AspNetCore.Authorization;
using System.Web;
using ExcelDataReader;
using DevExpress.DashboardCommon;
using Docnet.Core;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        /// <summary>
        /// Returns nothing; its whole result is the state it leaves in ViewBag. Because every call
        /// starts by resetting the baseline, calling it twice in one request leaves only the second
        /// type's settings, apart from the entries noted below that are not reset.
        /// </summary>
        public void ajustatela(string tipoConexao)
        {
            // This baseline resets most keys on every call. log3 and mariadb get no baseline
            // value, so they are written only by the cases that assign them and otherwise keep
            // whatever they held before the call.
            ViewBag.datasourcedis = "true";
            ViewBag.nd = "Display: block";
            ViewBag.ns = "Display: block";
            ViewBag.log1 = "Display: block";
            ViewBag.log2 = "Display: block";
            ViewBag.idatasou = "Display: block";
            ViewBag.gdrive = "Display: none";
            ViewBag.j2 = "Display: none";
            ViewBag.j3 = "Display: block";
            ViewBag.icsv = "Display: none";
            ViewBag.small1 = "true";
            ViewBag.ij2 = "Display: none";
            ViewBag.customiz = "true";
            ViewBag.sharepoint = "Display: none";
            ViewBag.onedrive = "Display: none";
            ViewBag.onedrivepessoal = "Display: none";
            ViewBag.beltaro = "Display: none";
            ViewBag.marketing = "Display: none";
            ViewBag.erp = "Display: none";
            ViewBag.mongo = "Display: none";
            // Unlike the other keys, erp_origem and erp_tabela_offline use ??, so a value the
            // caller set earlier in the request is kept. Only when they are still null do they
            // fall back to "online" and an empty string.
            ViewBag.erp_origem = ViewBag.erp_origem ?? "online";
            ViewBag.erp_tabela_offline = ViewBag.erp_tabela_offline ?? "";
            // Cleared here so that only the provider group further down can give it a value (the
            // type name itself).
            ViewBag.marketingProvider = "";
            ViewBag.tcustomiz = "String de Conexão de Dados customizada";
            ViewBag.iservidor = "true";
            ViewBag.tservidor = "Servidor";
            ViewBag.tdatasource = "Banco de Dados";

            // Matching is exact and case-sensitive. "CSV" or "Csv" would not reach the "csv" case
            // and would fall through to default. A null tipoConexao also goes to default.
            switch (tipoConexao)
            {
                case "MariaDB":
                    // MariaDB only adds a version hint. Every other key stays at the baseline.
                    ViewBag.mariadb = "MariaDB apenas se versão 10.10 ou maior, senão selecione MySQL.";
                    break;
                case "Oracle":
                    ViewBag.idatasou = "Display: none";
                    break;
                // MongoDB relabels the data source field as "Database" and the custom string field
                // as "Coleção", and shows the mongo panel.
                case "MongoDB":
                    ViewBag.tdatasource = "Database";
                    ViewBag.log1 = "Display: block";
                    ViewBag.tcustomiz = "Coleção";
                    ViewBag.mongo = "Display: block";
                    break;
                case "Jira":
                    ViewBag.j3 = "Display: none";
                    ViewBag.log3 = "Display: none";
                    break;
                // File-based sources share one layout. The server field becomes "Arquivo", the j2
                // and icsv panels are shown, and the name/login blocks and the custom connection
                // string are turned off.
                case "Access":
                case "OLEDB":
                case "Excel":
                case "csv":
                case "txt":
                case "xml":
                    ViewBag.log3 = "Display: none";
                    ViewBag.idatasou = "Display: none";
                    ViewBag.iservidor = "false";
                    ViewBag.customiz = "false";
                    ViewBag.j2 = "Display: block";
                    ViewBag.j3 = "Display: none";
                    ViewBag.icsv = "Display: block";
                    ViewBag.tservidor = "Arquivo";
                    ViewBag.tdatasource = "Planilha";
                    // The net effect for Access, OLEDB, Excel and xml is that the data source
                    // field is shown and labelled "Planilha". For example, "Excel" ends with
                    // idatasou block and tdatasource "Planilha".
                    ViewBag.idatasou = "Display: block";
                    // Plain text files have no sheet to pick. "csv" and "txt" therefore end with
                    // the data source field hidden and its label empty, overriding the values set
                    // just above.
                    if (tipoConexao == "csv" || tipoConexao == "txt")
                    {
                        ViewBag.tdatasource = "";
                        ViewBag.idatasou = "Display: none";
                    }
                    ViewBag.nd = "Display: none";
                    ViewBag.log1 = "Display: none";
                    ViewBag.log2 = "Display: none";
                    break;
                // SQLite is treated as a file path but keeps the custom connection string enabled.
                // It also leaves idatasou, j2 and j3 at the baseline, unlike the file group.
                case "SQLite":
                    ViewBag.customiz = "true";
                    ViewBag.tservidor = "Arquivo";
                    ViewBag.nd = "Display: none";
                    ViewBag.log1 = "Display: none";
                    ViewBag.log2 = "Display: none";
                    break;
                // The JSON source reuses the generic fields with new labels: the server field
                // becomes the URL, the data source field the token, and the custom field the token
                // server URL. small1 is switched off and the ij2 panel is shown.
                case "json":
                    ViewBag.tservidor = "Url";
                    ViewBag.j3 = "Display: none";
                    ViewBag.tdatasource = "Token";
                    ViewBag.tcustomiz = "Servidor (url) para token (padrão POST)";
                    ViewBag.small1 = "false";
                    ViewBag.ij2 = "Display: block";
                    ViewBag.log3 = "Display: none";
                    break;
                // This case sets every display key explicitly, so its layout does not rely on the
                // baseline. It shows both the beltaro and erp panels and labels the fields for a
                // method name and a store CNPJ.
                case "Beltaro - Fendatra":
                    ViewBag.nd = "Display: none";
                    ViewBag.ns = "Display: none";
                    ViewBag.log1 = "Display: none";
                    ViewBag.log2 = "Display: none";
                    ViewBag.log3 = "Display: none";
                    ViewBag.idatasou = "Display: block";
                    ViewBag.j2 = "Display: none";
                    ViewBag.j3 = "Display: block";
                    ViewBag.icsv = "Display: none";
                    ViewBag.ij2 = "Display: none";
                    ViewBag.customiz = "false";
                    ViewBag.iservidor = "true";
                    ViewBag.tservidor = "Método Beltaro";
                    ViewBag.tdatasource = "CNPJ da loja";
                    ViewBag.beltaro = "Display: block";
                    ViewBag.erp = "Display: block";
                    break;
                // These six providers share the marketing and erp panels. marketingProvider
                // receives the exact type string, so the view can tell them apart.
                case "Bling":
                case "Cobli":
                case "Conta Azul":
                case "Nuvemshop":
                case "Olist Tiny":
                case "Omie":
                    ViewBag.nd = "Display: none";
                    ViewBag.ns = "Display: none";
                    ViewBag.log1 = "Display: none";
                    ViewBag.log2 = "Display: none";
                    ViewBag.log3 = "Display: none";
                    ViewBag.idatasou = "Display: block";
                    ViewBag.j2 = "Display: none";
                    ViewBag.j3 = "Display: block";
                    ViewBag.icsv = "Display: none";
                    ViewBag.ij2 = "Display: none";
                    ViewBag.customiz = "false";
                    ViewBag.iservidor = "true";
                    ViewBag.marketing = "Display: block";
                    ViewBag.erp = "Display: block";
                    ViewBag.marketingProvider = tipoConexao;
                    // Only Omie gets its own labels. "Omie" gives "Endpoint Omie" and "Operação",
                    // while for example "Bling" gives "Recurso / endpoint" and "Caminho dos dados
                    // (opcional)".
                    ViewBag.tservidor = tipoConexao == "Omie" ? "Endpoint Omie" : "Recurso / endpoint";
                    ViewBag.tdatasource = tipoConexao == "Omie" ? "Operação" : "Caminho dos dados (opcional)";
                    break;
                // Google Drive sheets show the gdrive panel. The server field is relabelled "Aba"
                // and the data source field "Planilha", with login and name blocks hidden.
                case "Excel - Google Drive Spreadsheet":
                    ViewBag.log3 = "Display: none";
                    ViewBag.gdrive = "Display: block";
                    ViewBag.customiz = "false";
                    ViewBag.log1 = "Display: none";
                    ViewBag.log2 = "Display: none";
                    ViewBag.nd = "Display: none";
                    ViewBag.ns = "Display: none";
                    ViewBag.tservidor = "Aba";
                    ViewBag.tdatasource = "Planilha";
                    ViewBag.idatasou = "Display: block";
                    break;
                // BigQuery keeps only the server field, relabelled "Projeto". The data source
                // input is hidden and its label cleared.
                case "BigQuery":
                    ViewBag.log3 = "Display: none";
                    ViewBag.gdrive = "Display: none";
                    ViewBag.customiz = "false";
                    ViewBag.log1 = "Display: none";
                    ViewBag.log2 = "Display: none";
                    ViewBag.nd = "Display: none";
                    ViewBag.ns = "Display: none";
                    ViewBag.tservidor = "Projeto";
                    ViewBag.tdatasource = "";
                    ViewBag.idatasou = "Display: none";
                    break;
                // The three Excel cloud cases (SharePoint, OneDrive, OneDrive Pessoal) set
                // identical values except for the one panel flag each turns on. A change to their
                // shared layout has to be repeated in all three.
                case "Excel - SharePoint":
                    ViewBag.nd = "Display: none";
                    ViewBag.ns = "Display: none";
                    ViewBag.log1 = "Display: none";
                    ViewBag.log2 = "Display: none";
                    ViewBag.log3 = "Display: none";
                    ViewBag.idatasou = "Display: block";
                    ViewBag.j2 = "Display: none";
                    ViewBag.j3 = "Display: block";
                    ViewBag.icsv = "Display: none";
                    ViewBag.ij2 = "Display: none";
                    ViewBag.customiz = "false";
                    ViewBag.iservidor = "true";
                    ViewBag.sharepoint = "Display: block";
                    ViewBag.tservidor = "Caminho do Arquivo";
                    ViewBag.tdatasource = "Aba";
                    break;
                // Same layout as SharePoint, but shows the onedrive panel.
                case "Excel - OneDrive":
                    ViewBag.nd = "Display: none";
                    ViewBag.ns = "Display: none";
                    ViewBag.log1 = "Display: none";
                    ViewBag.log2 = "Display: none";
                    ViewBag.log3 = "Display: none";
                    ViewBag.idatasou = "Display: block";
                    ViewBag.j2 = "Display: none";
                    ViewBag.j3 = "Display: block";
                    ViewBag.icsv = "Display: none";
                    ViewBag.ij2 = "Display: none";
                    ViewBag.customiz = "false";
                    ViewBag.iservidor = "true";
                    ViewBag.onedrive = "Display: block";
                    ViewBag.tservidor = "Caminho do Arquivo";
                    ViewBag.tdatasource = "Aba";
                    break;
                // Same layout again, showing the onedrivepessoal panel.
                case "Excel - OneDrive Pessoal":
                    ViewBag.nd = "Display: none";
                    ViewBag.ns = "Display: none";
                    ViewBag.log1 = "Display: none";
                    ViewBag.log2 = "Display: none";
                    ViewBag.log3 = "Display: none";
                    ViewBag.idatasou = "Display: block";
                    ViewBag.j2 = "Display: none";
                    ViewBag.j3 = "Display: block";
                    ViewBag.icsv = "Display: none";
                    ViewBag.ij2 = "Display: none";
                    ViewBag.customiz = "false";
                    ViewBag.iservidor = "true";
                    ViewBag.onedrivepessoal = "Display: block";
                    ViewBag.tservidor = "Caminho do Arquivo";
                    ViewBag.tdatasource = "Aba";
                    break;
                // Any other value, including null, leaves the baseline written above unchanged.
                default:
                    break;
            }
        }
    }
}
