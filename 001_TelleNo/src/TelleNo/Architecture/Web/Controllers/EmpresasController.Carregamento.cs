/*
 * Loads one company's settings from the SQLite "empresas" table into ViewBag so a view can show
 * them for editing. The group dropdown is built from the distinct group values stored across all
 * companies, with a blank entry first. The language list and the connection-type list are read
 * from ViewBag, so they must already be there before carrega runs. Matching items in them are
 * marked as selected, and the same lists are written back.
 */
using DevExpress.Xpo.DB;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SQLite;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using RestSharp;
using DocumentFormat.OpenXml.Office.CustomUI;
using DevExpress.Data.Filtering;
using System.ComponentModel.Design;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class EmpresasController : BaseController
    {
        #region "User actions"

        public void carrega(string lempresa)
        {
            EnsureNumerosWhatsAppProvedores();
            // A SelectList over an empty string has no items, so this starts an empty list that
            // gets a blank first entry.
            List<SelectListItem> niveis = new SelectList("").ToList();
            niveis.Insert(0, new SelectListItem() { Value = "", Text = "" });

            // GROUP BY returns each stored group value once. A null result or zero rows leaves
            // only the blank entry.
            DataTable tlstgrupoe = ExecutaSQLDataTable("Select lstgrupoe from empresas group by lstgrupoe", fconexaoemp(), "sqlite", "", "", 0, null, "", false);
            if (tlstgrupoe != null)
            {
                if (tlstgrupoe.Rows.Count > 0)
                {
                    for (var ii = 0; ii <= tlstgrupoe.Rows.Count - 1; ii++)
                    {
                        var slstgrupoe = snull(tlstgrupoe.Rows[ii]["lstgrupoe"], "");
                        // Inserting at ii + 1 appends after the blank entry. For groups "A" and
                        // "B" the list becomes "", "A", "B".
                        niveis.Insert(ii + 1, new SelectListItem() { Value = slstgrupoe, Text = slstgrupoe });
                    }
                }
            }

            // The list is read here because its items are marked selected further down and then
            // stored back in ViewBag at the end.
            var ddl = ViewBag.ddlStringConexaoUsu as SelectList;
            string stselecionado = "";
            string lstgrupoe = "";
            // Doubling single quotes keeps the name inside the SQL literal, so O'Neil becomes
            // 'O''Neil'. A null name is treated as empty.
            var tempresa = ExecutaSQLDataTable("Select * from empresas where empresa='" + (lempresa ?? "").Replace("'", "''") + "'", fconexaoemp(), "sqlite", "", "", 0, null, "", false);
            if (tempresa != null)
            {
                if (tempresa.Rows.Count > 0)
                {
                    // Only the first row is read. If no row matches, all these ViewBag entries
                    // stay unset, and only the two lists at the end are stored.
                    ViewBag.qtdusuarios = snull(tempresa.Rows[0]["qtdusuarios"], "");
                    ViewBag.gptkey = snull(tempresa.Rows[0]["gptkey"], "");
                    ViewBag.antkey = snull(tempresa.Rows[0]["antkey"], "");
                    ViewBag.geminikey = snull(tempresa.Rows[0]["geminikey"], "");
                    ViewBag.deepkey = snull(tempresa.Rows[0]["deepkey"], "");

                    ViewBag.exigirdias = snull(tempresa.Rows[0]["exigirdias"], "");
                    ViewBag.whatsappInstanciaKey = snull(tempresa.Rows[0]["whatsappInstanciaKey"], "");

                    // Unlike the other fields, this one passes "false" as its fallback to snull,
                    // so the view gets a boolean-like string.
                    ViewBag.ativar_expiracao = snull(tempresa.Rows[0]["ativar_expiracao"], "false");
                    ViewBag.texto_expiracao = snull(tempresa.Rows[0]["texto_expiracao"], "");
                    ViewBag.data_expiracao = snull(tempresa.Rows[0]["data_expiracao"], "");

                    ViewBag.width = snull(tempresa.Rows[0]["image_width"], "");
                    ViewBag.height = snull(tempresa.Rows[0]["image_height"], "");

                    //Grupo Empresa
                    lstgrupoe = snull(tempresa.Rows[0]["lstgrupoe"], "");
                    if (lstgrupoe != "")
                    {
                        // Selected is only set when a listed group equals the company's stored
                        // group.
                        var sels = niveis?.FirstOrDefault(x => x.Value == lstgrupoe);
                        if (sels != null) { sels.Selected = true; }
                    }


                    //Idioma
                    stselecionado = snull(tempresa.Rows[0]["language"], "");
                    if (stselecionado != "")
                    {
                        var lidioma = ViewBag.language as SelectList;

                        try
                        {
                            // First throws when nothing matches. The catch then tries matching on
                            // Value instead of Text. If both fail, nothing is selected. A null
                            // list short-circuits through the null-conditional chain.
                            var sels = lidioma?.Where(x => x.Text == stselecionado).First();
                            if (sels != null) { sels.Selected = true; }
                        }
                        catch
                        {
                            try
                            {
                                var sels = lidioma?.Where(x => x.Value == stselecionado).First();
                                if (sels != null) { sels.Selected = true; }
                            }
                            catch { }

                        }

                        // The same list instance is stored back, now with the matching item
                        // flagged as selected.
                        ViewBag.language = lidioma;
                    }

                    ViewBag.tokenfree = snull(tempresa.Rows[0]["tokenfree"], "");

                    ViewBag.tipoIntegracaoWhatsApp = snull(tempresa.Rows[0]["tipoIntegracaoWhatsApp"], "");
                    ViewBag.zapiNumeroWhatsApp = snull(tempresa.Rows[0]["zapiNumeroWhatsApp"], "");
                    ViewBag.metaNumeroWhatsApp = snull(tempresa.Rows[0]["metaNumeroWhatsApp"], "");
                    ViewBag.uazapiNumeroWhatsApp = snull(tempresa.Rows[0]["uazapiNumeroWhatsApp"], "");

                    ViewBag.zapiUrl = snull(tempresa.Rows[0]["zapiUrl"], "");
                    ViewBag.zapiClientToken = snull(tempresa.Rows[0]["zapiClientToken"], "");
                    ViewBag.zapiInstanceId = snull(tempresa.Rows[0]["zapiInstanceId"], "");
                    ViewBag.zapiInstanceToken = snull(tempresa.Rows[0]["zapiInstanceToken"], "");

                    ViewBag.metaPhoneNumberId = snull(tempresa.Rows[0]["metaPhoneNumberId"], "");
                    ViewBag.metaAccessToken = snull(tempresa.Rows[0]["metaAccessToken"], "");
                    ViewBag.metaWebhookVerifyToken = snull(tempresa.Rows[0]["metaWebhookVerifyToken"], "");
                    // Passes "v23.0" as the fallback to snull for the API version.
                    ViewBag.metaApiVersion = snull(tempresa.Rows[0]["metaApiVersion"], "v23.0");
                    // The DataRow indexer throws ArgumentException for a column the table lacks.
                    // These wrappers let a table without these Meta columns still load, with the
                    // fields set to "".
                    try
                    {
                        ViewBag.metaAppSecret = snull(tempresa.Rows[0]["metaAppSecret"], "");
                    }
                    catch { ViewBag.metaAppSecret = ""; }
                    try
                    {
                        ViewBag.metaTemplateAlerta = snull(tempresa.Rows[0]["metaTemplateAlerta"], "");
                    }
                    catch { ViewBag.metaTemplateAlerta = ""; }
                    try
                    {
                        ViewBag.metaTemplateIdioma = snull(tempresa.Rows[0]["metaTemplateIdioma"], "");
                    }
                    catch { ViewBag.metaTemplateIdioma = ""; }
                    try
                    {
                        ViewBag.metaWabaId = snull(tempresa.Rows[0]["metaWabaId"], "");
                    }
                    catch { ViewBag.metaWabaId = ""; }


                    //UAZAPI
                    ViewBag.uazapiUrl = snull(tempresa.Rows[0]["uazapiUrl"], "");
                    ViewBag.uazapiInstanceToken = snull(tempresa.Rows[0]["uazapiInstanceToken"], "");


                    //Conexao de Dados
                    ViewBag.txtStringConexao = snull(tempresa.Rows[0]["empstring"], "");
                    ViewBag.txtsenha = snull(tempresa.Rows[0]["empsenhastring"], "");



                    //Conexao de Dados WEB
                    ViewBag.txtsenhaweb = snull(tempresa.Rows[0]["empsenhastringweb"], "");
                    ViewBag.txtStringConexaoWeb = snull(tempresa.Rows[0]["empstringweb"], "");

                    // The column is reused through stselecionado to preselect the connection type.
                    // The match is by Value, and FirstOrDefault avoids an exception when nothing
                    // matches.
                    stselecionado = snull(tempresa.Rows[0]["emptipostring"], "");
                    if (stselecionado != "")
                    {
                        var sels = ddl?.Where(x => x.Value == stselecionado).FirstOrDefault();
                        if (sels != null) { sels.Selected = true; }
                    }

                }
            }
            // Stores back the list read at the start, whether or not a company row was found.
            ViewBag.ddlStringConexaoUsu = ddl;
            // Builds a fresh SelectList from the group entries, preselecting the company's group.
            // When no company is loaded, lstgrupoe stays "".
            ViewBag.lstgrupoe = new SelectList(niveis, "Value", "Text", lstgrupoe);
        }
        #endregion

    }
}
