/*
 * Serves three POST actions and a private schema routine on the default controller. aplicar copies
 * the posted filter and date values into ContextManager, drops the current pivot cache and clears
 * "vfields". Unless the module's "ultdata" setting is "true", it also saves pick1 and pick2 to
 * config.ini, under a key that includes the login when "ultdatu" is "true". limparlog empties the
 * general log and one scenario log, and abrir records the chosen scenario. criacampos adds columns
 * across several SQLite databases and then rebuilds a unique index on dicionario.
 */
using Microsoft.AspNetCore.Mvc;
using System.IO;
using Newtonsoft.Json;
using GoogleApi;
using System.Data.Common;
using RestSharp;
using System.Security.Cryptography.Xml;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using DocumentFormat.OpenXml.Wordprocessing;
using DevExpress.Xpo;
using System.Security.Policy;
using DevExpress.Data.Filtering;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.WebDocumentViewer;
using DevExpress.XtraReports.Parameters;
using Microsoft.Extensions.FileSystemGlobbing;
using Document = iText.Layout.Document;

namespace TelleNo.Architecture.Web.Controllers {
    public partial class DefaultController : BaseController
    {

        [HttpPost]
        public IActionResult aplicar([FromBody]AbrirInput abrir)
        {
            // Each posted value goes to a ContextManager key of the same name. Both the dt1/dt2
            // pair and the pick1/pick2 pair are stored, but only the pick values reach config.ini
            // below.
            ContextManager.SetValue("tfiltro", abrir.tfiltro);
            ContextManager.SetValue("tfiltro2", abrir.tfiltro2);
            ContextManager.SetValue("tfiltro3", abrir.tfiltro3);
            ContextManager.SetValue("tfiltro4", abrir.tfiltro4);
            ContextManager.SetValue("dt1", abrir.dt1);
            ContextManager.SetValue("dt2", abrir.dt2);
            ContextManager.SetValue("pick1", abrir.pick1);
            ContextManager.SetValue("pick2", abrir.pick2);

            // The cache is dropped only after all eight filter values are written, so the new
            // values are already stored when the cached pivot data goes away.
            PivotGridDataCache.InvalidateCurrent();
            
            // "vfields" is reset to an empty string on every apply, whatever the posted filters
            // are.
            ContextManager.SetValue("vfields", "");

            string login = Session("login");

            // The comparison is an exact, case-sensitive match against "true". So "True" or an
            // empty result counts as not set, and the dates are still written to the file.
            if (readap("ultdata", Session("modulo"), "") != "true")
            {
                // Key prefix: with "ultdatu" equal to "true" and login u1 in module vendas, the
                // key is "u1__vendas_dt1". Without it, the key is "__vendas_dt1". The double
                // underscore appears because the prefix already ends in "_" before the literal "_"
                // is added.
                string vtipout = "";
                if (readap("ultdatu", Session("modulo"), "") == "true")
                {
                    vtipout = Session("login") + "_";
                }

                // The date range is stored per module, or per user and module, in the shared
                // config.ini. pick1 goes under the _dt1 key and pick2 under the _dt2 key.
                cwrite(mpathr() + "/config.ini", vtipout + "_" + Session("modulo") + "_dt1", abrir.pick1, "");
                cwrite(mpathr() + "/config.ini", vtipout + "_" + Session("modulo") + "_dt2", abrir.pick2, "");
            }
            // The response is always true once the method reaches this point. Nothing about
            // whether the file was written is reported back.
            return Json(new RespostaStatus<bool>(true));
        }

