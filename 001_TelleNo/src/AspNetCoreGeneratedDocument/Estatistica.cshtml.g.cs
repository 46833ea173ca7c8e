#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Conexoes_Estatistica), @"mvc.1.0.view", @"/Views/Conexoes/Estatistica.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Builder;
    using global::Microsoft.AspNetCore.Hosting;
    using global::Microsoft.AspNetCore.Http;
    using global::Microsoft.AspNetCore.Routing;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"b23af1686e19b8df76c7531cea680ebf6e31200d59aaae99e6fe751774a64f38", @"/Views/Conexoes/Estatistica.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    #nullable restore
    internal sealed class Views_Conexoes_Estatistica : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 3 "C:\Temporario\Biwebia\Views\Conexoes\Estatistica.cshtml"
  
    ViewBag.Titulo = "Importar Estatistica V5";
    ViewBag.SubTitulo = "";
    Layout = "_Layout";

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n" + @"<style>
    #dvPrincipal .card {
        max-width: 900px;
        margin: 0 auto;
    }

    #dvPrincipal .card-header {
        padding: 18px 22px;
    }

    #dvPrincipal .card-body {
        padding: 24px 22px;
    }

    #dvPrincipal .form-label {
        margin-bottom: 6px;
        color: #333;
    }

    #dvPrincipal .form-select {
        min-height: 42px;
        border-radius: 8px;
    }

    #dvPrincipal .btn {
        min-height: 42px;
        border-radius: 8px;
        font-weight: 500;
    }
</style>

");
#nullable restore
#line 32 "C:\Temporario\Biwebia\Views\Conexoes\Estatistica.cshtml"
 using (Html.BeginForm("", "", new { ReturnUrl = ViewBag.ReturnUrl }, FormMethod.Post, true, new { @class = "form-signin", id = "form" }))
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"container-fluid py-4\" id=\"dvPrincipal\">\r\n        <div class=\"card shadow-sm border-0 rounded-3\">\r\n            <div class=\"card-header bg-white border-bottom\">\r\n                <h5 class=\"mb-0\">Importar Estatística V5</h5>\r\n                <small class=\"text-muted\">\r\n                    Selecione a empresa e a pasta de origem da importação.\r\n                </small>\r\n            </div>\r\n\r\n            <div class=\"card-body\">\r\n                <div class=\"row g-4\">\r\n\r\n                    <!-- Empresa -->\r\n                    <div class=\"col-lg-6\">\r\n                        <label for=\"ddlNomeEmpresa\" class=\"form-label fw-semibold\">\r\n                            Empresa\r\n                        </label>\r\n\r\n");
#nullable restore
#line 55 "C:\Temporario\Biwebia\Views\Conexoes\Estatistica.cshtml"
                         if (ViewBag.ddlNomeEmpresaEnabled ?? true)
                        {
                            

#line default
#line hidden
#nullable disable
#nullable restore
#line 57 "C:\Temporario\Biwebia\Views\Conexoes\Estatistica.cshtml"
                       Write(Html.DropDownList("ddlNomeEmpresa", (IEnumerable<SelectListItem>)ViewBag.ddlNomeEmpresa, new { @class = "form-select" }));

#line default
#line hidden
#nullable disable
#nullable restore
#line 57 "C:\Temporario\Biwebia\Views\Conexoes\Estatistica.cshtml"
                                                                                                                        
                        }
                        else
                        {
                            

#line default
#line hidden
#nullable disable
#nullable restore
#line 61 "C:\Temporario\Biwebia\Views\Conexoes\Estatistica.cshtml"
                       Write(Html.DropDownList("ddlNomeEmpresa", (IEnumerable<SelectListItem>)ViewBag.ddlNomeEmpresa, new { @class = "form-select", disabled = "disabled" }));

#line default
#line hidden
#nullable disable
#nullable restore
#line 61 "C:\Temporario\Biwebia\Views\Conexoes\Estatistica.cshtml"
                                                                                                                        
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </div>\r\n\r\n                    <!-- Pasta -->\r\n                    <div class=\"col-lg-6\">\r\n                        <label for=\"txtPasta\" class=\"form-label fw-semibold\">\r\n                            Pasta da V5\r\n                        </label>\r\n\r\n                        <div class=\"input-group\">\r\n                            <input type=\"text\"\r\n                                   id=\"pasta\"\r\n                                   name=\"pasta\"\r\n                                   class=\"form-control\"\r\n                                   placeholder=\"C:\\Importacao\\V5\" />\r\n\r\n                        </div>\r\n                    </div>\r\n\r\n                    <!-- Botão -->\r\n                    <div class=\"col-12 text-end\">\r\n                        <button type=\"button\"\r\n                                class=\"btn btn-primary px-4\"\r\n                        ");
            WriteLiteral("        id=\"btncontinuar\">\r\n                            Importar da V5\r\n                        </button>\r\n                    </div>\r\n\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n");
            WriteLiteral("    <input id=\"linkc\" type=\"hidden\" runat=\"server\" />\r\n    <input id=\"tema\" type=\"hidden\"");
            BeginWriteAttribute("value", " value=\"", 3524, "\"", 3546, 1);
