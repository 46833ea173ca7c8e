#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_CadastroPerfis_CadastroPerfis), @"mvc.1.0.view", @"/Views/CadastroPerfis/CadastroPerfis.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Localization;
    using BIWebIA;
    using DevExpress.AspNetCore.Reporting;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Configuration.Json;
    using DevExpress.Xpo.DB;
#nullable restore
#line (1,2)-(1,15) 23 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\_ViewImports.cshtml"
using System.Runtime.CompilerServices

#line default
#line hidden
#nullable disable
    ;
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"1205f9a77d52c7d239522192ffecef99150b3c5878744a105ba876da585f79d4", @"/Views/CadastroPerfis/CadastroPerfis.cshtml")]
    [Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/CadastroPerfis/CadastroPerfis.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_CadastroPerfis_CadastroPerfis : Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 2 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
  
    ViewBag.Titulo = "Gerenciamento de Perfis";
    ViewBag.SubTitulo = "";
    Layout = "~/Views/Shared/_Layout.cshtml";

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
<style>
    .page-wrapper {
        min-height: 70%;
        display: flex;
        flex-direction: column;
    }

    .content-grow {
        flex: 1;
    }

    /* Acabamento moderno das configurações. */
    .tile {
        border: 1px solid #e2e8f0 !important;
        border-radius: 10px !important;
        box-shadow: 0 1px 3px rgba(16, 24, 40, .06) !important;
        overflow: hidden;
    }

    .tile .card {
        border: 1px solid #e2e8f0;
        border-radius: 8px;
        box-shadow: none;
    }

    .tile .card-header {
        background: #f5f7fa;
        border-bottom: 1px solid #e2e8f0;
        color: #40545f;
        font-size: 13px;
        font-weight: 600;
    }

    .tile .form-control {
        border-color: #ccd5da;
        border-radius: 4px;
    }

    .tile label {
        color: #40545f;
        font-weight: 600;
        font-size: 12px;
    }

</style>

    <script type=""text/javascript"">
         $('#lstperfil').select2({
        tags: true
    });

        function callChangefunc() {
        var empresa = $('#lstperfil').val();
        atualizarIframe();
        location.href = '/CadastroPerfis/CadastroPerfis?perfil='
            + encodeURIComponent(empresa) +
            '&ctx=");
#nullable restore
#line 59 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
                Write(ViewBag.ctx);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"';
    }

   

    $(document).ready(function () {
        $('#lstperfil').select2({
            tags: true, // Permite a entrada de novos valores que não estão na lista
            selectOnClose: true
        });
        atualizarIframe();

    });
</script>
<script>
    function atualizarIframe() {
        var perfil = document.getElementById(""lstperfil"").value;
        var ctx = """);
#nullable restore
#line 92 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
            Write(ViewBag.ctx);

#line default
#line hidden
#nullable disable
            WriteLiteral("\";\r\n        var baseUrl = \"");
#nullable restore
#line 93 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
                  Write(ViewBag.cabaSrc);

#line default
#line hidden
#nullable disable
            WriteLiteral("\";\r\n\r\n        var urlFinal = baseUrl + \"?ctx=\" + ctx + \"&perfil=\" + perfil;\r\n\r\n        document.getElementById(\"caba\").src = urlFinal;\r\n    }\r\n\r\n    // Atualiza ao carregar\r\n    document.addEventListener(\"DOMContentLoaded\", function () {\r\n        atualizarIframe();\r\n    });\r\n\r\n    // Atualiza ao mudar o dropdown\r\n    document.getElementById(\"lstperfil\").addEventListener(\"change\", function () {\r\n        atualizarIframe();\r\n    });\r\n</script>\r\n\r\n");
#nullable restore
#line 118 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
 using (Html.BeginForm("", "", new { ReturnUrl = ViewBag.ReturnUrl }, FormMethod.Post, true, new { @class = "form-signin", form = "form" }))
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"container-fluid page-wrapper\">\r\n        <div class=\"tile content-grow\">\r\n            <div class=\"row\">\r\n                <div class=\"col-lg-12\">\r\n                    <div class=\"page-header\">\r\n                        <div class=\"row\">\r\n                            <div class=\"col-lg-6\">\r\n                                <div class=\"form-group\">\r\n                                    <label for=\"idenficacaoEmpresa\">Nome do Perfil</label>\r\n                                    ");
#nullable restore
#line 131 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
                               Write(Html.DropDownList("lstperfil", ViewBag.lstPerfil as IEnumerable<SelectListItem>, new
                                            {
                                                @class = "form-control",
                                                @id = "lstperfil",
                                                @style = "width: 250px;",
                                                @onchange = "callChangefunc()",
                                                @onclick = "callChangefunc()"
                                            }));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </div>
                            </div>
                        </div>
                                <div class=""row"">
                                    <div class=""col-lg-3"">
                                        <div class=""bs-component"">
                                            <div class=""card"">
                                                <h4 class=""card-header"">Usuários Autorizados<i class=""app-menu__icon fa fa-sort""></i></h4>
                                                ");
#nullable restore
#line 142 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
                                           Write(Html.ListBox("ddlUsuariosAutorizados", ViewBag.ddlUsuariosAutorizados as MultiSelectList, new { @class = "form-control", @style = "height:200px; width:100%;" }));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                            </div>
                                        </div>
                                    </div>
                                    <div class=""col-lg-3"">
                                        <div class=""bs-component"">
                                            <div class=""card"">
                                                <h4 class=""card-header"">Projetos Autorizados<i class=""app-menu__icon fa fa-sort""></i></h4>
                                                ");
#nullable restore
#line 149 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
                                           Write(Html.ListBox("ddlProjetosAutorizados", ViewBag.ddlProjetosAutorizados as MultiSelectList, new { @class = "form-control", @style = "height:200px; width:100%;" }));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                            </div>
                                        </div>
                                    </div>
                            <div class=""col-lg-6"" id=""permabas"" runat=""server"">
                                <label for=""descDataExpirar"">Permissão de Abas por Usuário</label>
                                <div class=""card card-body"">
                                    <iframe width=""420"" height=""280"" frameborder='0' runat=""server"" id=""caba""");
            BeginWriteAttribute("src", "\r\n                                            src=\"", 5098, "\"", 5182, 3);
#nullable restore
#line 157 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
WriteAttributeValue("", 5149, ViewBag.cabaSrc, 5149, 16, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5165, "?ctx=", 5165, 5, true);
#nullable restore
#line 157 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
WriteAttributeValue("", 5170, ViewBag.ctx, 5170, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@" scrolling=""no"">
                                    </iframe>
                                </div>
                            </div>
                        </div>
                    </div>

                        </div>
                    </div>
                    <hr />
                <div class=""col-lg-6"">
                    <div class=""form-group"">                        
                        <input type=""button"" id=""btnSalvar"" name=""btnSalvar"" value=""Salvar"" class=""btn btn-sm btn-primary"" />
                            <input type=""button"" id=""btnExcluir"" name=""btnExcluir"" value=""Excluir"" class=""btn btn-sm btn-primary"" />
                    </div>
                <div class=""col-lg-6"">
                        <div class=""form-group"">                            
                            
                        </div>
                    </div>
                </div>
            </div>
            </div>
");
#nullable restore
#line 182 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 184 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
 if (ViewBag?.MensagemNotificacao != null)
{

#line default
#line hidden
#nullable disable
#nullable restore
#line 186 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
Write(Html.Raw("<script>" + ViewBag.MensagemNotificacao + "</script>"));

#line default
#line hidden
#nullable disable
#nullable restore
#line 186 "C:\BIWebIACopiaExePC2\BIWebIAConnect\Views\CadastroPerfis\CadastroPerfis.cshtml"
                                                                      
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
            WriteLiteral(@"<script type=""text/javascript"">
    //a função abaixo armazena o tema escolhido no css no localstorage do navegador, assim o usuario escolhe somente uma vez o tema que desejar.
    //Desenvolvido por: Paulo Souza, dia: 26-03-2018
    $(document).ready(function () {
        if (window.localStorage.armazenaCor != null) {

            // Pega o atributo do link clicado para definir qual será o valor a ser trocado.
            var cssclass = $(this).attr(""href"");

            // Faz a troca do arquivo de css tema
            $(""#temacss"").attr(""href"", window.localStorage.armazenaCor);
        } else {
            if (document.getElementById('tema').value != '') {
                $(""#temacss"").attr(""href"", '/' + document.getElementById('tema').value);
            }
        }
    });

    function exibirAcoes(id) {
        this.modalExibindo = id;
        $(""#"" + 'modal_' + id).modal('show');
    }

    function removerModal() {
        $(""#"" + 'modal_' + this.modalExibindo).modal('hide');
");
            WriteLiteral(@"    }


    $(""#btnSalvar"").click(function (e) {
        e.preventDefault();

        if (document.getElementById('lstperfil').value == """") {
            swal(""Perfil requerido!"", ""error"");
            return;
        }

        var sel = document.getElementById(""ddlUsuariosAutorizados"");
        if (sel != null) {
            var listLength = sel.options.length;
            var vperfil = """";
            for (var i = 0; i < listLength; i++) {
                if (sel.options[i].selected) {
                    if (vperfil != """") vperfil = vperfil + "","";
                    vperfil = vperfil + sel.options[i].value;
                }
            }
        }       

        var sel = document.getElementById(""ddlProjetosAutorizados"");
        if (sel != null) {
            var listLength = sel.options.length;
            var vprojetos = """";
            for (var i = 0; i < listLength; i++) {
                if (sel.options[i].selected) {
                    if (vprojetos!= """") vprojetos= vprojetos + "","";
                    vprojetos= v");
            WriteLiteral(@"projetos+ sel.options[i].value;
                }
            }
        }
        
        var data = JSON.stringify({            
            usuarios: vperfil,
            perfil: document.getElementById('lstperfil').value,
            projetos: vprojetos
        });
        debugger;

        $.ajax({
            type: ""POST"",
            url: ""/CadastroPerfis/btnSalvar"",
            data: data,
            contentType: ""application/json; charset=utf-8"",
            dataType: ""json"",
            success: function (retorno) {
                if (retorno.status == true) {
                    swal({ title: ""Salvo!"", text: ""Dados salvos com sucesso."", type: ""success"" });
                }
                else
                    swal(""Ocorreu um erro! "", retorno.message, ""error"");
            },

            error: function (response) {
                swal(""Erro"", response.statusText, ""error"");
            }
        });
    })
");
            WriteLiteral(@"
    $(""#btnExcluir"").click(function (e) {
        e.preventDefault();

        if (document.getElementById('lstperfil').value == """") {
            swal(""Perfil requerido!"", ""error"");
            return;
        }

        var data = JSON.stringify({
            perfil: document.getElementById('lstperfil').value,
        });

        $.ajax({
            type: ""POST"",
            url: ""/CadastroPerfis/btnExcluir"",
            data: data,
            contentType: ""application/json; charset=utf-8"",
            dataType: ""json"",
            success: function (retorno) {
                if (retorno.status == true) {
                    swal({ title: ""Salvo!"", text: ""Perfil excluido."", type: ""success"" });
                }
                else
                    swal(""Ocorreu um erro! "", retorno.message, ""error"");
            },

            error: function (response) {
                swal(""Erro"", response.statusText, ""error"");
            }
        });
    })

</script>

");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
