/*
 * Renders the HTML form for creating or editing a user as a Razor page with a dynamic model,
 * writing markup in document order from the model and several ViewBag entries. TipoAutenticacao,
 * mostrarFundosUsuario and TextoImagemCaptcha decide which optional sections appear, and each
 * drop-down takes its options from the ViewBag entry that has the same name as its field. When
 * fund display is on, the fund and cota rows loaded for Model.IdUsuario become a grouped
 * multiselect. If that list has rows, a jQuery script makes each fund's "Todas as Cotas" option
 * and its cotas exclusive, and copies the rows in ViewBag.Permissoes into three JavaScript arrays.
 * The local ultimoFundo is shared by the option loop and the permission loop, and it is reset to
 * null between them. A null model is treated as a new user: the id row is left out and neither
 * fund list gets any options.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Usuarios_CriarOuEditar), @"mvc.1.0.view", @"/Views/Usuarios/CriarOuEditar.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using System.Collections.Generic;
    using System.Linq;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    #line hidden
    #nullable restore
#nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"3eecff2c98d767cab3024a100c09854ebcdfeb63320bfebe1aa40f6c467506b0", @"/Views/Usuarios/CriarOuEditar.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Views/Usuarios/CriarOuEditar.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Usuarios_CriarOuEditar : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page in a single top-to-bottom pass. Markup passed to WriteLiteral goes out
        /// unencoded, while values passed to Write are HTML-encoded unless they are wrapped in
        /// Html.Raw. Nothing here is awaited, so the task completes synchronously.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 2 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 3 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
 // With a null model the IdUsuario label and editor are skipped, so a create form carries no id
 // field. All the sections below are still written.
 if (Model != null)
#line default
#line hidden
#nullable disable
            {
                WriteLiteral("    <dt>");
#nullable restore
#line 4 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 4 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
  Write(Html.Label("IdUsuario"));

#line default
#line hidden
#nullable disable
                WriteLiteral("</dt>\r\n    <dd>");
#nullable restore
#line 5 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 5 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
    // Html.Editor chooses its template from the value found under IdUsuario in ViewData or the
    // model. It does not use a property declared on a static type, because the page model is
    // dynamic.
    Write(Html.Editor("IdUsuario"));

#line default
#line hidden
#nullable disable
                WriteLiteral("</dd>\r\n");
#nullable restore
#line 7 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 7 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
}

#line default
#line hidden
#nullable disable
            // From here on, the name and email rows are written for both create and edit, and each
            // is bound by its string name.
            WriteLiteral("<dt>");
#nullable restore
#line 9 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 9 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
Write(Html.Label("Nome_Usuario"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n<dd>");
#nullable restore
#line 10 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 10 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
 Write(Html.Editor("Nome_Usuario"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n\r\n<dt>");
#nullable restore
#line 12 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 12 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
Write(Html.Label("Email"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n<dd>");
#nullable restore
#line 13 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 13 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
 Write(Html.Editor("Email"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n\r\n <dt>");
#nullable restore
#line 15 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 15 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
 Write(Html.Label("IdNotificacaoEmail"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n<dd>\r\n");
#nullable restore
#line 18 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 18 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line default
#line hidden
#nullable disable
            WriteLiteral("    ");
#nullable restore
#line 19 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// The options come from ViewBag.IdNotificacaoEmail, cast to IEnumerable<SelectListItem>. The
// anonymous object becomes an inline style attribute that stretches the select to full width.
Write(Html.DropDownList("IdNotificacaoEmail", (IEnumerable<SelectListItem>)ViewBag.IdNotificacaoEmail, new { style = "width: 100%" }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n</dd>\r\n<dt>");
#nullable restore
#line 21 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 21 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
Write(Html.Label("Senha"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n<dd>");
#nullable restore
#line 22 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 22 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
 // Html.Password is called without a value, so the stored password is not written back into the
 // page when a user is edited. The field posts only what is typed.
 Write(Html.Password("Senha"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n<dt>");
#nullable restore
#line 23 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 23 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
 Write(Html.Label("Perfil"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n<dd>\r\n");
#nullable restore
#line 25 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 25 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line default
#line hidden
#nullable disable
            WriteLiteral("    ");
#nullable restore
#line 26 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// Same pattern as the notification drop-down, with the profile options read from ViewBag.Perfil.
Write(Html.DropDownList("Perfil", (IEnumerable<SelectListItem>)ViewBag.Perfil, new { style = "width: 100%" }));

#line default
#line hidden
#nullable disable
            // Opens the permissions block. The legend link calls the page's
            // reverterUsuarioImportado script function when clicked, and its href points at the
            // Relatorios anchor.
            WriteLiteral("\r\n</dd>\r\n\r\n\r\n\r\n<dt>Permissões:</dt>\r\n<dd>\r\n    <fieldset>\r\n        <legend>\r\n            <a id=\"reverterUsuario\" href=\"#Relatorios\" onclick=\"reverterUsuarioImportado()\">Reverter para os valores do Usuário importado</a>\r\n        </legend>\r\n        <fieldset>\r\n");
#nullable restore
#line 36 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 36 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line default
#line hidden
#nullable disable
            WriteLiteral("         ");
#nullable restore
#line 37 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// Renders the Visibilidades partial inline at this point, inside the nested fieldset, using the
// current view data.
Write(Html.Partial("Visibilidades"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n        </fieldset>\r\n    </fieldset>\r\n</dd>\r\n\r\n\r\n\r\n");
#nullable restore
#line 43 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
 // The cast needs ViewBag.TipoAutenticacao to hold an integer; a null value makes the runtime
 // binder throw before any branch runs. Only 1, 2 and 3 produce rows, and each case repeats the
 // same sync-date and deletion rows behind its own ViewBag flag.
 switch ((int)ViewBag.TipoAutenticacao)
{
    // Authentication type 1. Its rows are written only when ViewBag.AtualizarAutenticacaoAD equals
    // 1.
    case 1:
        if (ViewBag.AtualizarAutenticacaoAD == 1)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <dt");
            // The style attribute is built in pieces so that the expression below supplies its
            // value between the opening and closing quotes.
            BeginWriteAttribute("style", " style=\"", 1307, "\"", 1427, 1);
#nullable restore
#line 47 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// Inside case 1 the test TipoAutenticacao == 1 always holds, so this sync-date row is written
// visible and the hidden branch is not reached.
WriteAttributeValue("", 1315, ViewBag.TipoAutenticacao == 1 ? "visibility: visible;": "visibility: hidden; height: 0px", 1315, 112, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Sincronizado em: ");
#nullable restore
#line 47 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                                                                                                                                 // Write HTML-encodes the sync date. A null value
                                                                                                                                                 // writes nothing and leaves just the "Sincronizado
                                                                                                                                                 // em: " text.
                                                                                                                                                 Write(ViewBag.DataUltimaSincronizacaoAD);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n\r\n            <dt");
            BeginWriteAttribute("style", " style=\"", 1538, "\"", 1703, 1);
#nullable restore
#line 49 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// This row becomes visible only when a deletion date is present. Otherwise it is written with
// visibility hidden and zero height, so it still takes part in the markup but does not show.
WriteAttributeValue("", 1546, ViewBag.TipoAutenticacao == 1 && ViewBag.DataExclusaoUsuarioBI != null ? "visibility: visible;" : "visibility: hidden; height: 0px", 1546, 157, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // The checkbox tag is left open here so that the test below can append checked before
            // the closing bracket. Because the box is disabled, browsers leave it out of the form
            // post.
            WriteLiteral(">\r\n                <input type=\"checkbox\" name=\"Excluido\" id=\"Excluido\" value=\"true\" disabled=\"disabled\" style=\"pointer-events: none; cursor: default;\"\r\n");
#nullable restore
#line 51 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 51 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                           
                            // Within case 1 the type test is always true, so the box is marked
                            // checked exactly when DataExclusaoUsuarioBI is not null. This matches
                            // the visibility rule of the enclosing row.
                            if ((int)ViewBag.TipoAutenticacao == 1 && ViewBag.DataExclusaoUsuarioBI != null)
                            {
                                WriteLiteral(" checked=\"checked\"");
                            }
                            WriteLiteral(">\r\n");

#line default
#line hidden
#nullable disable
            // Write HTML-encodes the deletion date after the label text. When the date is null the
            // text stays but no date follows, and the row is hidden anyway.
            WriteLiteral("                    Excluído do sistema em: ");
#nullable restore
#line 56 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                              Write(ViewBag.DataExclusaoUsuarioBI);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n");
#nullable restore
#line 57 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line default
#line hidden
#nullable disable
            WriteLiteral("        <dt>");
#nullable restore
#line 58 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 58 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
        // The Excluido label is written as its own dt after the deletion row, inside the same flag
        // check.
        Write(Html.Label("Excluido"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n");
#nullable restore
#line 59 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
        }

        break;
    // Authentication type 2 repeats the case 1 rows, gated by ViewBag.AutenticacaoGoogle equal to
    // 1.
    case 2:
#line default
#line hidden
#nullable disable
#nullable restore
#line 62 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 63 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
        if (ViewBag.AutenticacaoGoogle == 1)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <dt");
            BeginWriteAttribute("style", " style=\"", 2235, "\"", 2355, 1);
#nullable restore
#line 64 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// The type test is always true inside case 2, so the sync-date row is visible whenever this block
// runs.
WriteAttributeValue("", 2243, ViewBag.TipoAutenticacao == 2 ? "visibility: visible;": "visibility: hidden; height: 0px", 2243, 112, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Sincronizado em: ");
#nullable restore
#line 64 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                                                                                                                                 // This case also reads
                                                                                                                                                 // ViewBag.DataUltimaSincronizacaoAD for its sync
                                                                                                                                                 // date.
                                                                                                                                                 Write(ViewBag.DataUltimaSincronizacaoAD);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</dt>

            <dt");
            BeginWriteAttribute("style", " style=\"", 2466, "\"", 2631, 1);
#nullable restore
#line 66 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// As in case 1, the deletion row shows only when DataExclusaoUsuarioBI is not null.
WriteAttributeValue("", 2474, ViewBag.TipoAutenticacao == 2 && ViewBag.DataExclusaoUsuarioBI != null ? "visibility: visible;" : "visibility: hidden; height: 0px", 2474, 157, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                <input type=\"checkbox\" name=\"Excluido\" id=\"Excluido\" value=\"true\" disabled=\"disabled\" style=\"pointer-events: none; cursor: default\"\r\n");
#nullable restore
#line 68 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 68 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                           
                            // Checks the disabled box under the same condition that makes its row
                            // visible.
                            if ((int)ViewBag.TipoAutenticacao == 2 && ViewBag.DataExclusaoUsuarioBI != null)
                            {
                                WriteLiteral(" checked=\"checked\"");
                            }
                            WriteLiteral(">\r\n");

#line default
#line hidden
#nullable disable
            WriteLiteral("                    Excluído do sistema em: ");
#nullable restore
#line 73 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                              Write(ViewBag.DataExclusaoUsuarioBI);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n");
#nullable restore
#line 74 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line default
#line hidden
#nullable disable
            WriteLiteral("        <dt>");
#nullable restore
#line 75 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 75 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
        Write(Html.Label("Excluido"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n");
#nullable restore
#line 76 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
        }

        break;
    // Authentication type 3 repeats the same rows, gated by ViewBag.AutenticacaoOpenID equal to 1.
    case 3:
#line default
#line hidden
#nullable disable
#nullable restore
#line 79 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 80 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
        if (ViewBag.AutenticacaoOpenID == 1)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <dt");
            BeginWriteAttribute("style", " style=\"", 3162, "\"", 3282, 1);
#nullable restore
#line 81 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// The type test is always true inside case 3, so the sync-date row is visible here as well.
WriteAttributeValue("", 3170, ViewBag.TipoAutenticacao == 3 ? "visibility: visible;": "visibility: hidden; height: 0px", 3170, 112, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Sincronizado em: ");
#nullable restore
#line 81 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                                                                                                                                 Write(ViewBag.DataUltimaSincronizacaoAD);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</dt>

            <dt");
            BeginWriteAttribute("style", " style=\"", 3393, "\"", 3558, 1);
#nullable restore
#line 83 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// Visible only when a deletion date exists; otherwise the row is written with visibility hidden
// and zero height.
WriteAttributeValue("", 3401, ViewBag.TipoAutenticacao == 3 && ViewBag.DataExclusaoUsuarioBI != null ? "visibility: visible;" : "visibility: hidden; height: 0px", 3401, 157, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                <input type=\"checkbox\" name=\"Excluido\" id=\"Excluido\" value=\"true\" disabled=\"disabled\" style=\"pointer-events: none; cursor: default;\"\r\n");
#nullable restore
#line 85 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 85 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                           
                            // Adds checked under the same condition that makes the deletion row
                            // visible.
                            if ((int)ViewBag.TipoAutenticacao == 3 && ViewBag.DataExclusaoUsuarioBI != null)
                            {
                                WriteLiteral(" checked=\"checked\"");
                            }
                            WriteLiteral(">\r\n");

#line default
#line hidden
#nullable disable
            WriteLiteral("                    Excluído do sistema em: ");
#nullable restore
#line 90 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                              Write(ViewBag.DataExclusaoUsuarioBI);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n");
#nullable restore
#line 91 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line default
#line hidden
#nullable disable
            WriteLiteral("        <dt>");
#nullable restore
#line 92 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 92 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
        Write(Html.Label("Excluido"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n");
#nullable restore
#line 93 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
        }

        // Any authentication type other than 1, 2 or 3 falls through the switch without writing
        // sync or deletion rows.
        break;
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n");
#nullable restore
#line 98 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 99 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// ViewBag.mostrarFundosUsuario is evaluated as a bool through the runtime binder, so it must hold
// a boolean. When it is false, neither the fund multiselect nor its script is written.
if (ViewBag.mostrarFundosUsuario)
{

#line default
#line hidden
#nullable disable
            // The container holds a multiselect named selectFundosECotas, so every option the user
            // selects is posted under that name.
            WriteLiteral(@"    <div id=""divfundos"" style="" width: 98%; margin-left: 10px;"">
        <div class=""titulo-categoria"">
            Fundos que o usuário pode visualizar:
        </div>
        <div id=""selectusuariofundos"">
            <select id=""selectFundosECotas"" name=""selectFundosECotas"" multiple=""multiple"">
");
#nullable restore
#line 106 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                
                    // ultimoFundo holds the fund id of the previous row, and ultimoFundoGrupo
                    // holds the fund id of the last optgroup opened. Both start at null so that
                    // the first row always opens a group.
                    decimal? ultimoFundo = null;
                    decimal? ultimoFundoGrupo = null;

                    IEnumerable<dynamic> selectListFundos = new List<dynamic>();
                    // When a model is present, this list replaces the empty list created above. It
                    // is also reused further down to decide whether the multiselect script is
                    // emitted at all.
                    if (Model != null)
                        selectListFundos = (new LayoutBIManager()).ObterFundoCotaListPorUsuario(Model.IdUsuario);


#line default
#line hidden
#nullable disable

#nullable restore
#line 113 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                     // Each element of the dynamic list is converted to FundoCotaModel as the loop
                     // reads it. An empty list writes no options, and then the multiselect script
                     // below is not emitted.
                     foreach (FundoCotaModel fundo in selectListFundos)
                    {
                        // Both trackers are set to the same fund id on the row that opens a group,
                        // so in practice this test asks whether this row's fund differs from the
                        // previous row's. Example with rows (fund 10, cota 1), (10, 2), (20, 5):
                        // row one opens group 10, row two skips this block, and row three opens
                        // group 20. A fund's rows must be adjacent; a fund that returns after
                        // another fund gets a second group.
                        if (
                            (ultimoFundo == null || ultimoFundo != fundo.ID_FUNDO) &&
                            (ultimoFundoGrupo == null || ultimoFundoGrupo != fundo.ID_FUNDO)
                        )
                        {

#line default
#line hidden
#nullable disable

#nullable restore
#line 119 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                       // Html.Raw writes the string without encoding, so the fund description is
                       // passed through HtmlEncoder.Encode first, with null turned into an empty
                       // string. The group id is optFundoID_ followed by the fund id.
                       Write(Html.Raw("<optgroup label='" + HtmlEncoder.Encode(fundo.STR_DESC_FUNDO ?? string.Empty) + "' id='optFundoID_" + fundo.ID_FUNDO + "'>"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 120 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                       ultimoFundoGrupo = fundo.ID_FUNDO;

                        }

                        // True only on the first row of each fund. That row writes the fund-wide
                        // option before its cota; later rows of the same fund take the else branch
                        // and write only their cota.
                        if (ultimoFundo != fundo.ID_FUNDO)
                        {
                            ultimoFundo = fundo.ID_FUNDO;
                            

#line default
#line hidden
#nullable disable

#nullable restore
#line 125 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 126 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                            // The fund-wide option is written only when the first row of the fund
                            // has a cota id. The cota option below it is written in either case.
                            if (fundo.ID_COTA != null)
                            {
                                

#line default
#line hidden
#nullable disable

#nullable restore
#line 128 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                           // This is the "Todas as Cotas" entry. It has value 0, the marker
                           // data-isfundo, and the id idFundoEscolhido_ followed by the fund id.
                           // The client script looks it up by that id, and it skips options that
                           // have data-isfundo when it walks the cotas.
                           Write(Html.Raw("    <option id='idFundoEscolhido_" + fundo.ID_FUNDO + "' data-idfundo='" + fundo.ID_FUNDO + "' data-isfundo='true'  value='0' >Todas as Cotas</option>"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 129 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                            }
#line default
#line hidden
#nullable disable

#nullable restore
#line 130 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                           // The cota option gets the id IDCota_ followed by the cota id, and its
                           // value is also the cota id. The client script uses that id to select
                           // or deselect the cota. data-idfundo ties the option to its fund, and
                           // the short cota name is encoded before it is written raw.
                           Write(Html.Raw(
                                             "    <option id='IDCota_" + fundo.ID_COTA + "' " +
                                             "            data-idfundo='" + fundo.ID_FUNDO + "' " +
                                             "            value='" + fundo.ID_COTA + "'> " +
                                             "    " + HtmlEncoder.Encode(fundo.NOME_RED_COTA ?? string.Empty) + " " +
                                             "</option>"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 136 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                        }
                        else
                        {

#line default
#line hidden
#nullable disable

#nullable restore
#line 139 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                       // Writes a later cota row of the current fund, with the same markup and
                       // encoding as the first cota of the fund.
                       Write(Html.Raw(
                                            "    <option id='IDCota_" + fundo.ID_COTA + "' " +
                                            "            data-idfundo='" + fundo.ID_FUNDO + "' " +
                                            "            value='" + fundo.ID_COTA + "'> " +
                                            "    " + HtmlEncoder.Encode(fundo.NOME_RED_COTA ?? string.Empty) + " " +
                                            "</option>"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 145 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                        }
                    }
                

#line default
#line hidden
#nullable disable
            // Closes the select and starts a jQuery ready handler. The handler's first statement
            // only selects the element; the plugin call below is appended only when there are
            // options.
            WriteLiteral("            </select>\r\n            <script>\r\n                $(document).ready(f" +
"unction () {\r\n                    $(\"#selectFundosECotas\")\r\n");
#nullable restore
#line 152 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 152 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                     // The multiselect setup and the permission arrays are written only when the
                     // fund list has at least one row. With an empty list the handler body holds
                     // nothing but the bare selector.
                     if (selectListFundos != null && selectListFundos.Any())
                    {

#line default
#line hidden
#nullable disable
            // Sets up the multiselect, including a select-all entry. The onChange handler loops
            // over the cota options (those without data-isfundo) of the fund that was changed.
            // Checking the 0 entry deselects those cotas, and checking a cota deselects the fund's
            // 0 entry. Unchecking a cota reselects the 0 entry only if no other cota of that fund
            // remains selected. Unchecking the 0 entry reselects every cota of the fund.
            WriteLiteral(@"                        $(""#selectFundosECotas"").multiselect(
                        {
                            includeSelectAllOption: true,
                            nothingSelectedText: 'Selecione os Fundos',
                            numberDisplayed: 1,
                            buttonClass: 'btn btn-default preenchimentoretroativo-tiponotificacao-multiselect-default',
                            selectAllText: 'Todos os Fundos',
                            onChange: function (option, checked) {
                                var valor = $(option.context).data('idfundo');
                                $('#selectFundosECotas option').each(function () {
                                    if ($(this).data('isfundo') === undefined) {
                                        if ($(this).data('idfundo') == valor)
                                        {
                                            if(option[0].value == ""0"" && checked)
                                            {
                                                $(""#IDCota_"" + $(this)[0].value).prop('selected', false);
                                            }
                                            else if (option[0].value != ""0"" && checked) {
                                                $('#idFundoEscolhido_' + valor).prop('selected', false);
                                            }
                                            else if (option[0].value != ""0"" && !checked)
                                            {
                                                var temOutraCotaDoFundo = 0;

                                                $('#selectFundosECotas option').each(function () {
                                                    if ($(this).data('isfundo') === undefined) {
    ");
            // This continues the same handler text. The inner loop sets temOutraCotaDoFundo to 1
            // on the first still-selected cota of the fund. Returning from an each callback only
            // moves on to the next option; it does not stop the loop.
            WriteLiteral(@"                                                    if ($(this).data('idfundo') == valor && $(this)[0].value != ""0"") {
                                                            if ($(this).prop('selected') == true) {
                                                                temOutraCotaDoFundo = 1;
                                                                return;
                                                            }
                                                        }
                                                    }
                                                });

                                                if (temOutraCotaDoFundo == 0) {
                                                    $('#idFundoEscolhido_' + valor).prop('selected', true);
                                                }
                                            }
                                            else if (option[0].value == ""0"" && !checked) {
                                                $(""#IDCota_"" + $(this)[0].value).prop('selected', true);
                                            }
                                        }
                                    }
          ");
            // Declares three client-side arrays, for read, executable and mailing permission. Each
            // is indexed first by fund id and then by cota id, and filled by the statements
            // written below.
            WriteLiteral(@"                      });
                            }
                        });

                        var dicPermissaoLeitura = [];
                        var dicPermissaoExecutavel = [];
                        var dicPermissaoMailing = [];

");
#nullable restore
#line 201 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                        
                            // ultimoFundo still holds the last fund from the option loop.
                            // Resetting it makes the first permission row initialize its fund's
                            // arrays; without the reset, a first permission fund equal to that
                            // leftover value would get no array, and the cota assignments would
                            // fail in the browser.
                            ultimoFundo = null;

                            // A missing ViewBag.Permissoes becomes an empty list, and then no
                            // permission statements are written.
                            List<PermissaoUsuarioCotaModel> permissoes = ViewBag.Permissoes != null ? (List<PermissaoUsuarioCotaModel>)ViewBag.Permissoes : new List<PermissaoUsuarioCotaModel>();

                            foreach (PermissaoUsuarioCotaModel fundo in permissoes)
                            {
                                // As in the option loop, rows of one fund must be adjacent. A fund
                                // that appears again after another fund re-initializes its arrays
                                // and loses the entries written before.
                                if (
                                    ultimoFundo == null ||
                                    ultimoFundo != fundo.ID_FUNDO
                                )
                                {
                                    ultimoFundo = fundo.ID_FUNDO;

#line default
#line hidden
#nullable disable
            // For the first row of each fund, writes an empty array for that fund in all three
            // dictionaries. The cota entries below depend on that array existing.
            WriteLiteral("                                        dicPermissaoLeitura");
#nullable restore
#line 216 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                                 Write(Html.Raw("[" + fundo.ID_FUNDO + "] = [];"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                                        dicPermissaoExecutavel");
#nullable restore
#line 217 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                                 Write(Html.Raw("[" + fundo.ID_FUNDO + "] = [];"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                                        dicPermissaoMailing");
#nullable restore
#line 218 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                               Write(Html.Raw("[" + fundo.ID_FUNDO + "] = [];"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 219 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                }

                                
#line default
#line hidden
#nullable disable

#nullable restore
#line 222 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                           // Writes one assignment per row. Example: fund 10, cota 3 and
                           // TIPO_PERMISSAO 1 give dicPermissaoLeitura[10][3]=1; after the
                           // dicPermissaoLeitura[10] = []; line written for that fund.
                           Write(Html.Raw("dicPermissaoLeitura[" + fundo.ID_FUNDO + "][" + fundo.ID_COTA + "]=" + fundo.TIPO_PERMISSAO + ";"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 223 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                // Same assignment into the executable dictionary, using
                                // TIPO_PERMISSAO_EXECUTABILIDADE.
                                Write(Html.Raw("dicPermissaoExecutavel[" + fundo.ID_FUNDO + "][" + fundo.ID_COTA + "]=" + fundo.TIPO_PERMISSAO_EXECUTABILIDADE + ";"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 224 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                // Same assignment into the mailing dictionary, using
                                // TIPO_PERMISSAO_MAILING.
                                Write(Html.Raw("dicPermissaoMailing[" + fundo.ID_FUNDO + "][" + fundo.ID_COTA + "]=" + fundo.TIPO_PERMISSAO_MAILING + ";"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 225 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"

                            }
                        

#line default
#line hidden
#nullable disable
            // When the ready handler runs, it shows or removes the element with id DivFundos,
            // depending on whether the selectFundosECotas element is on the page.
            WriteLiteral(@"
                        if($(""#selectFundosECotas"").length > 0)
                        {
                            $(""#DivFundos"").show();
                        }
                        else {
                            $(""#DivFundos"").remove();
                        }
");
#nullable restore
#line 233 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                    }

#line default
#line hidden
#nullable disable
            // Closes the ready handler, the script block and the fund container. This runs whether
            // or not the plugin setup was written, so the script and markup stay balanced in both
            // cases.
            WriteLiteral("                });\r\n            </script>\r\n        </div>\r\n        <div cl" +
"ass=\"clear\"></div>\r\n    </div>\r\n");
#nullable restore
#line 237 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("<dt>");
#nullable restore
#line 239 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 239 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
Write(Html.Label("Ativo"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n\r\n<dd>\r\n    <div class=\"editor-radio-field\">");
#nullable restore
#line 242 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 242 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                              // Both radio buttons share the name Ativo, so the post carries
                              // either "True" or "False". The first call passes true as its
                              // checked flag, and the second passes no flag.
                              Write(Html.RadioButton("Ativo", "True", true));

#line default
#line hidden
#nullable disable
            WriteLiteral(" Sim </div>\r\n    <div class=\"editor-radio-field\">");
#nullable restore
#line 243 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 243 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                              Write(Html.RadioButton("Ativo", "False"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" Não </div>\r\n");
#nullable restore
#line 244 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 244 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>");
#nullable restore
#line 246 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 246 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// A hidden field sends DataAtualizacao back with the form, using the value found under that name
// in ViewData or the model.
Write(Html.Hidden("DataAtualizacao"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n<dt>");
#nullable restore
#line 248 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 248 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
Write(Html.Label("ListaFundos"));

#line default
#line hidden
#nullable disable
            // The select is named ListaFundos and allows several choices, so the post carries the
            // IdFundo of each selected option under that name.
            WriteLiteral("</dt>\r\n<dd id=\"DivFundosLista\">\r\n    <div id=\"SelectFundos\">\r\n        <select id=\"S" +
"electListFundo\" name=\"ListaFundos\" multiple=\"multiple\">\r\n");
#nullable restore
#line 252 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 253 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                 // Like the id block at the top, this loop treats a null model as a new user and
                 // then renders no fund options.
                 foreach (CadastroFundoModel cadastroFundo in Model?.ListaFundos ?? new List<CadastroFundoModel>())
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <option");
            BeginWriteAttribute("value", " value=\"", 8150, "\"", 8183, 1);
#nullable restore
#line 254 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
// The option value is the fund id, written through the attribute writer, which encodes it.
WriteAttributeValue("", 8158, cadastroFundo.IdFundo, 8158, 25, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
#nullable restore
#line 254 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                              // The comparison == true treats a null selecionado
                                              // as not selected. Only an explicit true adds the
                                              // selected attribute.
                                              Write(cadastroFundo.selecionado == true ? " selected":"");

#line default
#line hidden
#nullable disable
            WriteLiteral(">");
#nullable restore
#line 254 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                                                                                                     // Write HTML-encodes the fund description used as
                                                                                                                     // the option text.
                                                                                                                     Write(cadastroFundo.DescFundo);

#line default
#line hidden
#nullable disable
            WriteLiteral("</option>\r\n");
#nullable restore
#line 255 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </select>\r\n    </div>\r\n    <div class=\"clear\"></div>\r\n</dd>\r\n\r\n");
#nullable restore
#line 260 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 260 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
 // The captcha row appears only when ViewBag.TextoImagemCaptcha is a non-empty string; null or
 // empty skips it. The image itself comes from a different entry, HtmlImagemCaptcha.
 if (!string.IsNullOrEmpty(ViewBag.TextoImagemCaptcha))
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <dt>");
#nullable restore
#line 262 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 262 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
    Write(Html.Label("StrCaptcha"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n    <dd class=\"editor-field\">\r\n        <span id=\"img-captcha-require\">");
#nullable restore
#line 264 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
#nullable restore
#line 264 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
                                    // ViewBag.HtmlImagemCaptcha is written as raw markup inside
                                    // the span, so it must already be valid HTML.
                                    Write(Html.Raw(ViewBag.HtmlImagemCaptcha));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n        ");
#nullable restore
#line 265 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
   // The answer box posts under StrCaptcha, starts empty because null is passed as its value, and
   // accepts at most four characters.
   Write(Html.TextBox("StrCaptcha", null, new { maxlength = "4" }));

#line default
#line hidden
#nullable disable
            // The sync image carries the id syncCaptcha and a tooltip title. It has no inline
            // handler here, so any click behavior has to be attached by script elsewhere on the
            // page.
            WriteLiteral("\r\n        <img id=\"syncCaptcha\" src=syncUser.png data-original-title=\"Reiniciar Captcha\"" +
" data-toggle=\"tooltip\"/>\r\n    </dd>\r\n");
#nullable restore
#line 267 "C:\BIWeb-24.2\BIWebIA\Views\Usuarios\CriarOuEditar.cshtml"
}

#line default
#line hidden
#nullable disable
            // A final line break closes the output after the optional captcha block.
            WriteLiteral("\r\n");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