#nullable restore
#line 87 "C:\Temporario\Biwebia\Views\Conexoes\Estatistica.cshtml"
WriteAttributeValue("", 3532, ViewBag?.tema, 3532, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n    <input id=\"linkc1\" type=\"hidden\" runat=\"server\" />\r\n    <input runat=\"server\" id=\"hNotificacao\" type=\"hidden\" enableviewstate=\"true\" />\r\n");
#nullable restore
#line 90 "C:\Temporario\Biwebia\Views\Conexoes\Estatistica.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n<script>\r\n    $(\"#btncontinuar\").click(function (e) {\r\n        e.preventDefault();\r\n        //recupera o index selecionado no gridview (ou o campo que foi passado como parametro)\r\n            var id = document.getElementById(\'ddlNomeEmpresa\').value;\r\n            var pasta  = document.getElementById(\'pasta\').value;\r\n        if (id == \"Selecione uma empresa\") {\r\n            alert (\"Empresa deve ser selecionada!\")\r\n            return;\r\n        }\r\n        if (pasta == \"\") {\r\n            alert (\"Pasta requerida!\")\r\n            return;\r\n        }\r\n\r\n        swal({\r\n            title: \"Tem certeza que deseja importar da V5?\",\r\n            text: \"ATENÇAO: a estatistica atual da empresa selecionada será deletada!\",\r\n            type: \"warning\",\r\n            async: false,\r\n            showCancelButton: true,\r\n            confirmButtonText: \"Sim, desejo importar!\",\r\n            cancelButtonText: \"Não, cancelar por favor!\",\r\n ");
            WriteLiteral(@"           closeOnConfirm: false,
            closeOnCancel: false
        },
            function (isConfirm) {
                if (isConfirm) {
                    //Chamando o webMethod passando o indice da linha para ser excluido o usuario.
                    var data = JSON.stringify({
                        nome: id,
                        pasta: pasta
                    })
                    $.ajax({
                        type: ""POST"",
                        url: ""/Conexoes/importar"",
                        data: data,
                        contentType: ""application/json; charset=utf-8"",
                        dataType: ""json"",
                        success: function (retorno) {
                            if (retorno.status == true) {
                                swal({ title: ""Sucesso!"", text: retorno.message, type: ""success"" });
                            }
                            else
                                swal(""Ocorreu um erro! "", retorno.message, ""error"");
                        },

                 ");
            WriteLiteral(@"       error: function (response) {
                            swal(""Erro"", response.statusText, ""error"");
                        }
                    });
                } else {
                    swal(""Cancelado"", ""Nada realizado.)"", ""info"");
                }
            });
    
    })

</script>
");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
