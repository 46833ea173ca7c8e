/*
 * Serves the BI data-dictionary editor: a page action that gathers everything the view needs into
 * ViewBag, plus JSON endpoints that change the same SQLite tables. DicionarioBI first runs
 * monta_dic under the pt-BR culture to fill the field dictionary and its packed field string. It
 * then loads calculated fields from CamposCalculados, per-field variation labels from config.ini
 * and conditional-formatting rules from FormatacaoCondicional, ending each table with a blank row.
 * The POST actions insert, update or delete those rows, always scoped by the modulo and lempresa
 * values held in ContextManager. Text values reach SQL through SqlText or SqlNumber. btnsalvar
 * also writes per-field option files that monta_dic reads back, and SalvarLabelData writes the
 * config.ini keys that DicionarioBI reads.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using TelleNo.Architecture.Web.Controllers;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using Microsoft.VisualBasic;
using Microsoft.AspNetCore.Http;
using System.Globalization;
using System;
using System.Linq;
using Microsoft.Extensions.Primitives;


namespace TelleNo.Architecture.Web.Controllers
    {
/// <summary>
/// Every action filters by the modulo and lempresa values taken from ContextManager, so one set of
/// tables holds the dictionaries of many module and company pairs.
/// </summary>
public class DicionarioBIController : BaseController
    {
        /// <summary>
        /// Set by DicionarioBI from the "ordenar" column of the first matching aplicativos row;
        /// when false, the calculated-field string is sorted by campo. monta_dic computes its own
        /// local value from the same query rather than reading this field.
        /// </summary>
        private bool ordenar;

        /// <summary>
        /// Builds the page entirely through ViewBag. monta_dic must run before the tooltip section,
        /// because that section reads the ViewBag.TableDatadic table that monta_dic fills;
        /// monta_dic's own return value is discarded here.
        /// </summary>
        [HttpGet]

        public IActionResult DicionarioBI()
        {
            // A pick value is stored only when it is non-blank, so a request without it keeps
            // whatever value the context already held.
            string pick1 =  Request.Query["pick1"];

            string pick2 = Request.Query["pick2"];

            if (!string.IsNullOrWhiteSpace(pick1))
            {
                ContextManager.SetValue("pick1", pick1);
            }
            if (!string.IsNullOrWhiteSpace(pick2))
            {
                ContextManager.SetValue("pick2", pick2);
            }

            string scenario = ContextManager.GetValue("acenario");
            string ssyslogin = ContextManager.GetValue("login");
            // smodulo and lempresa form the key that every query below filters on.
            string smodulo = ContextManager.GetValue("modulo");
            string lempresa = ContextManager.GetValue("lempresa");

            // Runs on each page load. SQLite refuses to add a column that already exists, and the
            // value returned here is not checked.
            rodascalar("ALTER TABLE dicionario ADD COLUMN cpercentuaisv8 TEXT", fconexaodic(), "sqlite");
            rodascalar("ALTER TABLE dicionario ADD COLUMN cabecalhomodo TEXT", fconexaodic(), "sqlite");

            ViewBag.ctx = ContextManager.GetValue("ctx");

            // Mid from position 2 drops the first character, so the default
            // "./SystemImages/favicon.ico" becomes "/SystemImages/favicon.ico"; a one-character
            // setting would yield an empty string.
            ViewBag.vicon = Strings.Mid(cread(mpathr() + "//config_imagens.ini", "icon_abas", "./SystemImages/favicon.ico"), 2);

            // An empty result from config_imagens.ini falls back to the same key in config.ini,
            // trimmed but without dropping a leading character.
            if (ViewBag.vicon == "")
            {
                ViewBag.vicon = Strings.Trim(cread(mpathr() + "/config.ini", "icon_abas", "SystemImages/favicon.ico"));
            }

            // Caption shown on the page, with "BI Web" used when config.ini lacks the biweb key.
            var excibicao = cread(mpathr() + "//config.ini", "biweb", "BI Web").Trim();

            ViewBag.LabelmText = excibicao;

            // Only the first matching aplicativos row is consulted; its ordenar flag decides the
            // field order below.
            DataTable dt0 = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + SqlText(smodulo) + "' and empresa='" + SqlText(lempresa) + "'", fconexaoap(), "sqlite");

            // No row, or a null table, leaves ordenar false, which means the calculated fields get
            // sorted alphabetically.
            ordenar = dt0 != null && dt0.Rows.Count > 0 ? sbool(dt0.Rows[0]["ordenar"].ToString()) : false;

            // Both cultures are saved so the finally block can put them back even if monta_dic
            // throws.
            CultureInfo originalCulture = CultureInfo.CurrentCulture;
            CultureInfo originalUICulture = CultureInfo.CurrentUICulture;

            try
            {
                CultureInfo novaCultura = CultureInfo.GetCultureInfo("pt-BR");
                CultureInfo.CurrentCulture = novaCultura;
                CultureInfo.CurrentUICulture = novaCultura;

                // Runs with "i", so monta_dic skips its extra pega_dados call unless the query
                // string asks for recarregar=sim. Numbers and text it formats see pt-BR rules only
                // during this call.
                monta_dic("i");

            }
            finally
            {
                // Restaurando para a cultura original
                CultureInfo.CurrentCulture = originalCulture;
                CultureInfo.CurrentUICulture = originalUICulture;
            }
            // Column order matters: the loop and the blank row below fill cells by index 0 to 6.
            DataTable dt = new DataTable();
            dt.Columns.Add("campo", typeof(string));
            dt.Columns.Add("amigavel", typeof(string));
            dt.Columns.Add("formula", typeof(string));
            dt.Columns.Add("formatacao", typeof(string));
            dt.Columns.Add("variacoes", typeof(string));
            dt.Columns.Add("ocultarcolunas", typeof(bool));
            dt.Columns.Add("ocultartotais", typeof(bool));
            // The variacoes and naomostrar columns are added here because the select below names
            // them explicitly and would fail on a table that lacks them.
            rodascalar("ALTER TABLE CamposCalculados ADD COLUMN variacoes TEXT", fconexaodic(), "sqlite");
            rodascalar("ALTER TABLE CamposCalculados ADD COLUMN naomostrar TEXT", fconexaodic(), "sqlite");
            string fieldsc = "";
            // Reads the calculated fields of this company and module; a null result skips the loop
            // and leaves only the blank row.
            DataTable dt1 = ExecutaSQLDataTable("Select campo,formula,formatacao,amigavel,variacoes,naomostrar from CamposCalculados where empresa='" + SqlText(lempresa) + "' and modulo='" + SqlText(smodulo) + "'", fconexaodic(), "sqlite");

            if (dt1 != null)
            {
                for (int k = 0, loopTo = dt1.Rows.Count - 1; k <= loopTo; k++)
                {
                    var row = dt.NewRow();
                    row[0] = snull(dt1.Rows[k]["campo"], "");
                    row[1] = snull(dt1.Rows[k]["amigavel"], "");
                    row[2] = snull(dt1.Rows[k]["formula"], "");
                    row[3] = snull(dt1.Rows[k]["formatacao"], "");
                    row[4] = snull(dt1.Rows[k]["variacoes"], "");

                    // naomostrar is a free list split on comma, semicolon or pipe, trimmed and
                    // compared without case. For "column; Subtotal" the set holds "column" and
                    // "Subtotal", so both flags below become true.
                    var hiddenFlags = snull(dt1.Rows[k]["naomostrar"], "")
                        .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // The column-hiding flag is set only by a "column" token.
                    row[5] = hiddenFlags.Contains("column");
                    // Any of "totals", "subtotal" or "grandTotal", in any letter case, sets the
                    // totals-hiding flag.
                    row[6] = hiddenFlags.Contains("totals") || hiddenFlags.Contains("subtotal") || hiddenFlags.Contains("grandTotal");


                    // Items are joined with "||", so the separator is added only before the second
                    // and later items.
                    if (fieldsc != "")
                    {
                        fieldsc += "||";
                    }

                    // Each item packs campo, amigavel, formula and formatacao with "**", for
                    // example "margem**Margem**a-b**n2"; the sort below reads the first segment as
                    // the key.
                    fieldsc += snull(dt1.Rows[k]["campo"], "") + "**" + snull(dt1.Rows[k]["amigavel"], "") + "**" + snull(dt1.Rows[k]["formula"], "") + "**" + snull(dt1.Rows[k]["formatacao"], "");

                    dt.Rows.Add(row);
                }
            }

            // Sorts only when ordenar is false; otherwise the items keep the order in which the
            // query returned them.
            if (!string.IsNullOrEmpty(fieldsc) && !ordenar)
            {
                // Split the string into items
                var items = fieldsc.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries);

                // Order by the campo key of each item
                var orderedItems = items.OrderBy(x => x.Split(new[] { "**" }, StringSplitOptions.None)[0]);

                // Join the ordered items back into a string
                fieldsc = string.Join("||", orderedItems);
            }

            ViewBag.fieldsc = fieldsc;

            // Added after the loop, so it is always the last row and is present even when no
            // calculated field exists.
            var cline = dt.NewRow();
            cline[0] = "";
            cline[1] = "";
            cline[2] = "";
            cline[3] = "";
            cline[4] = "";
            cline[5] = false;
            cline[6] = false;

            dt.Rows.Add(cline);

            ViewBag.TableDatac = dt;

            // Build the tooltip dictionary
            var dicTooltips = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
           // Default labels for the nine variation keys, keyed without regard to case.
           var variationLabels = VariationLabelsBI_js();

            // Collects each field name once, without regard to case, from the dictionary table set
            // by monta_dic and from the calculated fields; blank names are skipped.
            var camposCombinados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Coleta campos do dicionario físico
            if (ViewBag.TableDatadic is DataTable phData)
                foreach (DataRow r in phData.Rows)
                {
                    string fld = snull(r["campo"], "");
                    if (!string.IsNullOrWhiteSpace(fld)) camposCombinados.Add(fld);
                }

            // Coleta campos do DataTable principal (calculados e outros)
            if (dt1 is not null)
                foreach (DataRow r in dt1.Rows)
                {
                    string fld = snull(r["campo"], "");
                    if (!string.IsNullOrWhiteSpace(fld)) camposCombinados.Add(fld);
                }

            // For every field and every variation key the label is looked up, so the view receives
            // a complete label map per field.
            foreach (var fld in camposCombinados)
            {
                var labelsCampo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var (key, vicon) in variationLabels)
                {
                    // Chave no formato que o backend já sabe resolver: {empresa}_{modulo}_{campo}_{tipo_da_carateristica}
                    string filekey = lempresa + "_" + smodulo + "_" + fld + "_" + key;

                    // Busca a label persistida; se não existir, usa o default
                    string persisted = cread(mpathr() + "/config.ini", filekey, "");
                    // A blank or missing config.ini entry keeps the default label. With empresa
                    // "E1", modulo "M", campo "valor" and key "runningTotal", the key read is
                    // "E1_M_valor_runningTotal", the same form SalvarLabelData writes.
                    labelsCampo[key] = string.IsNullOrWhiteSpace(persisted) ? vicon : persisted.Trim();
                }

                // A later field that differs only in letter case would overwrite the earlier
                // entry, but the set above has already removed such duplicates.
                dicTooltips[fld] = labelsCampo;
            }

            ViewBag.LabelsVariacoes = dicTooltips;

            // Cells are filled by index, so this column order must match the assignments in the
            // loop and the blank row.
            DataTable dt2 = new DataTable();
            dt2.Columns.Add("condicao", typeof(string));
            dt2.Columns.Add("valor1", typeof(string));
            dt2.Columns.Add("valor2", typeof(string));
            dt2.Columns.Add("celula", typeof(string));
            dt2.Columns.Add("totalcelula", typeof(string));
            dt2.Columns.Add("totalgeral", typeof(string));
            dt2.Columns.Add("todalinha", typeof(string));
            dt2.Columns.Add("backcolor", typeof(string));
            dt2.Columns.Add("forecolor", typeof(string));
            dt2.Columns.Add("fontsize", typeof(string));
            dt2.Columns.Add("fontname", typeof(string));
            dt2.Columns.Add("campo", typeof(string));
            dt2.Columns.Add("ruleid", typeof(string));


            // rowid is exposed as ruleid so the view can send it back; deletarf and alterarf then
            // target one row exactly, even when several rules share the same field and values.
            DataTable dt3 = ExecutaSQLDataTable("Select rowid as ruleid, * from FormatacaoCondicional where empresa='" + SqlText(lempresa) + "' and modulo='" + SqlText(smodulo) + "'", fconexaodic(), "sqlite");

  
            if (dt3 != null)
            {
                for (int k = 0, loopTo = dt3.Rows.Count - 1; k <= loopTo; k++)
                {
                    var row = dt2.NewRow();
                    row[0] = snull(dt3.Rows[k]["condicao"], "");
                    row[1] = snull(dt3.Rows[k]["valor1"], "");
                    row[2] = snull(dt3.Rows[k]["valor2"], "");
                    // The four placement flags are normalized through ConditionalChecked, so
                    // stored values such as "on", "1" or "sim" all count as checked.
                    row[3] = ConditionalChecked(snull(dt3.Rows[k]["celula"], ""));
                    row[4] = ConditionalChecked(snull(dt3.Rows[k]["totalcelula"], ""));
                    row[5] = ConditionalChecked(snull(dt3.Rows[k]["totalgeral"], ""));
                    row[6] = ConditionalChecked(snull(dt3.Rows[k]["todalinha"], ""));
                    row[7] = snull(dt3.Rows[k]["backcolor"], "");
                    row[8] = snull(dt3.Rows[k]["forecolor"], "");
                    row[9] = snull(dt3.Rows[k]["fontsize"], "");
                    row[10] = snull(dt3.Rows[k]["fontname"], "");
                    row[11] = snull(dt3.Rows[k]["campo"], "");
                    row[12] = snull(dt3.Rows[k]["ruleid"], "");

                    dt2.Rows.Add(row);
                }
            }

            // The blank rule row is always appended last, even when the query returned null.
            var rowc = dt2.NewRow();
            rowc[0] = "";
            rowc[1] = "";
            rowc[2] = "";
            rowc[3] = "";
            rowc[4] = "";
            rowc[5] = "";
            rowc[6] = "";
            rowc[7] = "";
            rowc[8] = "";
            rowc[9] = "";
            rowc[10] = "";
            rowc[11] = "";
            rowc[12] = "";

            dt2.Rows.Add(rowc);

            ViewBag.TableDataf = dt2;
            return View();
        }
        /// <summary>
        /// Deletes the calculated field whose campo equals the posted cenario, within the current
        /// company and module.
        /// </summary>
        [HttpPost]
        public IActionResult deletarc([FromBody] CenInput vdeletar)
        {
            string cenario = SqlText(vdeletar.cenario);
            string smodulo = SqlText(ContextManager.GetValue("modulo"));
            string sempresa = SqlText(ContextManager.GetValue("lempresa"));
            string sql = "Delete from CamposCalculados where empresa='" + sempresa + "' and modulo='" + smodulo + "' and campo='" + cenario + "'";
            // The returned text is not inspected, so the response reports true whatever the delete
            // produced.
            string vsql = ExecutaSQLScalar(sql, fconexaodic(), "sqlite");

            return Json(new RespostaStatus<bool>(true));
        }
        /// <summary>
        /// Deletes one conditional-formatting rule of the field named by cenario; a missing body or
        /// blank cenario gets a 400 before any SQL runs.
        /// </summary>
        [HttpPost]
        public IActionResult deletarf([FromBody] CenInput vdeletar)
        {
            if (vdeletar == null || string.IsNullOrWhiteSpace(vdeletar.cenario))
            {
                return BadRequest(new RespostaStatusMensagem<bool, string>(false, "Regra de formatação não informada."));
            }

            string campo = SqlText(vdeletar.cenario);
            // The *Anterior values are preferred when present, falling back to the current ones;
            // they are only used when no valid ruleId arrives.
            string condicao = SqlText(vdeletar.condicaoAnterior ?? vdeletar.condicao);
            string valor1 = SqlNumber(vdeletar.valor1Anterior ?? vdeletar.valor1);
            string valor2 = SqlNumber(vdeletar.valor2Anterior ?? vdeletar.valor2);
            string smodulo = SqlText(ContextManager.GetValue("modulo"));
            string sempresa = SqlText(ContextManager.GetValue("lempresa"));
            string whereRegra;

            // A ruleId that parses as a positive long matches the row by rowid alone, besides the
            // company, module and field filters.
            if (long.TryParse(vdeletar.ruleId, out long ruleId) && ruleId > 0)
            {
                // rowid é a identidade segura para regras antigas com campo vazio.
                whereRegra = " and rowid=" + ruleId.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // Without a ruleId the rule is matched on condition and both numbers; SqlNumber
                // turns unparsable numbers into 0, so such input matches rules stored with 0.
                whereRegra = " and condicao='" + condicao + "' and valor1=" + valor1 + " and valor2=" + valor2;
            }

            string sql = "Delete from FormatacaoCondicional where empresa='" + sempresa + "' and modulo='" + smodulo + "' and campo='" + campo + "'" + whereRegra;
            string erro = ExecutaSQLScalar(sql, fconexaodic(), "sqlite");

            // A non-empty string from ExecutaSQLScalar is treated as an error message and returned
            // with a 400.
            if (!string.IsNullOrWhiteSpace(erro))
            {
                return BadRequest(new RespostaStatusMensagem<bool, string>(false, erro));
            }

            return Json(new RespostaStatus<bool>(true));
        }


        /// <summary>
        /// Inserts or updates a calculated field keyed by company, module and campo; both the name
        /// and the formula are required.
        /// </summary>
        [HttpPost]

        public IActionResult alterarc([FromBody] CenInput vdeletar)
        {
            if (vdeletar == null || string.IsNullOrWhiteSpace(vdeletar.cenario) || string.IsNullOrWhiteSpace(vdeletar.formula))
            {
                return BadRequest(new RespostaStatusMensagem<bool, string>(false, "Nome do campo e fórmula são obrigatórios."));
            }

            string nome = SqlText(vdeletar.cenario);
            string formula = SqlText(vdeletar.formula);
            string formatacao = SqlText(vdeletar.formatacao);
            string amigavel = SqlText(vdeletar.amigavel);
            // The variation list arrives in the cpercentuais property of the body and is stored in
            // the variacoes column.
            string variacoes = SqlText(vdeletar.cpercentuais);
            string ocultoColunas = SqlText(vdeletar.naomostrar);
            string smodulo = SqlText(ContextManager.GetValue("modulo"));
            string sempresa = SqlText(ContextManager.GetValue("lempresa"));

            // Ensures the two extra columns exist before the insert or update names them.
            rodascalar("ALTER TABLE CamposCalculados ADD COLUMN variacoes TEXT", fconexaodic(), "sqlite");
            rodascalar("ALTER TABLE CamposCalculados ADD COLUMN naomostrar TEXT", fconexaodic(), "sqlite");

            string sql = "Select * from CamposCalculados where empresa='" + sempresa + "' and modulo='" + smodulo + "' and campo='" + nome + "'";
            DataTable dt = ExecutaSQLDataTable(sql, fconexaodic(), "sqlite");

            // No existing row, or a null result, takes the insert path; otherwise the update below
            // runs.
            if (dt == null || dt.Rows.Count == 0)
            {
                string sqlinsert = "Insert into CamposCalculados(empresa, modulo, campo, formula, formatacao, amigavel, variacoes, naomostrar) values ('" + sempresa + "','" + smodulo + "','" + nome + "','" + formula + "','" + formatacao + "','" + amigavel + "','" + variacoes + "','" + ocultoColunas + "')";
                string vsqlinsert = ExecutaSQLScalar(sqlinsert, fconexaodic(), "sqlite");

                if (!string.IsNullOrWhiteSpace(vsqlinsert))
                {
                    return BadRequest(new RespostaStatusMensagem<bool, string>(false, vsqlinsert));
                }

                return Json(new RespostaStatusMensagem<bool, string>(true, "Inserido!"));
            }

            // Updates every column except the key; empresa, modulo and campo stay as they are.
            string sqlupdate = "Update CamposCalculados set formula='" + formula + "',formatacao='" + formatacao + "',amigavel='" + amigavel + "',variacoes='" + variacoes + "',naomostrar='" + ocultoColunas + "' where empresa='" + sempresa + "' and modulo='" + smodulo + "' and campo='" + nome + "'";
            string vsql = ExecutaSQLScalar(sqlupdate, fconexaodic(), "sqlite");

            if (!string.IsNullOrWhiteSpace(vsql))
            {
                return BadRequest(new RespostaStatusMensagem<bool, string>(false, vsql));
            }

            return Json(new RespostaStatusMensagem<bool, string>(true, "Atualizado!"));
        }
        /// <summary>
        /// Updates one conditional-formatting rule: the WHERE clause finds the rule by its old
        /// identity and the SET clause writes the new values.
        /// </summary>
        [HttpPost]
        public IActionResult alterarf([FromBody] CenInput vdeletar)
        {
            if (vdeletar == null || string.IsNullOrWhiteSpace(vdeletar.cenario))
            {
                return BadRequest(new RespostaStatusMensagem<bool, string>(false, "Regra de formatação não informada."));
            }

            string campo = SqlText(vdeletar.cenario);
            string smodulo = SqlText(ContextManager.GetValue("modulo"));
            string sempresa = SqlText(ContextManager.GetValue("lempresa"));

            // These values locate the rule as it was before editing, falling back to the new
            // values when no *Anterior value is sent.
            string condicaoAtual = SqlText(vdeletar.condicaoAnterior ?? vdeletar.condicao);
            string valor1Atual = SqlNumber(vdeletar.valor1Anterior ?? vdeletar.valor1);
            string valor2Atual = SqlNumber(vdeletar.valor2Anterior ?? vdeletar.valor2);
            string whereRegra;

            // A positive ruleId makes the update hit only that rowid.
            if (long.TryParse(vdeletar.ruleId, out long ruleId) && ruleId > 0)
            {
                // rowid é a identidade segura para editar uma linha específica.
                whereRegra = " and rowid=" + ruleId.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                whereRegra = " and condicao='" + condicaoAtual + "' and valor1=" + valor1Atual + " and valor2=" + valor2Atual;
            }

            // The SET clause always uses the new values from the body, so editing condition or
            // numbers changes the identity used by the fallback match next time.
            string sql = "Update FormatacaoCondicional set " +
                         "condicao='" + SqlText(vdeletar.condicao) + "'," +
                         "valor1=" + SqlNumber(vdeletar.valor1) + "," +
                         "valor2=" + SqlNumber(vdeletar.valor2) + "," +
                         "celula='" + SqlText(vdeletar.celula) + "'," +
                         "totalcelula='" + SqlText(vdeletar.totalcelula) + "'," +
                         "totalgeral='" + SqlText(vdeletar.totalgeral) + "'," +
                         "todalinha='" + SqlText(vdeletar.todalinha) + "'," +
                         "backcolor='" + SqlText(vdeletar.backcolor) + "'," +
                         "forecolor='" + SqlText(vdeletar.forecolor) + "'," +
                         "fontsize='" + SqlText(vdeletar.fontsize) + "'," +
                         "fontname='" + SqlText(vdeletar.fontname) + "'" +
                         " where empresa='" + sempresa + "' and modulo='" + smodulo + "' and campo='" + campo + "'" + whereRegra;

            string erro = ExecutaSQLScalar(sql, fconexaodic(), "sqlite");

            if (!string.IsNullOrWhiteSpace(erro))
            {
                return BadRequest(new RespostaStatusMensagem<bool, string>(false, erro));
            }

            return Json(new RespostaStatus<bool>(true));
        }
        /// <summary>
        /// Creates a conditional-formatting rule for the field named by cenario, refusing an exact
        /// duplicate of field, condition and both numbers.
        /// </summary>
        [HttpPost]
        public IActionResult criarf([FromBody] CenInput vdeletar)
        {
            if (vdeletar == null || string.IsNullOrWhiteSpace(vdeletar.cenario))
            {
                return BadRequest(new RespostaStatusMensagem<bool, string>(false, "Regra de formatação não informada."));
            }

            string condicao = SqlText(vdeletar.condicao);
            string campo = SqlText(vdeletar.cenario);
            string valor1 = SqlNumber(vdeletar.valor1);
            string valor2 = SqlNumber(vdeletar.valor2);
            string celula = SqlText(vdeletar.celula);
            string totalcelula = SqlText(vdeletar.totalcelula);
            string totalgeral = SqlText(vdeletar.totalgeral);
            string todalinha = SqlText(vdeletar.todalinha);
            string backcolor = SqlText(vdeletar.backcolor);
            string forecolor = SqlText(vdeletar.forecolor);
            string fontsize = SqlText(vdeletar.fontsize);
            string fontname = SqlText(vdeletar.fontname);
            string ssyslogin = ContextManager.GetValue("login") ?? string.Empty;
            string smodulo = SqlText(ContextManager.GetValue("modulo"));
            string sempresa = SqlText(ContextManager.GetValue("lempresa"));

            // The same SqlNumber normalization is used for the check and for the insert, so "1,5"
            // under a comma-decimal culture and "1.5" count as the same value.
            string sqlexiste = "Select count(*) as qtd from FormatacaoCondicional where empresa='" + sempresa + "' and modulo='" + smodulo + "' and campo='" + campo + "' and condicao='" + condicao + "' and valor1=" + valor1 + " and valor2=" + valor2;
            DataTable dtexiste = ExecutaSQLDataTable(sqlexiste, fconexaodic(), "sqlite");

            if (dtexiste != null && dtexiste.Rows.Count > 0)
            {
                var quantidade = snull(dtexiste.Rows[0]["qtd"], "");

                // A duplicate is reported as a JSON status false rather than a 400.
                if (int.TryParse(quantidade, out int encontradas) && encontradas > 0)
                {
                    return Json(new RespostaStatusMensagem<bool, string>(false, "Esta regra já existe para o campo selecionado."));
                }
            }

            string sql = "Insert into FormatacaoCondicional(empresa, modulo, campo, condicao, valor1, valor2, celula, totalcelula, totalgeral, todalinha, backcolor, forecolor, fontsize, fontname) values ('" + sempresa + "','" + smodulo + "','" + campo + "','" + condicao + "'," + valor1 + "," + valor2 + ",'" + celula + "','" + totalcelula + "','" + totalgeral + "','" + todalinha + "','" + backcolor + "','" + forecolor + "','" + fontsize + "','" + fontname + "')";
            string result = ExecutaSQLScalar(sql, fconexaodic(), "sqlite");

            // Any non-empty return from ExecutaSQLScalar, including null, is answered with the
            // "Campo já existe!" message.
            if (result != "")
            {
                return Json(new RespostaStatusMensagem<bool, string>(false, "Campo já existe!"));
            }

            return Json(new RespostaStatus<bool>(true));
        }
        /// <summary>
        /// Saves edited dictionary rows posted from the grid, one UPDATE per row, and keeps each
        /// field's date-option file in step with its DataExpandida value.
        /// </summary>
        [HttpPost]
        public ActionResult btnsalvar([FromBody] SalvarInputLinha dados)
        {
            string smodulo = ContextManager.GetValue("modulo") ?? string.Empty;
            string lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            // Garante estrutura mínima antes de atualizar o dicionário,
            // porque esta rota não passa pelo monta_dic().
            rodascalar("ALTER TABLE dicionario ADD COLUMN cpercentuaisv8 TEXT", fconexaodic(), "sqlite");
            rodascalar("ALTER TABLE dicionario ADD COLUMN cabecalhomodo TEXT", fconexaodic(), "sqlite");

            try
            {
                // A missing body or a missing Linhas list returns a failure JSON without touching
                // any row.
                if (dados == null || dados.Linhas == null)
                {
                    return Json(new RespostaSucessoErro<bool, string>(false, "Nenhuma linha foi recebida para salvar."));
                }

                // The key values are quote-doubled once here and reused in every row's WHERE
                // clause.
                string chavemodulo = smodulo.Replace("'", "''");
                string chaveempresa = lempresa.Replace("'", "''");

                // Rows that are null or have a blank Campo are skipped silently.
                foreach (var linha in dados.Linhas)
                {
                    if (linha != null && !string.IsNullOrWhiteSpace(linha.Campo))
                    {
                        string chavecampo = linha.Campo?.Trim() ?? "";
                        string amigavel_payload = linha.Amigavel ?? "";
                        string tooltip_payload = linha.Tooltip ?? "";
                        // A blank Visivel is stored as "S", the same default monta_dic applies
                        // when reading.
                        string visivel_payload = string.IsNullOrWhiteSpace(linha.Visivel) ? "S" : linha.Visivel;
                        string formatacao_payload = linha.Formato ?? "";
                        string tamanho_payload = linha.Tamanho ?? "";
                        string cdatas_payload = linha.DataExpandida ?? "";

                        // cpercentuaisv8 keeps the whole list, while the older cpercentuais column
                        // gets only its first token. For "percentVariation;runningTotal" the old
                        // column receives "percentVariation"; a blank list stores "none" in both.
                        string cpercentuais_completo = string.IsNullOrWhiteSpace(linha.cpercentuais) ? "none" : linha.cpercentuais;

                        // Compatibilidade v22: o campo antigo fica apenas como referêncIa.
                        string cpercentuaisv22_primeira = cpercentuais_completo
                            .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .FirstOrDefault() ?? "none";

                        // Only an exact, case-sensitive "S" is kept; anything else, including "s",
                        // is stored as "N".
                        string naomostrartotais_payload =
                            linha.NaoMostrarTotais == "S" ? "S" : "N";

                        // "wrap" in any letter case is stored as "wrap"; every other value,
                        // including blank, becomes "cut".
                        string cabecalhomodo_payload =
                            string.Equals(linha.CabecalhoModo, "wrap", StringComparison.OrdinalIgnoreCase)
                                ? "wrap"
                                : "cut";

                        // Escapagem básica para o padrão deste endpoint.
                        string chavecampo_s = chavecampo.Replace("'", "''");
                        string amigavel_s = amigavel_payload.Replace("'", "''");
                        string tooltip_s = tooltip_payload.Replace("'", "''");
                        string visivel_s = visivel_payload.Replace("'", "''");
                        string formatacao_s = formatacao_payload.Replace("'", "''");
                        string tamanho_s = tamanho_payload.Replace("'", "''");
                        string cdatas_s = cdatas_payload.Replace("'", "''");
                        string cpercentuais_completo_s = cpercentuais_completo.Replace("'", "''");
                        string cpercentuaisv22_primeira_s = cpercentuaisv22_primeira.Replace("'", "''");
                        string naomostrartotais_s = naomostrartotais_payload.Replace("'", "''");
                        string cabecalhomodo_s = cabecalhomodo_payload.Replace("'", "''");

                        // An UPDATE only, so a campo with no existing dicionario row for this
                        // company and module is not created here.
                        string sql =
                            "UPDATE dicionario SET " +
                            "amigavel='" + amigavel_s + "', " +
                            "tooltip='" + tooltip_s + "', " +
                            "visivel='" + visivel_s + "', " +
                            "formatacao='" + formatacao_s + "', " +
                            "tamanho='" + tamanho_s + "', " +
                            "cdatas='" + cdatas_s + "', " +
                            "cpercentuais='" + cpercentuaisv22_primeira_s + "', " +
                            "cpercentuaisv8='" + cpercentuais_completo_s + "', " +
                            "naomostrartotais='" + naomostrartotais_s + "', " +
                            
                            "cabecalhomodo='" + cabecalhomodo_s + "' " +
                            "WHERE modulo='" + chavemodulo + "' AND empresa='" + chaveempresa + "' AND campo='" + chavecampo_s + "'";

                        string sqlerr = rodascalar(sql, fconexaodic(), "sqlite");

                        // Returns at the first failing row, so later rows in the request are not
                        // processed.
                        if (!string.IsNullOrEmpty(sqlerr))
                        {
                            return Json(new RespostaSucessoErro<bool, string>(false, "Erro ao salvar o campo '" + chavecampo + "': " + sqlerr));
                        }

                        // O .ini continua sendo apenas lista de datas existentes, mantendo compatibilidade.
                        string pastadatas = mpath("") + "/intranet/" + smodulo;
                        // Same path monta_dic builds when it reads the date options, so both sides
                        // must keep this naming.
                        string fnome = pastadatas + "/_" + Strings.Trim(chavecampo) + "_dataopcoes.ini";

                        // The check runs before any directory is created or file written, so a
                        // campo such as "a/../../b" that resolves outside the module folder stops
                        // the request with an error.
                        if (!CaminhoDentroDe(pastadatas, fnome))
                        {
                            return Json(new RespostaSucessoErro<bool, string>(false, "Nome de campo inválido: '" + chavecampo + "'."));
                        }

                        if (!string.IsNullOrWhiteSpace(cdatas_payload))
                        {
                            string diretorio = Path.GetDirectoryName(fnome) ?? "";

                            if (!string.IsNullOrEmpty(diretorio) && !Directory.Exists(diretorio))
                            {
                                Directory.CreateDirectory(diretorio);
                            }

                            // The payload is split on commas; each item is trimmed, and empty
                            // items are skipped.
                            string[] vdatas = cdatas_payload.Split(",", StringSplitOptions.RemoveEmptyEntries);

                            using (StreamWriter writer = new StreamWriter(fnome, false))
                            {
                                foreach (string itemData in vdatas)
                                {
                                    string data = itemData?.Trim() ?? "";

                                    if (data == "")
                                    {
                                        continue;
                                    }

                                    // Only the text before the first '*' is kept, so "mes*rótulo"
                                    // writes "mes".
                                    string dformatacao = data.Split('*')[0].Trim();

                                    if (dformatacao == "")
                                    {
                                        continue;
                                    }

                                    // The value is written in all three pipe-separated slots;
                                    // monta_dic reads back the third slot, giving "mes;" for the
                                    // line "mes|mes|mes".
                                    writer.WriteLine(dformatacao + "|" + dformatacao + "|" + dformatacao);
                                }
                            }
                        }
                        else if (System.IO.File.Exists(fnome))
                        {
                            // An empty DataExpandida removes the option file, so monta_dic then
                            // reports no dates for that field.
                            System.IO.File.Delete(fnome);
                        }
                    }
                }

                return Json(new RespostaSucessoMensagem<bool, string>(true, "Dados salvos com sucesso."));
            }
            catch (Exception ex)
            {
                // Any exception, including file errors, becomes a failure JSON carrying only its
                // message.
                return Json(new RespostaSucessoErro<bool, string>(false, ex.Message));
            }
        }

        /// <summary>
        /// Builds the field dictionary into ViewBag: the dictionary table, the tooltip map, the
        /// numeric-field set, the variation list and the packed visible-field string. DicionarioBI
        /// relies on these ViewBag values; the returned status only reports success or a failed
        /// dictionary query.
        /// </summary>
        [HttpPost]
        public IActionResult monta_dic(string i)
        {
            // recarregar comes from the query string, not from a parameter, so it applies both
            // when called by DicionarioBI and when posted directly.
            string recarregar = (string) Request.Query["recarregar"];

            // Any caller other than DicionarioBI's "i", or recarregar=sim, triggers an extra
            // pega_dados call with empty arguments before the main one.
            if (i != "i" || recarregar == "sim")
            {
                pega_dados("", "", null);
            }

            var smodulo = ContextManager.GetValue("modulo") ?? string.Empty;
            var lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            rodascalar("ALTER TABLE dicionario ADD COLUMN cpercentuaisv8 TEXT", fconexaodic(), "sqlite");
            rodascalar("ALTER TABLE dicionario ADD COLUMN cabecalhomodo TEXT", fconexaodic(), "sqlite");

            DataTable dt = new DataTable();
            dt.Columns.Add("campo", typeof(string));
            dt.Columns.Add("amigavel", typeof(string));
            dt.Columns.Add("tooltip", typeof(string));
            dt.Columns.Add("visivel", typeof(string));
            dt.Columns.Add("formatacao", typeof(string));
            dt.Columns.Add("tamanho", typeof(string));
            dt.Columns.Add("cdatas", typeof(string));
            dt.Columns.Add("cpercentuais", typeof(string));
            dt.Columns.Add("cabecalhomodo", typeof(string));
            dt.Columns.Add("naomostrartotais", typeof(string));

            var dictooltip = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var fields = "";

            ViewBag.publico = false;

            // An absent recarregar is passed on as "dic"; "sim" also sets the notification text
            // below.
            if (string.IsNullOrEmpty(recarregar))
                recarregar = "dic";

            if (recarregar == "sim")
            {
                ViewBag.hnotificacao = "Recarregado com sucesso!";
            }

            // The returned table's column types decide which fields count as numeric.
            var dt0 = pega_dados("", recarregar, null);

            // Nullable columns count by their underlying type; names are compared without case.
            ViewBag.CamposNumericosBI_js = dt0.Columns.Cast<DataColumn>().Where(column => EhTipoNumerico(column.DataType)).Select(column => column.ColumnName).ToHashSet(StringComparer.OrdinalIgnoreCase);

            DataTable dtp =  ExecutaSQLDataTable("Select * from aplicativos where modulo='" + SqlText(smodulo) + "' and empresa='" + SqlText(lempresa) + "'", fconexaoap(), "sqlite");

            // Local copy of the ordering flag: true orders the dictionary by rowid in SQL, false
            // sorts the field string by name afterwards.
            bool ordenar = dtp != null && dtp.Rows.Count > 0 ? sbool(dtp.Rows[0]["ordenar"].ToString()) : false;

            var vsordenar = "";
            if (ordenar)
            {
                vsordenar = " order by rowid";
            } 

            // A null result stops here with a failure status, and the ViewBag dictionary values
            // are not set.
            DataTable dt1 =  ExecutaSQLDataTable("Select * from dicionario where modulo='" + SqlText(smodulo) + "' and empresa='" + SqlText(lempresa) + "' " + vsordenar, fconexaodic(), "sqlite");

            if (dt1 == null)
            { return Ok(new RespostaStatusMensagem<bool, string>(false, "Erro ao rodar o dicionário, veja no LOG!")); }

            grava_log("dic-1b", "", "", 1);

            // The scenario row, if any, supplies the public flag, the creator and the field areas
            // used by pega_area.
            var dt1cen = pega_cenario();

            // Without a scenario row the page is treated as not public and the creator is empty.
            var publico = dt1cen != null && dt1cen.Rows.Count > 0 ? sbool(dt1cen.Rows[0]["publico"].ToString()) : false;
            ViewBag.publico = publico;

            // Stored as bool.ToString, so the context holds "True" or "False".
            ContextManager.SetValue("publico", publico.ToString());
            ViewBag.criador = dt1cen != null && dt1cen.Rows.Count > 0 ? snull(dt1cen.Rows[0]["criador"], "") : "";

            var cenario = ContextManager.GetValue("cenario") ?? string.Empty;

            // Starts from ViewBag.automatico and is forced to true in the two cases below.
            ViewBag.salvar = ViewBag.automatico;

            // Reads cenario straight from the context, so an empty value does not count as
            // "padrao" here, unlike in pega_cenario.
            if (cenario == "padrao" && ViewBag.padrao == true)
            {
                ViewBag.salvar = true;
            }

            // pegar o login

            var ssyslogin = ContextManager.GetValue("login") ?? string.Empty;

            // A public scenario opened by someone other than its creator also sets salvar to true.
            if (ViewBag.publico == true && ViewBag.criador != ssyslogin)
            {
                ViewBag.salvar = true;
            }

            // "none" plus the nine variation keys, each labeled from VariationLabelsBI_js; the
            // indexers would throw if a key were missing from that dictionary.
            List<SelectListItem> cpercentuaisBase = new List<SelectListItem>()
                {
                new SelectListItem { Value = "none", Text = "Nenhum" },

                new SelectListItem { Value = "absoluteVariation", Text = VariationLabelsBI_js()["absoluteVariation"] },
                new SelectListItem { Value = "percentVariation", Text = VariationLabelsBI_js()["percentVariation"] },

                new SelectListItem { Value = "runningTotal", Text = VariationLabelsBI_js()["runningTotal"] },

                new SelectListItem { Value = "percentOfColumnTotal", Text = VariationLabelsBI_js()["percentOfColumnTotal"] },
                new SelectListItem { Value = "percentOfRowTotal", Text = VariationLabelsBI_js()["percentOfRowTotal"] },
                new SelectListItem { Value = "percentOfColumnGrandTotal", Text = VariationLabelsBI_js()["percentOfColumnGrandTotal"] },
                new SelectListItem { Value = "percentOfRowGrandTotal", Text = VariationLabelsBI_js()["percentOfRowGrandTotal"] },
                new SelectListItem { Value = "percentOfGrandTotal", Text = VariationLabelsBI_js()["percentOfGrandTotal"] },

                new SelectListItem { Value = "percentOfFirstRow", Text = VariationLabelsBI_js()["percentOfFirstRow"] }
                };


            ViewBag.cpercentuaisBase = cpercentuaisBase;

            // Walks the dictionary rows in query order, filling the view table, the tooltip map
            // and, for visible fields, the packed string.
            for (int k = 0, loopTo = dt1.Rows.Count - 1; k <= loopTo; k++)
            {
                string cnome = snull(dt1.Rows[k]["campo"], "");
                grava_log("campo dic", cnome, "", 0);
                string cnomeamigavel = snull(dt1.Rows[k]["amigavel"], "");
                string tooltip = "";

                // The tooltip column is read only when the table has it; otherwise the tooltip
                // stays empty.
                if (dt1.Columns.Contains("tooltip"))
                {
                    tooltip = snull(dt1.Rows[k]["tooltip"], "");
                }
                string cvisivel = snull(dt1.Rows[k]["visivel"], "");
                // snull's fallback gives a size of "100" when the stored value is null.
                string ctamanho = snull(dt1.Rows[k]["tamanho"], "100");
                string cformatacao = snull(dt1.Rows[k]["formatacao"], "");

                // The full list in cpercentuaisv8 wins when that column exists and is non-blank;
                // otherwise the older single-value column is used.
                string cpercentuais = dt1.Columns.Contains("cpercentuaisv8") && !string.IsNullOrWhiteSpace(snull(dt1.Rows[k]["cpercentuaisv8"], ""))
                    ? snull(dt1.Rows[k]["cpercentuaisv8"], "")
                    : snull(dt1.Rows[k]["cpercentuais"], "");

                string cnomostrartotais  = snull(dt1.Rows[k]["naomostrartotais"], "");

                // Anything other than "wrap", in any case, is shown as "cut", matching what
                // btnsalvar stores.
                string cabecalhomodo = dt1.Columns.Contains("cabecalhomodo") && string.Equals(snull(dt1.Rows[k]["cabecalhomodo"], ""), "wrap", StringComparison.OrdinalIgnoreCase)
                    ? "wrap"
                    : "cut";

                // An empty visibility value means visible.
                if (cvisivel == "")
                    cvisivel = "S";

                // Only non-blank tooltips enter the map, trimmed; a later row with the same name,
                // in any letter case, replaces the earlier entry.
                if (!string.IsNullOrWhiteSpace(cnome) && !string.IsNullOrWhiteSpace(tooltip))
                    dictooltip[cnome] = tooltip.Trim();
                // Hidden fields still get a row in the view table but stay out of the packed field
                // string.
                if (cvisivel == "S")
                {
                    if (fields != "") { fields = fields + "||"; }
                    var cvarea  = pega_area(dt1cen, cnome);
                    // Six "**"-separated parts per field: name, area code, size, friendly name,
                    // format and variation list, for example "valor**1**100**Valor**n2**none".
                    fields = fields + cnome + "**" + cvarea + "**" + ctamanho + "**" + cnomeamigavel + "**" + cformatacao + "**" + cpercentuais ;
                }

                // verificar se tem range de datas personalizado e retornar se tentiver datas
                var cdatas = "";
                // Same per-field file btnsalvar writes; each non-blank line adds one value and a
                // trailing ";" to cdatas.
                string fnome = mpath("") + "/intranet/" + smodulo + "/_" + Strings.Trim(cnome) + "_dataopcoes.ini";
                if (System.IO.File.Exists(fnome))
                {
                   var svetores = (System.IO.File.ReadAllLines(fnome));

                   for (int i2 = 0, loopTo1 = svetores.Length - 1; i2 <= loopTo1; i2++)
                   {
                       var mline = svetores[i2];
                       if (!string.IsNullOrEmpty(Strings.Trim(mline)))
                       {
                           var mdatas = Strings.Split(mline, "|");

                           // UBound at least 2 means three or more pipe parts, so the third part
                           // is taken; shorter lines contribute their first part.
                           if (Information.UBound(mdatas, 1) >= 2)
                           {
                               cdatas += Strings.Trim(mdatas[2]) + ";";
                           }
                           else
                           {
                               cdatas += Strings.Trim(mdatas[0]) + ";";
                           }
                       }
                   }
                }
                
                // Every dictionary row reaches the view table, visible or not.
                DataRow row = dt.NewRow();
                row["campo"] = cnome;
                row["amigavel"] = cnomeamigavel;
                row["tooltip"] = tooltip;
                row["visivel"] = cvisivel;
                row["formatacao"] = cformatacao;
                row["tamanho"] = ctamanho;
                row["cdatas"] = cdatas;
                row["cpercentuais"] = cpercentuais;
                row["cabecalhomodo"] = cabecalhomodo;

                row["naomostrartotais"] = cnomostrartotais;

                dt.Rows.Add(row);
            }

            ViewBag.TableDatadic = dt;
            ViewBag.TooltipsCampos = dictooltip;
            // Sorting happens only when ordenar is false, since otherwise the SQL already ordered
            // the rows by rowid.
            if (!string.IsNullOrEmpty(fields) && !ordenar)
            {
                // Split the string into items
                var items = fields.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries);

                // Order by the campo key of each item
                var orderedItems = items.OrderBy(item => item.Split(new[] { "**" }, StringSplitOptions.None)[0]);

                // Join the ordered items back into a string
                fields = string.Join("||", orderedItems);
            }

            ViewBag.fields = fields;  

            // The status is returned only for direct POST calls; DicionarioBI ignores it.
            return Ok(new RespostaStatus<bool>(true));

        }

        /// <summary>
        /// Reads the current scenario row from the scenarios connection, limited to rows created by
        /// the current login or marked public.
        /// </summary>
        private DataTable pega_cenario()
        {
            var smodulo = ContextManager.GetValue("modulo") ?? string.Empty;
            var scenario = ContextManager.GetValue("cenario") ?? string.Empty;
            var ssyslogin = ContextManager.GetValue("login") ?? string.Empty;
            var lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            // An empty scenario name falls back to "padrao".
            if (scenario == "")
            {
                scenario = "padrao";
            }

            // The publico='sim' test matches only that exact stored text, while callers parse the
            // same column with sbool.
            var sql = "Select * from cenarios where empresa='" + SqlText(lempresa) + "' and modulo='" + SqlText(smodulo) + "' and cenario='" + SqlText(scenario) + "' and (criador='" + SqlText(ssyslogin) + "' or publico='sim')";

            DataTable dt = ExecutaSQLDataTable(sql, fconexaocen(), "sqlite");
                       
            return dt;
        }


        /// <summary>
        /// Saves one variation label under the company_module_field_key name that DicionarioBI
        /// reads back from config.ini.
        /// </summary>
        [HttpPost]
        public IActionResult SalvarLabelData([FromBody] LabelDto dto)
        {
            var smodulo  = ContextManager.GetValue("modulo") ?? string.Empty;
            var lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            // With empresa "E1", modulo "M", campo "valor" and key "percentVariation", the key is
            // "E1_M_valor_percentVariation".
            string key = lempresa + "_" + smodulo + "_" + dto.campo + "_" + dto.key;

            // path completo do arquivo config.ini
            cwrite(mpathr() + "/config.ini", key, dto.label);

            return Ok();
        }


        /// <summary>
        /// Returns the area code of a field in the scenario: "0" when listed in linha, "1" in
        /// coluna, "2" in area, "3" otherwise or without a scenario.
        /// </summary>
        private string pega_area(DataTable dt1cen, string campo)
        {
            // A null scenario returns "3" before the ngrafico side effect below runs.
            if (dt1cen == null)
            {
                return "3";
            }

            var slinhas  = dt1cen != null && dt1cen.Rows.Count > 0 ? snull(dt1cen.Rows[0]["linha"], "") : "";
            var scolunas = dt1cen != null && dt1cen.Rows.Count > 0 ? snull(dt1cen.Rows[0]["coluna"], "") : "";
            var sareas   = dt1cen != null && dt1cen.Rows.Count > 0 ? snull(dt1cen.Rows[0]["area"], "") : "";

            // Called once per visible field, so ViewBag.ngrafico is rewritten from the scenario on
            // each call unless ViewBag.nngrafico is true.
            if (ViewBag.nngrafico != true)
            {
                ViewBag.ngrafico = dt1cen != null && dt1cen.Rows.Count > 0 ? sbool(dt1cen.Rows[0]["ngrafico"].ToString()) : false;
            }

            // Lists are ";"-separated and compared exactly, with case; the checks run in order, so
            // a field listed in both linha and coluna gets "0". With linha "cliente;produto",
            // campo "produto" returns "0".
            if (slinhas != "")
            {
                var markl = slinhas.Split(";");
                for (int kk = 0, loopTo = markl.Length; kk < loopTo  ; kk++)
                {

                    if (markl[kk] == campo)
                    {
                        return "0";
                    }
                }
            }

            if (scolunas != "")
            {
                var markc = scolunas.Split(";");
                for (int kk = 0, loopTo1 = markc.Length; kk < loopTo1; kk++)
                {
                    if (markc[kk] == campo)
                    {
                        return "1";
                    }
                }
            }

            if (sareas != "")
            {
                var markt = sareas.Split(";");

                for (int kk = 0, loopTo2 = markt.Length; kk < loopTo2; kk++)
                {
                    if (markt[kk] == campo)
                    {
                        return "2";
                    }
                }
            }

            return "3";
        }
        /// <summary>
        /// Resolves both paths to full form and checks that the file lies under the folder.
        /// </summary>
        private static bool CaminhoDentroDe(string pasta, string arquivo)
        {
            // The trailing separator keeps a sibling such as ".../intranet/vendas2/x" from passing
            // for the base ".../intranet/vendas".
            string baseCompleta = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string arquivoCompleto = Path.GetFullPath(arquivo);
            return arquivoCompleto.StartsWith(baseCompleta, StringComparison.Ordinal);
        }

        /// <summary>
        /// Trims and lowercases the value; "on", "true", "1", "sim" and "s" count as checked, and
        /// null or anything else does not.
        /// </summary>
        private static bool ConditionalChecked(string value)
        {
            var normalized = value?.Trim().ToLowerInvariant();
            return normalized == "on" || normalized == "true" || normalized == "1" || normalized == "sim" || normalized == "s";
        }

        /// <summary>
        /// Null becomes empty and each single quote is doubled, so "d'água" becomes "d''água".
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Returns an invariant-culture number string for direct use in SQL, or "0" when the text
        /// cannot be parsed; empty or null input also gives "0".
        /// </summary>
        private static string SqlNumber(string value)
        {
            var original = (value ?? string.Empty).Trim();

            var atual = CultureInfo.CurrentCulture;
            var invariante = CultureInfo.InvariantCulture;

            // First try: invariant rules without group separators, so "1.5" gives "1.5", while
            // "1,5" fails here.
            if (decimal.TryParse(original, NumberStyles.Any & ~NumberStyles.AllowThousands, invariante, out decimal convertida))
            {
                return convertida.ToString(invariante);
            }

            // Second try uses the request's current culture with group separators allowed; under
            // pt-BR "1,5" gives "1.5" and "1.234,5" gives "1234.5". The pt-BR switch in
            // DicionarioBI does not cover the POST actions.
            if (decimal.TryParse(original, NumberStyles.Any, atual, out convertida))
            {
                return convertida.ToString(invariante);
            }

            return "0";
        }
         /// <summary>
         /// Builds a new dictionary on each call, mapping the nine variation keys to their default
         /// Portuguese labels, with keys compared without case.
         /// </summary>
         private static IReadOnlyDictionary<string, string> VariationLabelsBI_js()
{
    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["absoluteVariation"] = "Variação Absoluta",
        ["percentVariation"] = "Variação Percentual",
        ["runningTotal"] = "Acumulado",
        ["percentOfColumnTotal"] = "Percentual da Coluna s/ Total",
        ["percentOfRowTotal"] = "Percentual da Linha s/ Total",
        ["percentOfColumnGrandTotal"] = "Percentual da Coluna s/ Total Geral",
        ["percentOfRowGrandTotal"] = "Percentual da Linha s/ Total Geral",
        ["percentOfGrandTotal"] = "Percentual do Total Geral",
        ["percentOfFirstRow"] = "% s/ Primeira Linha"
    };
}

        /// <summary>
        /// True for the integer and floating-point type codes listed; Char, Boolean, DateTime and
        /// String give false.
        /// </summary>
        internal static bool EhTipoNumerico(Type type)
        {
            // A nullable type is judged by its underlying type, so int? counts as numeric.
            var tipo = Nullable.GetUnderlyingType(type) ?? type;

            switch (Type.GetTypeCode(tipo))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return true;
                default:
                    return false;
            }
        }


    }
}