        [HttpPost]
        public IActionResult limparlog([FromBody]CenInput vdeletar)
        {
            // The general log name is fixed. Only the second log name comes from the request.
            string m1 = "geral";
            string m2 = vdeletar.cenario;
            if (System.IO.File.Exists(mpathr() + "/log/log_" + m1 + ".txt"))
            {
                // Opening a StreamWriter with append set to false truncates the file to zero
                // length. The using declaration disposes it at the end of this block, releasing
                // the handle at once. The Exists check keeps a missing log from being created.
                using var _ = new StreamWriter(mpathr() + "/log/log_" + m1 + ".txt", false);
            }

            // The directory path keeps its trailing separator. Because of that, the prefix test
            // does not match a sibling folder whose name only starts with "log".
            string logdir = Path.GetFullPath(mpathr() + "/log/");
            // GetFullPath resolves ".." segments, so a cenario such as "../x" points outside the
            // log folder and fails the check below. A null cenario concatenates as empty and gives
            // "log_.txt".
            string arqlog2 = Path.GetFullPath(mpathr() + "/log/log_" + m2 + ".txt");
            // The ordinal prefix check limits truncation to files inside the log directory. Files
            // that do not exist are left alone, as with the general log.
            if (arqlog2.StartsWith(logdir, System.StringComparison.Ordinal) && System.IO.File.Exists(arqlog2))
            {
                using var _ = new StreamWriter(arqlog2, false);
            }

            return Json(new RespostaStatus<bool>(true));
        }

        [HttpPost]
        public IActionResult abrir([FromBody] AbrirInput abrir)
        {
            // Only cenario is read from the input. The other AbrirInput fields are ignored by this
            // action.
            ContextManager.SetValue("cenario", abrir.cenario);
            return Json(new RespostaStatus<bool>(true));
        }

