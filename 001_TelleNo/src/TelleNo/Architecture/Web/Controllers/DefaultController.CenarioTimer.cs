/*
 * Reads per-user settings from ContextManager to pick a scenario row from the SQLite cenarios
 * table, classify a field by that row's semicolon lists, and save and apply a refresh interval.
 * pega_cenario supplies the kind of DataTable that pega_area reads, while altera_timer stores the
 * chosen interval in a per-module ini file keyed by login and turns it into milliseconds.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using System.Data;
using Microsoft.VisualBasic;
using Microsoft.AspNetCore.Mvc.Rendering;
using DevExpress.AspNetCore.Reporting.QueryBuilder;
using DevExpress.DataAccess.Sql;
using DevExpress.Data.Filtering;
using DevExpress.AspNetCore;
using DevExpress.XtraCharts;


namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultController : BaseController
    {
        /// <summary>
        /// Returns "0", "1" or "2" when campo is an exact entry of the first row's linha, coluna or
        /// area list, checked in that order, so a name in both linha and area gives "0". A null
        /// table, an empty table or no match gives "3". Example: linha "uf;cidade" with campo
        /// "cidade" gives "0".
        /// </summary>
        private string pega_area(System.Data.DataTable dt1cen, string campo)
        {
            if (dt1cen == null) return "3"; // fixo
            string linha = dt1cen.Rows.Count > 0 ? snull(dt1cen.Rows[0]["linha"], "") : "";
            string coluna = dt1cen.Rows.Count > 0 ? snull(dt1cen.Rows[0]["coluna"], "") : "";
            string area = dt1cen.Rows.Count > 0 ? snull(dt1cen.Rows[0]["area"], "") : "";
            // Sets ViewBag.ngrafico from the first row unless ViewBag.nngrafico is already true,
            // and every call repeats this side effect.
            if (ViewBag.nngrafico != true) { ViewBag.ngrafico = dt1cen.Rows.Count > 0 ? sbool(dt1cen.Rows[0]["ngrafico"].ToString()) : false; }
            if (linha != "") { string[] arrLinha = linha.Split(";"); for (var i = 0; i < arrLinha.Length; i++) { if (arrLinha[i] == campo) { return "0"; } } }
            if (coluna != "") { string[] arrColuna = coluna.Split(";"); for (var i = 0; i < arrColuna.Length; i++) { if (arrColuna[i] == campo) { return "1"; } } }
            if (area != "") { string[] arrArea = area.Split(";"); for (var i = 0; i < arrArea.Length; i++) { if (arrArea[i] == campo) { return "2"; } } }
            return "3";
        }

        [HttpGet]
        public ActionResult altera_timer(string DropdownList1Value)
        {
            int columnName1Value = 0;
            bool success = true;
            int pos = DropdownList1Value.IndexOf(":");
            var cmodulo = ContextManager.GetValue("modulo") ?? string.Empty;
            var clogin = ContextManager.GetValue("login") ?? string.Empty;
            var clogin1 = "_" + clogin;
            // The translated setting is written before any parsing, so a value that later fails to
            // parse is still saved under "rtimer_" plus the login.
            wwrite(mpath("") + "/intranet/" + cmodulo + "/configtimer_" + cmodulo + ".ini", cmodulo, "rtimer" + clogin1, traduz(DropdownList1Value), mpath("") + "/intranet/" + cmodulo);
            // "5 min" becomes "5" and yields 5 * 60000 = 300000 ms, while "2:30" stays non-numeric
            // and goes to the colon branch.
            var s = Strings.Trim(Strings.Replace(DropdownList1Value, "min", "", 1, -1));
            if (Information.IsNumeric(s)) { columnName1Value = int.Parse(s) * 60000; }
            else if (!Information.IsNumeric(DropdownList1Value) & !string.IsNullOrEmpty(Strings.Trim(DropdownList1Value)) & Strings.InStr(DropdownList1Value, ":") > 0)
            {
                int lugar = Strings.InStr(DropdownList1Value, ":");
                if (lugar > 0)
                {
                    var str1 = Strings.Mid(DropdownList1Value, 1, lugar - 1);
                    var str2 = Strings.Mid(DropdownList1Value, lugar + 1);
                    // For "2:30" this gives 2 * 60000 + 30 * 1000 = 150000 ms; a non-numeric part
                    // either side of ":" makes int.Parse throw.
                    columnName1Value = int.Parse(str1) * 60000 + int.Parse(str2) * 1000;
                }
            }
            // A positive interval starts a timer that calls CheckStatus after 1000 ms and then
            // once per interval, and the reply carries no message. A zero interval returns "Tempo
            // alterado!".
            if (success == true & columnName1Value > 0)
            {
                var waitHandle = new System.Threading.AutoResetEvent(false);
                var statusChecker = new StatusChecker();

                System.Threading.Timer t = new System.Threading.Timer(statusChecker.CheckStatus, waitHandle, 1000, columnName1Value);
                return Json(new
                {
                    success,
                });

            }
            return Json(new
            {
                success,
                message = $"Tempo alterado!",
            });
        }


        public ActionResult ExcelJSOverview()
        {
            return View();
        }

        private System.Data.DataTable pega_cenario()
        {
            // As read here, userEmail holds the module and cmodulo holds the login.
            var userEmail = ContextManager.GetValue("modulo") ?? string.Empty;
            string cenario = ContextManager.GetValue("cenario") ?? string.Empty;
            string cmodulo = ContextManager.GetValue("login") ?? string.Empty;
            string lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            // An empty scenario falls back to "padrao".
            if (cenario == "") { cenario = "padrao"; }
            // Single quotes are doubled in each value. Rows must match the company, module and
            // scenario, and must also have the login as creator, publico 'sim', or be the padrao
            // scenario.
            System.Data.DataTable cenario1 = ExecutaSQLDataTable("Select * from cenarios where empresa='" + lempresa.Replace("'", "''") + "' and modulo='" + userEmail.Replace("'", "''") + "' and cenario='" + cenario.Replace("'", "''") + "' and (criador='" + cmodulo.Replace("'", "''") + "' or publico='sim' or cenario='padrao')", fconexaocen(), "sqlite", "", "", 0, null, "", false);
            return cenario1;
        }

    }
}
