/*
 * Renders the report configuration page as one antiforgery-protected form that holds project name,
 * friendly name, group, order, share link, image, authorized users, duplication, log and ODBC
 * query fields, all filled from ViewBag values. After the HTML is written, the inline jQuery
 * regroups the rendered blocks into three tabs ("Geral", "Usuários autorizados", "Dados e
 * manutenção") plus an action bar, and the CSS at the top styles only those regrouped elements. No
 * field is submitted natively: every button is type="button", and its handler posts JSON or
 * FormData by AJAX to controller endpoints. The save handler reads the hidden "campos" list to
 * decide which element values to send, and in what order.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_ConfiguracoesRelatorio_ConfiguracoesRelatorio), @"mvc.1.0.view", @"/Views/ConfiguracoesRelatorio/ConfiguracoesRelatorio.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    #line default
    #line hidden
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8f34baec3eaa6782a4075aa7e10bc6f57689ef878f5f8b9c52ce2911645ab22f", @"/Views/ConfiguracoesRelatorio/ConfiguracoesRelatorio.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/ConfiguracoesRelatorio/ConfiguracoesRelatorio.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_ConfiguracoesRelatorio_ConfiguracoesRelatorio : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in document order. The output must keep the nesting "#Div1 &gt;
        /// .tile &gt; direct children", because the ready handler near the end finds blocks by
        /// walking up to a direct child of that tile.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 6 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
// ViewBag is shared with the layout. The layout named below runs after this body has rendered, so
// it can read these two values.
ViewBag.Titulo = "Configurações Relatório";
ViewBag.SubTitulo = "";
// The layout is resolved by name through the normal view lookup.
Layout = "_Layout";

#line default
#line hidden
#nullable disable
            // These style rules target classes such as relatorio-config-editor, -tabs, -panel and
            // relatorio-geral-card. Only the ready script adds those classes, so until it runs the
            // page shows the plain Bootstrap rows.
            WriteLiteral(@"
<style>
    .relatorio-config-editor { padding:20px 22px 14px; }
    .relatorio-config-tabs { display:flex; overflow-x:auto; padding:0 4px; border:1px solid #dfe3e8; border-radius:5px 5px 0 0; background:#f8f9fa; }
    .relatorio-config-tab { appearance:none; padding:12px 15px; border:0; border-bottom:3px solid transparent; background:transparent; cursor:pointer; white-space:nowrap; }
    .relatorio-config-tab + .relatorio-config-tab { border-left:1px solid #e3e6ea; }
    .relatorio-config-tab:hover { background:rgba(23,162,184,.07); }
    .relatorio-config-tab.active { border-bottom-color:#17a2b8; background:#fff; color:#138496; font-weight:600; }
    .relatorio-config-panel { display:none; padding:16px 16px 7px; border:1px solid #dfe3e8; border-top:0; border-radius:0 0 5px 5px; }
    .relatorio-config-panel.active { display:block; }
    .relatorio-config-panel > .row { margin-left:-8px; margin-right:-8px; }
    .relatorio-config-panel > .row > [class*=""col-lg-""] { padding-left:8px; padding-right:8px; }
   ");
            // The !important widths and heights here override the inline style attributes that the
            // HTML helpers write further down. For example, #lstgrupo gets 150px inline but
            // renders at 100% up to 360px, and the users list box gets 250px inline but renders at
            // 330px.
            WriteLiteral(@" .relatorio-config-panel .form-group { margin-bottom:12px; }
    .relatorio-config-panel #lstgrupo { width:100% !important; max-width:360px; }
    .relatorio-config-panel #cbxUsuariosAutorizados { width:100% !important; max-width:620px; height:330px !important; }
    .relatorio-config-panel #tsql { width:100% !important; min-height:230px; }
    .relatorio-config-panel #removeimagem { margin-top:6px; }
    .relatorio-geral-complementos { margin:4px -8px 4px !important; }
    .relatorio-geral-card { height:100%; padding:14px; border:1px solid #dfe3e8; border-radius:5px; background:#fafbfc; }
    .relatorio-geral-card > .row,
    .relatorio-geral-card > [class*=""col-lg-""] { margin:0; width:100%; max-width:100%; padding:0; }
    .relatorio-geral-card .row { margin-left:0; margin-right:0; }
    .relatorio-geral-card [class*=""col-lg-""] { max-width:100%; padding-left:0; padding-right:0; }
    .relatorio-geral-complementos > .col-lg-4 .relatorio-geral-card [class*=""col-lg-""] { width:100%; flex:0 0 100%; }
    .relato");
            // callChangefunc reloads the page with a query string built from the values of
            // elements "nome" and "usuariol", joined by ",,", plus the chosen connection type and
            // the ctx value. None of the parts are URL-encoded before concatenation.
            WriteLiteral(@"rio-geral-card #LinkCompartilhavel { width:100%; }
    .relatorio-config-actions { display:flex; align-items:center; gap:8px; margin-top:10px; padding-top:10px; border-top:1px solid #dfe3e8; }
    .relatorio-config-actions #redirecionar { background:#fff; color:#5f6872; border:1px solid #adb5bd; }
    .relatorio-config-actions #btnSalvarConfigDashboard { margin-left:auto; min-width:150px; height:38px; }
    @media(max-width:767px) {
        .relatorio-config-editor { padding:14px 12px; }
        .relatorio-config-tab { padding:11px 10px; }
        .relatorio-config-panel { padding:12px 10px 5px; }
        .relatorio-config-actions { flex-wrap:wrap; }
        .relatorio-config-actions #btnSalvarConfigDashboard { margin-left:0; width:100%; }
    }
</style>

<script type=""text/javascript"">
    function callChangefunc(dlltipo) {
        location.href = '/ConfiguracoesRelatorio?nome=' + snull(document.getElementById('nome')).value + "",,"" + snull(document.getElementById('usuariol')).value + '&vtipoconexao=' + dlltipo + '&ctx=");
#nullable restore
#line 68 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
                                                                                                                                       // Write HTML-encodes ViewBag.ctx as it places it
                                                                                                                                       // inside the single-quoted JavaScript string. A null
                                                                                                                                       // ctx writes nothing, which leaves "&ctx=" empty.
                                                                                                                                       Write(ViewBag.ctx);

#line default
#line hidden
#nullable disable
            // Closes the ctx string literal and the callChangefunc function.
            WriteLiteral("\';\r\n    };\r\n</script>\r\n\r\n\r\n");
#nullable restore
#line 73 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
 // The form posts back with ReturnUrl as a route value and emits an antiforgery token because the
 // antiforgery argument is true. Disposing the using block writes the closing form tag, so the
 // scripts below also end up inside the form. The buttons never submit it natively.
 using (Html.BeginForm("", "", new { ReturnUrl = ViewBag.ReturnUrl }, FormMethod.Post, true, new { @class = "form-signin", role = "form" }))
{

#line default
#line hidden
#nullable disable
            // #Div1 and its single .tile are the anchors for the tab-building script. Each
            // top-level child div of .tile becomes a movable block, so adding a field as a new
            // direct child of .tile places it in the "Geral" panel unless it is listed among the
            // special blocks.
            WriteLiteral(@"    <div id=""Div1"" class=""container-fluid"" runat=""server"">
        <div class=""tile"">
            <div class=""row"">
                <div class=""col-lg-12"">
                    <div class=""form-group"" style=""float: right"">
                        <input type=""button"" class=""btn btn-info"" value=""Visualizar""
                               ID=""redirecionar"" title=""Ao clicar, verifique se o PopUp do navegador esta liberado."" />

                    </div>
                </div>
            </div>

            <div class=""row"">
                <div class=""col-lg-12"">
                    <div class=""page-header"">
                        <div class=""row"">
                            <div class=""col-lg-12"">
                                <h2 class=""mb-3 line-head"">Principais Itens</h2>
                            </div>
                        </div>
                    </div>
                </div>
            </div>

            <div class=""row"">
                <div class=""col-lg-6"">
     ");
            WriteLiteral("               <div class=\"form-group\">\r\n                        <label for=\"idenficacaoNomeProjeto\">Nome do Projeto</label>\r\n");
#nullable restore
#line 109 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
                        // ViewBag is dynamic, so this is a runtime string comparison. Only an
                        // empty string gives the editable input. A null NomeProjeto compares
                        // unequal to "" and falls to the disabled branch.
                        if (ViewBag.NomeProjeto == "")
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <input type=\"text\" id=\"NomeProjeto\" Class=\"form-control\" pattern=\"[a-zA-Z0-9-_]+\"");
            // The value attribute has a single dynamic part. If ViewBag.NomeProjeto is null, the
            // whole value attribute is omitted rather than written empty. Otherwise the value is
            // HTML-encoded.
            BeginWriteAttribute("value", " value=\"", 4744, "\"", 4772, 1);
#nullable restore
#line 110 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
WriteAttributeValue("", 4752, ViewBag.NomeProjeto, 4752, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" placeholder=\"Informe o nome do projeto\" />\r\n");
#nullable restore
#line 111 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
                        }
                        else
                        {

#line default
#line hidden
#nullable disable
            // Disabled only blocks typing and native form posting. The AJAX handlers read
            // document.getElementById('NomeProjeto').value directly, so the server-supplied name
            // is still sent for upload, image removal and save.
            WriteLiteral("                            <input type=\"text\" id=\"NomeProjeto\" Class=\"form-control\" disabled=\"disabled\" pattern=\"[a-zA-Z0-9-_]+\"");
            BeginWriteAttribute("value", " value=\"", 5033, "\"", 5061, 1);
#nullable restore
#line 112 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
WriteAttributeValue("", 5041, ViewBag.NomeProjeto, 5041, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" placeholder=\"Informe o nome do projeto\" />\r\n");
#nullable restore
#line 113 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
                        }

#line default
#line hidden
#nullable disable
            // The pattern attributes take effect only in browser validation on a native submit.
            // Because saving reads .value through AJAX, values outside [a-zA-Z0-9-_] still reach
            // the server unchanged.
            WriteLiteral("                        <small class=\"form-text text-muted\">Usado para identificação interna do projeto (id).</small>\r\n                        <label for=\"quem\" id=\"quem\" runat=\"server\" style=\"color:green\"></label>\r\n                    </div>\r\n                </div>\r\n                <div class=\"col-lg-6\">\r\n                    <div class=\"form-group\">\r\n                        <label for=\"idenficacaoNomeAmigavelProjeto\">Nome Amigável</label>\r\n                        <input type=\"text\" id=\"amigavel\" Class=\"form-control\" pattern=\"[a-zA-Z0-9-_]+\"");
            BeginWriteAttribute("value", " value=\"", 5681, "\"", 5706, 1);
#nullable restore
#line 119 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
// Same single-value attribute rule as NomeProjeto: a null ViewBag.amigavel drops the value
// attribute, and any other value is HTML-encoded.
WriteAttributeValue("", 5689, ViewBag.amigavel, 5689, 17, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" placeholder=\"Informe o nome amigável do projeto\" />\r\n                        <small class=\"form-text text-muted\">Nome mostrado ao usuário no Menu.</small>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n\r\n            <div class=\"row\">\r\n                <div class=\"col-lg-4\">\r\n                    <div class=\"form-group\">\r\n                        <label for=\"descGrupo\">Grupo</label>\r\n                        ");
#nullable restore
#line 127 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
                   // The cast throws at render time if ViewBag.lstgrupo holds something that is
                   // not an IEnumerable<SelectListItem>. The select gets id and name "lstgrupo",
                   // which the save handler can reach through the "campos" list.
                   Write(Html.DropDownList("lstgrupo", (IEnumerable<SelectListItem>)ViewBag.lstgrupo, new { @class = "form-control", @style = "width:150px;" }));

#line default
#line hidden
#nullable disable
            // The ordem field's pattern limits browser validation to digits, and its placeholder
            // marks the value as optional. Like the others, it is sent by reading .value directly.
            WriteLiteral("\r\n                        <small class=\"form-text text-muted\">Exemplo: Vendas, Financeiro, Dashboard, BI, Gerencial.</small>\r\n                    </div>\r\n                </div>\r\n                <div class=\"col-lg-4\">\r\n                    <div class=\"form-group\">\r\n                        <label for=\"descOrdemProjeto\">Ordem Projeto</label>\r\n                        <input type=\"text\" id=\"ordem\" Class=\"form-control\" pattern=\"[0-9]+\"");
            BeginWriteAttribute("value", " value=\"", 6707, "\"", 6729, 1);
#nullable restore
#line 132 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
// A null ViewBag.ordem omits the value attribute, so the input starts empty and shows its
// placeholder.
WriteAttributeValue("", 6715, ViewBag.ordem, 6715, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // The row holding btnTV_Click becomes the share block. The script moves it into the
            // wider (col-lg-8) card in the "Geral" panel, and the link returned by the server is
            // written into #LinkCompartilhavel.
            WriteLiteral(" placeholder=\"Informe a ordem no menu (opcional)\" />\r\n                        <small class=\"form-text text-muted\">Informe a ordem de exibição. Exemplo: 2</small>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n\r\n            <div class=\"row\">\r\n                <div class=\"col-lg-5\">\r\n                    <div class=\"form-group\">\r\n                        <label for=\"descGrupo\">Gerar Link Compartilhável</label>\r\n                        <input type=\"button\" id=\"btnTV_Click\" name=\"btnTV_Click\" value=\"Gerar Link\" class=\"btn btn-sm btn-secondary\" width=\"200\" />\r\n                    </div>\r\n                </div>\r\n                <div class=\"col-lg-7\">\r\n                    <label for=\"descGrupo\">Link Gerado</label>\r\n                    <input type=\"text\" id=\"LinkCompartilhavel\" Class=\"form-control\" />\r\n                    <small class=\"form-text text-muted\">Copie, altere a \'suaurl\' e compartilhe em TVs ou na Web.</small>\r\n                </div>\r\n            </div>\r\n\r\n            <div class=\"col");
            // This col-lg-6 sits directly under .tile, so it becomes blocoImagemRelatorio and is
            // moved into the narrow (col-lg-4) card. The relatorio-geral-card rules then stretch
            // its nested columns to full width.
            WriteLiteral(@"-lg-6"">
                <div class=""row"">
                    <div class=""col-lg-8"">
                        <label for=""descGrupo"">Imagem do Projeto</label>
                        <div class=""row"">
                            <div class=""col-lg-8"">
                                <div class=""form-group"">
                                    <input type=""file"" id=""logo"" name=""logo"" />
                                    <input type=""button"" id=""btnlogo"" name=""btnlogo"" value=""Upload"" class=""btn btn-sm btn-secondary"" width=""200"" />
                                    <small class=""form-text text-muted"">Imagem para o projeto.</small>
                                    <br />
                                    <input type=""button"" id=""removeimagem"" name=""removeimagem"" value=""Remover Imagem"" class=""btn btn-sm btn-secondary"" width=""200"" />
                                </div>
                            </div>
                        </div>
                    </div>
                </div>
    ");
            WriteLiteral(@"        </div>
            <div class=""row"">
                <div class=""col-lg-6"">
                    <div class=""form-group"">
                        <label class=""font-weight-bold"">Usuários Autorizados</label>
                        ");
#nullable restore
#line 189 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
                   // The "as" cast yields null rather than throwing when
                   // ViewBag.cbxUsuariosAutorizados is not a MultiSelectList. ListBox renders a
                   // select with the multiple attribute, and the save handler joins its selected
                   // option values with commas.
                   Write(Html.ListBox("cbxUsuariosAutorizados", ViewBag.cbxUsuariosAutorizados as MultiSelectList,
                                        new { @class = "form-control", @style = "height:250px;width:400px" }));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </div>
                </div>
            </div>

            <div class=""row"">
                <div class=""col-lg-6"">
                    <div class=""row"">
                        <div class=""col-lg-6"">
                            <div class=""form-group"">
                                <label>Duplicar Projeto</label>
                                <label for=""descGrupo"">Nome para duplicar:</label>
                                <input type=""text"" ID=""nomeduplicar"" CssClass=""form-control"" />
                                <small class=""form-text text-muted"">Todas configurações são duplicadas.</small>
                            </div>
                        </div>
                        <div class=""col-lg-6"">
                            <div class=""form-group"">
                                <label>Empresa para duplicar</label>
                                ");
#nullable restore
#line 210 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
                           // The company list is later wrapped by select2. Its plain .value is
                           // read by the duplicate handler and sent as the first half of
                           // "empresa||nome".
                           Write(Html.DropDownList("dempresa", (IEnumerable<SelectListItem>)ViewBag.dempresa, new { @class = "form-control", @Style = "200px" }));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                            </div>
                        </div>
                    </div>
                    <div class=""row"">
                        <div class=""col-lg-12"">
                            <div class=""form-group"">
                                <input type=""button"" id=""btnduplicar"" name=""btnduplicar"" value=""Duplicar"" class=""btn btn-sm btn-secondary"" width=""200"" />
                            </div>
                        </div>
                    </div>
                </div>
                <div class=""col-lg-6"">
                    <label>Informações de Log</label>
                    <div class=""row"">
                        <div class=""col-lg-6"">
                            <div class=""form-group"">
                                ");
#nullable restore
#line 226 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
                           // The selected value here is the identifier that both log buttons use:
                           // as the "nome" query parameter when opening the log, and as "cenario"
                           // when clearing it.
                           Write(Html.DropDownList("ddlUsuarioLog", (IEnumerable<SelectListItem>)ViewBag.ddlUsuarioLog, new { @class = "form-control", @Style = "200px" }));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                <small class=""form-text text-muted"">Escolha o usuário desejado para ver o log.</small>
                            </div>
                        </div>
                        <div class=""col-lg-3"">
                            <div class=""form-group"">
                                <input type=""button"" id=""btnmostrarlog"" name=""btnmostrarlog"" value=""Mostrar log"" class=""btn btn-sm btn-secondary"" width=""200"" />
                            </div>
                        </div>
                        <div class=""col-lg-3"">
                            <div class=""form-group"">
                                <input type=""button"" id=""btnlimparlog"" name=""btnlimparlog"" value=""Limpar log"" class=""btn btn-sm btn-secondary"" width=""200"" />
                            </div>
                        </div>
                    </div>
                </div>
                <div class=""col-lg-6"">
                    <label for=""descOrdemProjeto"">Link completo para acesso de im");
            // This "links" field, the duplicate controls, the log controls and the query textarea
            // are all inside the row that contains #btnduplicar. That whole row therefore moves
            // into the "Dados e manutenção" panel as one block.
            WriteLiteral("agens:</label>\r\n                    <input type=\"text\" id=\"links\" Class=\"form-control\"");
            BeginWriteAttribute("value", " value=\"", 12261, "\"", 12283, 1);
#nullable restore
#line 250 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
// A null ViewBag.links omits the value attribute. The expected format is a comma-separated list of
// URLs, as the hint text below shows.
WriteAttributeValue("", 12269, ViewBag.links, 12269, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                    <small class=\"form-text text-muted\">entre virgulas, exemplo: https://www.bi-portal.example,https://nuvem.bi-portal.example</small>\r\n                </div>\r\n                <div class=\"col-lg-12\">\r\n                    <p></p>\r\n                    <label class=\"mb-3 line-head\">Query (ODBC)</label>\r\n                    ");
#nullable restore
#line 256 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
               // TextArea HTML-encodes the query text as element content, so the browser shows the
               // raw SQL. The save handler sends this value in its own "tsql" JSON property, not
               // inside the "$$"-joined "dados" string.
               Write(Html.TextArea("tsql", (string)ViewBag.tsql, new { @name = "tsql", @class = "form-control", @row = "10", @Id = "tsql", @Style = "width:700" }));

#line default
#line hidden
#nullable disable
            // The save button's row is kept out of every panel. Only the button itself is detached
            // into the action bar, and the row left behind is discarded.
            WriteLiteral(@"
                </div>
            </div>
            <div class=""row"">
                <div class=""col-lg-6"">
                    <input type=""button"" class=""btn btn-primary"" value=""Salvar"" id=""btnSalvarConfigDashboard"" />
                </div>
            </div>
        </div>

    </div>
");
            // "campos" holds a comma-separated list of element ids. Saving reads each listed
            // element's value in that order, so the server's expected field order is set by this
            // list, not by the page layout.
            WriteLiteral("    <input id=\"campos\" type=\"hidden\"");
            BeginWriteAttribute("value", " value=\"", 13102, "\"", 13126, 1);
#nullable restore
#line 267 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
// ViewBag?.Campos is written HTML-encoded. If it is null, the value attribute is omitted, and
// "campos" then reads as "" in the browser, which makes the save button do nothing.
WriteAttributeValue("", 13110, ViewBag?.Campos, 13110, 16, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n    <input id=\"ccheck\" type=\"hidden\"");
            BeginWriteAttribute("value", " value=\"", 13168, "\"", 13192, 1);
#nullable restore
#line 268 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
WriteAttributeValue("", 13176, ViewBag?.checks, 13176, 16, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // UsuariosAutorizados starts empty and is rebuilt on every save click from the list
            // box selection, then appended as the final "$$" segment.
            WriteLiteral(" />\r\n    <input id=\"UsuariosAutorizados\" type=\"hidden\" />\r\n");
            // tema and hNotificacao are read by the ready handler: tema supplies a theme
            // stylesheet URL, and hNotificacao supplies a message to show. The markup renders them
            // with no value, so they only act if something fills them before the handler runs.
            WriteLiteral("    <input id=\"tema\" type=\"hidden\" runat=\"server\" />\r\n    <input runat=\"server\" id=\"hlempresa\" type=\"hidden\" enableviewstate=\"true\" />\r\n    <input runat=\"server\" id=\"hmodulo\" type=\"hidden\" enableviewstate=\"true\" />\r\n    <input runat=\"server\" id=\"hlogin\" type=\"hidden\" enableviewstate=\"true\" />\r\n    <input runat=\"server\" id=\"hNotificacao\" type=\"hidden\" enableviewstate=\"true\" />\r\n");
            // The hasClass guard makes the tab rebuild run at most once per tile. blocoRelatorio
            // climbs from a selector's match to the ancestor whose parent is the tile, giving the
            // whole top-level block that contains it. If the selector matches nothing, it returns
            // an empty set.
            WriteLiteral(@"    <script type=""text/javascript"">


        $(document).ready(function () {
            var relatorioTile = $(""#Div1 > .tile"").first();
            if (relatorioTile.length && !relatorioTile.hasClass(""relatorio-config-editor"")) {
                function blocoRelatorio(seletor) {
                    return $(seletor).parents().filter(function () { return this.parentElement === relatorioTile[0]; }).first();
                }

                var linhaVisualizar = blocoRelatorio(""#redirecionar"");
                var linhaTitulo = blocoRelatorio("".page-header"");
                var linhaUsuarios = blocoRelatorio(""#cbxUsuariosAutorizados"");
                var linhaDados = blocoRelatorio(""#btnduplicar"");
                var linhaSalvar = blocoRelatorio(""#btnSalvarConfigDashboard"");
                var linhaCompartilhar = blocoRelatorio(""#btnTV_Click"");
                var blocoImagemRelatorio = blocoRelatorio(""#logo"");
                var visualizarRelatorio = $(""#redirecionar"").detach();
                var");
            // The two buttons are detached before the tile is emptied so they survive the move.
            // Every remaining top-level block is then detached at once and kept in blocosRelatorio
            // for redistribution into the new tab sections.
            WriteLiteral(@" salvarRelatorio = $(""#btnSalvarConfigDashboard"").detach();
                var blocosRelatorio = relatorioTile.children().detach();

                relatorioTile.addClass(""relatorio-config-editor"").append(
                    '<div class=""relatorio-config-tabs"" role=""tablist"" aria-label=""Configurações do relatório"">' +
                        '<button type=""button"" class=""relatorio-config-tab active"" data-relatorio-tab=""geral"">Geral</button>' +
                        '<button type=""button"" class=""relatorio-config-tab"" data-relatorio-tab=""usuarios"">Usuários autorizados</button>' +
                        '<button type=""button"" class=""relatorio-config-tab"" data-relatorio-tab=""dados"">Dados e manutenção</button>' +
                    '</div>' +
                    '<section class=""relatorio-config-panel active"" data-relatorio-panel=""geral""></section>' +
                    '<section class=""relatorio-config-panel"" data-relatorio-panel=""usuarios""></section>' +
                    '<section class=""relatorio-conf");
            // Every detached block not named in blocosEspeciais goes to "Geral" in its original
            // order. The visualize, title and save rows are special but are never re-appended, so
            // the title header and the emptied button rows drop out of the page.
            WriteLiteral(@"ig-panel"" data-relatorio-panel=""dados""></section>' +
                    '<div class=""relatorio-config-actions""></div>'
                );

                var blocosEspeciais = $().add(linhaVisualizar).add(linhaTitulo).add(linhaUsuarios).add(linhaDados).add(linhaSalvar)
                    .add(linhaCompartilhar).add(blocoImagemRelatorio);
                $(""[data-relatorio-panel='geral']"").append(blocosRelatorio.not(blocosEspeciais));
                var complementosRelatorio = $('<div class=""row relatorio-geral-complementos""></div>');
                $('<div class=""col-lg-8 mb-2""><div class=""relatorio-geral-card""></div></div>').find('.relatorio-geral-card').append(linhaCompartilhar).end().appendTo(complementosRelatorio);
                $('<div class=""col-lg-4 mb-2""><div class=""relatorio-geral-card""></div></div>').find('.relatorio-geral-card').append(blocoImagemRelatorio).end().appendTo(complementosRelatorio);
                $(""[data-relatorio-panel='geral']"").append(complementosRelatorio);
              ");
            // Users and the data/maintenance row each get their own panel, and the action bar
            // receives Visualizar then Salvar. The click handler activates one tab and the panel
            // whose data-relatorio-panel equals that tab's data-relatorio-tab, so a new tab needs
            // both attributes to match.
            WriteLiteral(@"  $(""[data-relatorio-panel='usuarios']"").append(linhaUsuarios);
                $(""[data-relatorio-panel='dados']"").append(linhaDados);
                $("".relatorio-config-actions"").append(visualizarRelatorio, salvarRelatorio);

                $("".relatorio-config-tab"").on(""click"", function () {
                    var painel = $(this).attr(""data-relatorio-tab"");
                    $("".relatorio-config-tab"").removeClass(""active"").attr(""aria-selected"", ""false"");
                    $(this).addClass(""active"").attr(""aria-selected"", ""true"");
                    $("".relatorio-config-panel"").removeClass(""active"");
                    $(""[data-relatorio-panel='"" + painel + ""']"").addClass(""active"");
                });
            }

            $('.colorpicker').colorpicker({ format: 'rgba' });
            //Armazena o tema escolhido no css no localstorage do navegador.
            if (window.localStorage.armazenaCor != null) {

                // P");
            // A theme URL in localStorage.armazenaCor takes precedence. Only when it is absent
            // does a non-empty #tema value replace the href of #temacss.
            WriteLiteral(@"ega o atributo do link clicado para definir qual será o valor a ser trocado.
                var cssclass = $(this).attr(""href"");

                // Faz a troca do arquivo de css tema
                $(""#temacss"").attr(""href"", window.localStorage.armazenaCor);
            } else {
                if (document.getElementById('tema').value != '') {
                    $(""#temacss"").attr(""href"", document.getElementById('tema').value);
                }
            }

            //Exibe a notificação apropriada
            //(necessário fazer da forma abaixo com hidden pois via codebehind nao esta sendo exibida nesta pagina especificamente)
            if ($(""#hNotificacao"").val() != '') {
                //para sucesso, utiliza esse estilo
                if ($(""#hNotificacao"").val() == 'Salvo com sucesso') {
                    $.notify({
                        message: $(""#hNotificacao"").val(),
                        icon: 'fa fa-check'
                    }, {
                        t");
            // The success style needs an exact match with "Salvo com sucesso", and any other
            // non-empty text shows as a warning. The field is then cleared so the same message is
            // not shown again from its value.
            WriteLiteral(@"ype: ""alert alert-success""
                    });
                }
                //para qualquer outra notificacao, utiliza o estilo abaixo
                else {
                    $.notify({
                        message: $(""#hNotificacao"").val(),
                        icon: 'fa fa-warning'
                    }, {
                        type: ""alert alert-warning""
                    });
                }

            }
            //limpa o hidden notificacao
            if ($(""#hNotificacao"") != null) {
                $(""#hNotificacao"").val('');
            }


        });

        $(""#btnTV_Click"").click(function (e) {
            e.preventDefault();

            $.ajax({
                type: ""POST"",
                url: ""/ConfiguracoesRelatorio/btnTV_Click"",
                contentType: ""application/json; charset=utf-8"",
                dataType: ""json"",
                success: function (e) {
                    $.notify({
                        message: ""L");
            // A successful share-link response must carry a "message" property, which becomes the
            // link text. No error callback is set here, so a failed request leaves the field
            // unchanged.
            WriteLiteral(@"ink gerado com sucesso!"",
                        type: ""alert alert-success""
                    });
                    document.getElementById('LinkCompartilhavel').value = e.message;
                }
            });
        })


        $(""#removeimagem"").click(function (e) {
            e.preventDefault();

            var nome = document.getElementById('NomeProjeto').value;

            $.ajax({
                type: ""POST"",
                url: ""/ConfiguracoesDashboardWeb/Removeimagem?nome="" + nome,
                contentType: false,
                processData: false,
                success: function (retorno) {
                    if (retorno.status == true) {
                        swal({ title: ""Imagem"", text: ""Imagem removida do aplicativo!"", type: ""success"" });
                    }
                    else
                        swal(""Ocorreu um erro! "", retorno.message, ""error"");
                },

                error: function (response) {
                ");
            // The project name goes into the query string without encoding. A response with status
            // true shows success; any other status shows its message as an error.
            WriteLiteral(@"    swal(""Erro"", response.statusText, ""error"");
                }
            });
        })

        $(""#btnduplicar"").click(function (e) {
            e.preventDefault();

            var dempresa = document.getElementById(""dempresa"").value;
            var nome = document.getElementById(""nomeduplicar"").value;

            var data = JSON.stringify({
                dados: dempresa + ""||"" + nome
            });

            $.ajax({
                type: ""POST"",
                url: ""/ConfiguracoesRelatorio/duplicar"",
                data: data,
                contentType: ""application/json; charset=utf-8"",
                dataType: ""json"",
                success: function (retorno) {
                    if (retorno.status == true) {
                        swal({ title: ""Duplicado!"", text: ""Projeto duplicado com sucesso."", type: ""success"" });
                    }
                    else
                        swal(""Ocorreu um erro! "", retorno.message, ""error"");
                ");
            // Uses the same response handling as the duplicate request: status true means success,
            // otherwise the message is shown as an error.
            WriteLiteral(@"},

                error: function (response) {
                    swal(""Erro"", response.statusText, ""error"");
                }
            });
        })

        $(""#btnlogo"").click(function (e) {
            e.preventDefault();

            var files = document.getElementById('logo').files[0];
            var fileUpload = $(""#logo"").get(0);
            var files = fileUpload.files;
            var data = new FormData();

            for (var i = 0; i < files.length; i++) {
                data.append(""File"", files[i]);
            }
            var nome = document.getElementById('NomeProjeto').value;

            $.ajax({
                type: ""POST"",
                url: ""/ConfiguracoesDashboardWeb/UploadLogo?nome="" + nome,
                contentType: false,
                processData: false,
                data: data,
                success: function (retorno) {
                    if (retorno.status == true) {
                        swal({ title: ""Upload"", text: ""Uplo");
            // Upload results follow the same status/message convention as the other AJAX calls.
            WriteLiteral(@"ad efetuado com sucesso!"", type: ""success"" });
                    }
                    else
                        swal(""Ocorreu um erro! "", retorno.message, ""error"");
                },

                error: function (response) {
                    swal(""Erro"", response.statusText, ""error"");
                }
            });
        })

        $(""#btnmostrarlog"").click(function (e) {
            e.preventDefault();

            var id = document.getElementById('ddlUsuarioLog').value;

            window.open(""Mostrarlog?nome="" + id + '&ctx=");
#nullable restore
#line 467 "C:\Desenvolvimento\fenravel-web-nuvem\Views\ConfiguracoesRelatorio\ConfiguracoesRelatorio.cshtml"
                                                                // The log opens in a new window at a URL relative to
                                                                // the current path. ctx is written HTML-encoded
                                                                // inside the single-quoted string, as in
                                                                // callChangefunc.
                                                                Write(ViewBag.ctx);

#line default
#line hidden
#nullable disable
            // The clear request posts {"cenario": id} to a relative "Default/limparlog" URL, so
            // the final address depends on the current page path.
            WriteLiteral(@"', ""_blank"");
        });

        $(""#btnlimparlog"").click(function (e) {
            e.preventDefault();

            var id = document.getElementById('ddlUsuarioLog').value;

            var data = JSON.stringify({
                cenario: id
            });

            $.ajax({
                type: ""POST"",
                url: ""Default/limparlog"",
                contentType: ""application/json; charset=utf-8"",
                data: data,
                dataType: ""json"",
                success: function (e) {
                    if (e.status == true) {
                        swal({ title: ""Limpo!"", text: ""Log limpo com sucesso!"", type: ""success"" })
                    } else
                        swal(""Ocorreu um erro! "", e.message, ""error"");
                }
            });
        });




        $('#ddlNomeEmpresa').select2();
        $('#grupo').select2();
        $('#dempresa').select2();

        //validar drop down empresa, que deve estar preenchido para sal");
            // Selected users are joined with commas and no trailing separator. For example,
            // selecting "ana" and "rui" stores "ana,rui". An empty selection stores "", which
            // still becomes an empty last segment of "dados".
            WriteLiteral(@"var algo na tela
        $(""#btnSalvarConfigDashboard"").click(function (e) {
            e.preventDefault();

            var sel = document.getElementById(""cbxUsuariosAutorizados"");
            var listLength = sel.options.length;
            document.getElementById(""UsuariosAutorizados"").value = """";
            for (var i = 0; i < listLength; i++) {
                if (sel.options[i].selected) {
                    if (document.getElementById(""UsuariosAutorizados"").value != """") document.getElementById(""UsuariosAutorizados"").value = document.getElementById(""UsuariosAutorizados"").value + "","";
                    document.getElementById(""UsuariosAutorizados"").value = document.getElementById(""UsuariosAutorizados"").value + sel.options[i].value;
                }
            }
            
            var vc = document.getElementById('campos').value;
            //var vch = document.getElementById('ccheck').value;
            if (vc != """") {
                var vars = vc.split("","");
            ");
            // Values are joined with "$$" in "campos" order, and the separator is appended before
            // each element is looked up. If an id is missing, the .value access throws and the
            // catch leaves that slot empty, so positions stay aligned. For example, with
            // "amigavel,x,ordem" where x is absent, values "Vendas" and "2", and users "ana", the
            // result is "Vendas$$$$2$$ana".
            WriteLiteral(@"    var json = '';
                for (var i = 0; i < vars.length; i++) {
                    try {
                        if (i > 0) json = json + '$$';
                        json = json + document.getElementById(vars[i]).value;                        
                    } catch {
                        debugger;
                    }
                }
                
                json = json + '$$' + document.getElementById(""UsuariosAutorizados"").value;

                var data = JSON.stringify({
                    dados: json,
                    tsql: document.getElementById('tsql').value,
                });
                debugger;
                $.ajax({
                    type: ""POST"",
                    url: ""/ConfiguracoesRelatorio/Salvar"",
                    data: data,
                    contentType: ""application/json; charset=utf-8"",
                    dataType: ""json"",
                    success: function (retorno) {
                        if (retorno");
            // All requests reach this branch only when "campos" was non-empty. Success needs
            // status true, a logical failure shows the server message, and an HTTP failure shows
            // the status text.
            WriteLiteral(@".status == true) {
                            swal({ title: ""Salva!"", text: ""Dados salvos com sucesso."", type: ""success"" });
                        }
                        else
                            swal(""Ocorreu um erro! "", retorno.message, ""error"");
                    },

                    error: function (response) {
                        swal(""Erro"", response.statusText, ""error"");
                    }
                });

            }
        });

        //chama a função que pega querystring caso houver
        window.onload = queryString(""tipoApp"");

        //função para pegar a querystring do nome do projeto, caso tenha sido criado na pagina aplicativos.
        function queryString(parameter) {
            var loc = location.search.substring(1, location.search.length);
            var param_value = false;
            var params = loc.split(""&"");
            for (i = 0; i < params.length; i++) {
                param_name = params[i].substring(0, params[i].index");
            // The last matching parameter wins. An absent parameter, or one with an empty value,
            // leaves NomeProjeto untouched because param_value stays falsy. For example,
            // "?tipoApp=Vendas" sets NomeProjeto to "Vendas".
            WriteLiteral(@"Of('='));
                if (param_name == parameter) {
                    param_value = params[i].substring(params[i].indexOf('=') + 1)
                }
            }
            if (param_value) {
                //  atribuindo o nome do projeto criado na pagina aplicativos para o text do projeto.
                document.getElementById('NomeProjeto').value = param_value;
            }
            else {
                return false;
            }
        }


    </script>
");
}
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view activator fills this injected property before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        /// <summary>
        /// Injected URL helper available to the page. It is set through dependency injection rather
        /// than by page code.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        /// <summary>
        /// Injected helper for invoking view components. Like the other injected properties, it is
        /// set before rendering.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        /// <summary>
        /// Injected JSON helper for serializing values into the page.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        /// <summary>
        /// Html backs every helper call in this page: BeginForm, DropDownList, ListBox and
        /// TextArea. It must be set before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