        /// <summary>
        /// Adds columns to the usuarios, dicionario, empresas, whatsapp, conexoes and aplicativos
        /// tables, each on its own connection. The result of every statement lands in vretorno,
        /// which is overwritten each time and never read. The outcome of one ALTER is therefore not
        /// checked before the next runs. SQLite rejects adding a column a table already has, so
        /// running this again on an upgraded database repeats statements that fail.
        /// </summary>
        private void criacampos()
        {
            string vsql, vretorno;

            // Every added column is TEXT, so flags and keys stored in them are kept as strings.
            vsql = @"ALTER TABLE usuarios ADD COLUMN arquivoex TEXT";
            vretorno = rodascalar(vsql, fconexaou(), "sqlite");

            vsql = @"ALTER TABLE dicionario ADD COLUMN cpercentuais TEXT";
            vretorno = rodascalar(vsql, fconexaodic(), "sqlite");

            vsql = @"ALTER TABLE usuarios ADD COLUMN thtml TEXT";
            vretorno = rodascalar(vsql, fconexaou(), "sqlite");

            vsql = @"ALTER TABLE usuarios ADD COLUMN planilhaex TEXT";
            vretorno = rodascalar(vsql, fconexaou(), "sqlite");

            vsql = @"ALTER TABLE usuarios ADD COLUMN emailcc TEXT";
            vretorno = rodascalar(vsql, fconexaou(), "sqlite");


            vsql = @"ALTER TABLE usuarios ADD COLUMN emailcco TEXT";
            vretorno = rodascalar(vsql, fconexaou(), "sqlite");

            vsql = @"ALTER TABLE usuarios ADD COLUMN assunto TEXT";
            vretorno = rodascalar(vsql, fconexaou(), "sqlite");

            vsql = @"ALTER TABLE usuarios ADD COLUMN whatsapp TEXT";
            vretorno = rodascalar(vsql, fconexaou(), "sqlite");


            vsql = @"ALTER TABLE usuarios ADD COLUMN inativo TEXT";
            vretorno = rodascalar(vsql, fconexaou(), "sqlite");

            // antkey and geminikey are added to both empresas and usuarios, in separate databases,
            // so each table gets its own copy of these columns.
            vsql = @"ALTER TABLE empresas ADD COLUMN antkey TEXT";
            vretorno = rodascalar(vsql, fconexaoemp(), "sqlite");

            vsql = @"ALTER TABLE empresas ADD COLUMN geminikey TEXT";
            vretorno = rodascalar(vsql, fconexaoemp(), "sqlite");

            vsql = @"ALTER TABLE usuarios ADD COLUMN antkey TEXT";
            vretorno = rodascalar(vsql, fconexaou(), "sqlite");

            vsql = @"ALTER TABLE usuarios ADD COLUMN geminikey TEXT";
            vretorno = rodascalar(vsql, fconexaou(), "sqlite");

            // The whatsapp table has its own connection, separate from the usuarios database that
            // also gets a whatsapp column above.
            vsql = @"ALTER TABLE whatsapp ADD COLUMN data TEXT";
            vretorno = rodascalar(vsql, fconexaowhats(), "sqlite");

            vsql = @"ALTER TABLE whatsapp ADD COLUMN outro TEXT";
            vretorno = rodascalar(vsql, fconexaowhats(), "sqlite");

            // The conexoes columns are split into two groups, here and further down. Both groups
            // use the same connection.
            vsql = @"ALTER TABLE conexoes ADD COLUMN depara TEXT";
            vretorno = rodascalar(vsql, fconexaocon(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN olimpar TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN ocultarlivre TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN AzureMapsApiKey TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");


            vsql = @"ALTER TABLE aplicativos ADD COLUMN ocarregando TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN porusuario TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");



            vsql = @"ALTER TABLE aplicativos ADD COLUMN habilitarnomeh TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN inspector TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN exportarcustomizado TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN ntitulo TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN GoogleMapId TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN UsarAutoSalvarParametro TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN ultdatu TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN mostrarTotaisNoInicio TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN usarversaoantiga TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN ordenar TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN bifontsize TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN ordemalfa TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN datual TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            // These four columns follow the same tfiltro naming as the filter keys that aplicar
            // stores in ContextManager.
            vsql = @"ALTER TABLE aplicativos ADD COLUMN ttfiltrop TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN ttfiltro2p TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN ttfiltro3p TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE aplicativos ADD COLUMN ttfiltro4p TEXT";
            vretorno = rodascalar(vsql, fconexaoap(), "sqlite");

            vsql = @"ALTER TABLE empresas ADD COLUMN gptkey TEXT";
            vretorno = rodascalar(vsql, fconexaoemp(), "sqlite");

            vsql = @"ALTER TABLE empresas ADD COLUMN gptplus TEXT";
            vretorno = rodascalar(vsql, fconexaoemp(), "sqlite");

            vsql = @"ALTER TABLE empresas ADD COLUMN exigirdias TEXT";
            vretorno = rodascalar(vsql, fconexaoemp(), "sqlite");

            vsql = @"ALTER TABLE conexoes ADD COLUMN pheader TEXT";
            vretorno = rodascalar(vsql, fconexaocon(), "sqlite");

            vsql = @"ALTER TABLE conexoes ADD COLUMN bget TEXT";
            vretorno = rodascalar(vsql, fconexaocon(), "sqlite");

            vsql = @"ALTER TABLE conexoes ADD COLUMN btoken TEXT";
            vretorno = rodascalar(vsql, fconexaocon(), "sqlite");

            vsql = @"ALTER TABLE conexoes ADD COLUMN autenticacao TEXT";
            vretorno = rodascalar(vsql, fconexaocon(), "sqlite");

            vsql = @"ALTER TABLE empresas ADD COLUMN chatgpt TEXT";
            vretorno = rodascalar(vsql, fconexaoemp(), "sqlite");

            vsql = @"ALTER TABLE empresas ADD COLUMN uazapiUrl TEXT";
            vretorno = rodascalar(vsql, fconexaoemp(), "sqlite");

            vsql = @"ALTER TABLE empresas ADD COLUMN uazapiInstanceToken TEXT";
            vretorno = rodascalar(vsql, fconexaoemp(), "sqlite");

            // Here the return value is discarded outright instead of being assigned to vretorno.
            // Execution does not otherwise differ.
            vsql = @"ALTER TABLE dicionario ADD COLUMN naomostrartotais TEXT";
            rodascalar(vsql, fconexaodic(), "sqlite");


            // The batch drops icenario and recreates it as unique over empresa, modulo and campo,
            // so the index definition is rebuilt on every run. Creation fails if dicionario
            // already holds two rows with the same triple.
            vsql = @"
    DROP INDEX IF EXISTS icenario;

    CREATE UNIQUE INDEX icenario
    ON dicionario (empresa, modulo, campo);
";
            rodascalar(vsql, fconexaodic(), "sqlite");

            // tooltip is added after the index rebuild. The index does not include it, so this
            // order does not affect the index.
            vsql = @"ALTER TABLE dicionario ADD COLUMN tooltip TEXT";
            vretorno = rodascalar(vsql, fconexaodic(), "sqlite");


        }

    }


}
