#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Configuracoesdicionarioweb_Configuracoesdicionarioweb), @"mvc.1.0.view", @"/Views/Configuracoesdicionarioweb/Configuracoesdicionarioweb.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"
using BIWeb;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.AspNetCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.AspNetCore.Reporting;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.XtraReports.UI;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.DataAccess.ConnectionParameters;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.DataAccess.DataFederation;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.DataAccess.Sql;

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.DataAccess.Excel;

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.DataAccess.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 14 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
    // Built once, from this class: the Configuracoesdicionarioweb.cshtml beside the views is a layout-shaped page
    // (RenderBody), not this view's source, so the checksum that would have it recompiled from that file is not kept.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Configuracoesdicionarioweb/Configuracoesdicionarioweb.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed partial class Views_Configuracoesdicionarioweb_Configuracoesdicionarioweb : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        #line hidden
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 2 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"
  
    ViewBag.Title = "Dicionário de dados";
    int objIdTemp = 0;
    decimal decIdTemp = 0;

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
<p style=""margin: 0px; padding: 0px; font-size: conpensed "" Varela Round "", sans-serif; color: #9a9a9a;"">
    <i class=""bi bi-app-indicator""></i>
    Modelo BI
</p>
<h1 style=""margin-top: 0px; padding: 0px; font-size: 2.3em; font-weight: 800; padding-bottom: 10px; border-bottom: 1px solid #343434;"">
    <i class=""bi bi-pencil-square""></i>
    ");
#nullable restore
#line 19 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"
Write(ViewBag.Title);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n</h1>\r\n\r\n<div class=\"ui segment\">\r\n");
#nullable restore
#line 22 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"
     if (Request.Query.Count > 0)
    {
        // The ids are numbers when given; any other id (a connection name) leaves them at 0.
        int.TryParse(Request.Query.Where(parametro => parametro.Key == "id").FirstOrDefault().Value.ToString(), out objIdTemp);
        decimal.TryParse(Request.Query.Where(parametro => parametro.Key == "id2").FirstOrDefault().Value.ToString(), out decIdTemp);
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n    <input type=\"hidden\" id=\"objetoId\"");
            BeginWriteAttribute("value", " value=\"", 839, "\"", 861, 1);
#nullable restore
#line 29 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"
WriteAttributeValue("", 847, objIdTemp, 847, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n");
#nullable restore
#line 31 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"

    // The program keeps its session values in ContextManager (BaseController.Session reads them there).
    TelleNo.Architecture.Web.Controllers.ContextManager.SetValue("Objeto1MD", objIdTemp);

#line default
#line hidden
#nullable disable

            WriteLiteral(@"    <div class=""ui form"">       
        <div class=""ui top attached tabular menu"">
            <a class=""item active"" data-tab=""first"">&nbsp<i class=""bi bi-check-circle""></i>&nbsp Geral &nbsp</a>
        </div>
        <div class=""ui bottom attached active tab segment"" data-tab=""first"">
            <div id=""divFundo"" style=""height:600px; overflow-y:auto"">
                <!--<div style=""width: 20px; margin: auto;"">Carregando...</div>-->
                <table class=""ui table"">
                    <theach>
                        <tr>
                            <th style=""width: 250px;"">Nome</th>
                            <th>Descrição</th>
                            <th>Tabela</th>
                            <th>Campo</th>
                            <th></th>
                            <th></th>
                            <th></th>
                        </tr>
                    </theach>
                    <tbody id=""divTabelasEditar"">
                    </tbody");
            WriteLiteral(">\r\n                </table>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n\r\n<div class=\"ui longer modal\" id=\"divModalNovaPropriedade\">\r\n    <div class=\"header\">\r\n        <i class=\"bi bi-pencil\"></i>&nbsp;Propriedades\r\n    </div>\r\n    <div class=\"scrolling content\">\r\n        <div class=\"ui form\">\r\n            <div class=\"ui top attached tabular menu\">\r\n                <a class=\"item active\" data-tab=\"first\">&nbsp<i class=\"bi bi-check-circle\"></i>&nbsp Nova propriedade &nbsp</a>\r\n            </div>\r\n            <div class=\"ui bottom attached active tab segment\" data-tab=\"first\">\r\n                <div class=\"ui form\">\r\n                    <div class=\"fields\">\r\n                        <div class=\"ten wide field required\">\r\n                            <label>Nome</label>\r\n                            <input type=\"text\" style=\"text-transform: uppercase;\" id=\"txtNovaPropriedade\" />\r\n                        </div>\r\n                    </div>\r\n                    <div class=\"field required\">\r\n                        <label>Descrição</label>\r\n                        <input type=\"text\" id=\"txtDescricaoPropriedade\" />\r\n        ");
            WriteLiteral(@"            </div>
                    <div class=""three fields"">
                        <div class=""field"">
                            <div class=""field required"">
                                <label>Tabela base</label>
                                <select class=""ui search dropdown"" id=""ddlTabela""></select>
                            </div>
                        </div>
                        <div class=""field"">
                            <div class=""field required"">
                                <label>Campo</label>
                                <select class=""ui search dropdown"" id=""ddlCampo""></select>
                            </div>
                        </div>
                        <div class=""field"">
                            <div class=""field"">
                                <label>Tipo de propriedade</label>
                                <select class=""ui selection dropdown"" id=""ddlTipo"">
                                    <option value="""">Selecione</option>
");
#nullable restore
#line 97 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"
                                     foreach (dynamic item in (System.Collections.IEnumerable)ViewBag.TipoVariavel ?? Array.Empty<object>())
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <option");
            BeginWriteAttribute("value", " value=\"", 4157, "\"", 4176, 1);
#nullable restore
#line 99 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"
WriteAttributeValue("", 4165, item.Value, 4165, 11, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 99 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"
                                                                 Write(item.Text);

#line default
#line hidden
#nullable disable
            WriteLiteral("</option>\r\n");
#nullable restore
#line 100 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                                </select>
                            </div>
                        </div>
                    </div>
                    <div class=""field"" id=""divSelecLookup"">
                        <div class=""three fields"">
                            <div class=""field"">
                                <div class=""field"">
                                    <label>Ordem de apresentação dos campos</label>
                                    <select class=""ui dropdown"" id=""ddlTipoOrdem""> 
                                        <option value=""1"">Ordem alfabética</option> 
                                        <option value=""2"">Ordenado por array</option>
                                        <option value=""3"">Ordenado por valores</option>
                                    </select>
                                </div>
                            </div>
                            <div class=""field"">
                                <div class=""field"">
                                    <label>Tabela de lookup</label>
                                    <select class=""ui dropdown"" id=""ddlTabLookup""></select>
         ");
            WriteLiteral("                       </div>\r\n                            </div>\r\n                            <div class=\"field\">\r\n                                <div class=\"field\">\r\n                                    <label>Campo de lookup</label>\r\n                                    <select class=\"ui dropdown\" id=\"ddlCampoLookup\"></select>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n                    </div>\r\n\r\n\r\n\r\n                    <div class=\"field\" id=\"periodoHistorico\" style=\"display:none;\">\r\n                        <h4 class=\"ui dividing header\">Histórico de campo</h4>\r\n                        <div class=\"left aligned fields\">\r\n                            <div class=\"field\">\r\n                                <div class=\"ui checkbox\">\r\n                                    <input type=\"checkbox\" class=\"mudaId\" data-selecao=\"historicoIni\" id=\"checkPeriodoIni\">\r\n                                    <label>Possui, em sua padr");
            WriteLiteral(@"ão de carga de extração, incremento de data inicial guiado a série histórica</label>
                                </div>
                            </div>
                        </div>
                        <div class=""field"">
                            <div class=""field"">
                                <label>Campo de data inicial</label>
                                <select class=""ui dropdown"" id=""ddlCampoDataInicio""></select>
                            </div>
                        </div>
                    </div>


                    <div class=""fields"">
                        <div class=""ui top attached menu"">
                            <h4 class=""ui dividing header"">Valores excluídos</h4>
                            <a class=""item"" data-id ='' onclick=""insereNovoValor()"">
                                <i class=""bi bi-plus-lg""></i>&nbsp
                                Adicionar valores excluídos
                            </a>
                        </div>
                        <table class=""ui definition fixed table"">
                            <thead>
                                <tr>
                                    <th colspan=""2"" style=""width:520px;"">Valor:   <");
            WriteLiteral(@"strong style=""color:#2185d0"">*</strong></th>
                                    <th colspan=""2"" style=""width: 85px; padding-right: 0px;""></th>
                                </tr>
                            </thead>
                            <tbody id=""tabelaValoresExcluidos"">
                                <tr>
                                    <td colspan=""4""><em>Não há valores excluídos cadastrados</em></td>
                                </tr>
                            </tbody>
                            <tfoot id=""tabelaValoresExcluidosFoot"" style=""display:none""></tfoot>
                        </table>
                    </div>
                </div>
            </div>
            <div class=""ui top attached tabular menu"">
                <a class=""active item"" data-tab=""second"">&nbsp<i class=""bi bi-bar-chart-steps""></i>&nbsp Configurações de visualização &nbsp></a>
            </div>
            <div class=""ui bottom attached tab segment active"" data-tab=""second"">
                <div class=""ui form"">
                    <div class=""field"">
                        <em>Estas informações são aplicadas ");
            WriteLiteral("quando a propriedade é utilizada como campo escolhido em uma visualização (tabela, gráfico ou cartão)</em>\r\n                    </div>\r\n                    <div class=\"field\">\r\n                        <div class=\"five fields\">\r\n                            <div class=\"field\">\r\n                                <div class=\"field\">\r\n                                    <label>Título de apresentação:</label>\r\n                                    <input type=\"text\" style=\"text-transform: uppercase;\" id=\"txtAliasPropriedade\" />\r\n                                </div>\r\n                            </div>\r\n                            <div class=\"field\">\r\n                                <div class=\"field\">\r\n                                    <label>Sumarização  padrão do campo:</label>\r\n                                    <select class=\"ui dropdown\" id=\"ddlTipoSumarizacao\">\r\n                                        <option value=\"\">Campo sem conteúdo numérico</option>\r\n                                    </select>\r\n           ");
            WriteLiteral(@"                     </div>
                            </div>
                            <div class=""field"">
                                <div class=""field"">
                                    <label>Formato dos dados da propriedade:</label>
                                    <select class=""ui dropdown"" id=""ddlFormat"">
                                        <option value=""1"">Formatação automática</option>
                                        <option value=""2"">Padrão atribuído pelo sistema de origem</option>
                                        <option value=""3"">Personalizado</option>
                                    </select>
                                </div>
                            </div>
                            <div class=""field"">
                                <div class=""field"">
                                    <label>Tipo de formato:</label>
                                    <select class=""ui dropdown"" id=""ddlFormatType"">
                                        <option value="""">Selecione uma opção</option>
                              ");
            WriteLiteral(@"      </select>
                                </div>
                            </div>
                            <div class=""field"">
                                <div class=""field"">
                                    <label>Casas decimais:</label>
                                    <input type=""number"" id=""txtCasasDecimais"" />
                                </div>
                            </div>

                        </div>
                    </div>
                </div>
            </div>
            <div class=""ui top attached tabular menu"">
                <a class=""item active"" data-tab=""second"">&nbsp<i class=""bi bi-email""></i>&nbsp Email Report Service &nbsp</a>
            </div>
            <div class=""ui bottom attached tab segment active"" data-tab=""second"">
                <div class=""ui form"">
                    <div class=""field"">
                        <em>Estas informações são aplicada na formação de campos para 'conditional formatting' e 'Email Report Service'</em>
                    </div>
                    <div class=""field"">
                        <div class=""two fields"">
                            <d");
            WriteLiteral(@"iv class=""eight wide field"">
                                <div class=""left aligned fields"">
                                    <div class=""field"">
                                        <div class=""ui radio checkbox mudaId"" data-grupo=""tipodadoEmail"">
                                            <input type=""radio"" id=""radioChaveEmail"" class=""mudaId"" Name=""tipodadoEmail"" value=""CHAVE"">
                                            <label>Chave</label>
                                        </div>
                                    </div>
                                    <div class=""field"">
                                        <div class=""ui radio checkbox mudaId"" data-grupo=""tipodadoEmail"">
                                            <input type=""radio"" id=""radioDataEmail"" class=""mudaId"" Name=""tipodadoEmail"" value=""DAT"">
                                            <label>Data</label>
                                        </div>
                                    </div>
                                </div>
                            </div>
                            <div class=""eight wide field");
            WriteLiteral(@""">
                                <div class=""right aligned fields"">
                                    <div class=""left aligned field"">
                                        <div class=""ui checkbox"">
                                            <input type=""checkbox"" id=""checkInvisivelDefinicaoCampo"" name=""checkInvisivelDefinicaoCampo"">
                                            <label>Campo invisível nos relatórios</label>
                                        </div>
                                    </div>
                                </div>
                            </div>
                        </div>
                    </div>
                </div>
            </div>
        </div>
    </div>
    <div class=""actions"">
        <button class=""ui deny button"" onclick=""limparCamposPropriedade()"">
            <i class=""bi bi-eraser""></i>
            Limpar variável
        </button>
        <button id=""btnSalvarPropriedade"" class=""ui approve green button"">
            <i class=""bi bi-check-circle""></i>
            Salvar <span id=""nomeSalvar""></span>
        </button>
 ");
            WriteLiteral("   </div>\r\n</div>\r\n\r\n\r\n<div class=\"ui longer modal\" id=divModalValoresExcluidosErro>\r\n    <i class=\"close icon\"></i>\r\n    <div class=\"header\">\r\n        <i class=\"bi bi-pencil\"></i>&nbsp;Valores excluídos\r\n    </div>\r\n    <div class=\"scrolling content\">\r\n        <div class=\"ui form\">\r\n            <div class=\"ui top attached tabular menu\">\r\n                <a class=\"item active\" data-tab=\"first\">&nbsp<i class=\"bi bi-check-circle\"></i>&nbsp Adicionar valores excluídos&nbsp</a>\r\n            </div>\r\n            <div class=\"ui bottom attached active tab segment\" data-tab=\"first\">\r\n                <div>Adicionar um valor por linha. A nomenclatura dever ser exatamente conforme valor lido na tabela de origem.</div>\r\n                <div class=\"ui fluid input\"><textarea id=\"areavalor\" rows=\"3\"></textarea></div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n    <div class=\"actions\">\r\n        <button class=\"ui deny button\">\r\n            <i class=\"bi bi-x-lg\"></i>\r\n            Cancelar operação\r\n        </button>\r\n        <button id=\"btnSalvarNovoVa");
            WriteLiteral(@"lor"" class=""ui approve icon button"" onclick=""salvarNovoValor()"">
            <i class=""bi bi-check-circle""></i>
            Salvar alterações
        </button>
    </div>
</div>

<script>
    var objetoId = ");
#nullable restore
#line 232 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"
               Write(objIdTemp);

#line default
#line hidden
#nullable disable
            WriteLiteral(";\r\n    var registroId = ");
#nullable restore
#line 233 "E:\LanmeBex\Source\BIWeb\BIWeb\Views\Configuracoesdicionarioweb\Configuracoesdicionarioweb.cshtml"
                Write(decIdTemp);

#line default
#line hidden
#nullable disable
            WriteLiteral(";\r\n\r\n    $(\'#divFundo\').css(\'height\', $(document).height() - 250);\r\n\r\n    var idPergunta;\r\n    var selIdPergunta;\r\n\r\n    $(\".mudaId\").change(function () {\r\n        var grupo = $(this).data(\'grupo\');\r\n        var id = $(this).data(\'selecao\');\r\n        var chk = $(this).val();\r\n        if (grupo == \"tipodadoEmail\") {\r\n            mudareportservice(chk);\r\n        }\r\n        else if (grupo == \"tipodadoMetrica\") {\r\n            mudametrica(chk);\r\n        }\r\n        else if (id == \"historicoIni\") {\r\n        }\r\n        else {\r\n            if (chk == \"true\") {\r\n                if (id == \"historicoEnd\" || id == \"dataContinuo\" || id == \"dataMensal\") {\r\n                    $(\"#periodoHistoricoIni\").show();\r\n                }\r\n                else if (id == \"identificacao\") {\r\n                    $(\"#campoVetorIdentificacao\").show();\r\n                }\r\n                else if (id == \"indeterminado\") {\r\n                    $(\"#");
            WriteLiteral("campoVetorIndeterminado\").show();\r\n                }\r\n                else if (id == \"divisao\") {\r\n                    $(\"#campoVetorDivisao\").show();\r\n                }\r\n            }\r\n            else {\r\n                if (id == \"historicoEnd\" || id == \"dataContinuo\" || id == \"dataMensal\") {\r\n                    $(\"#periodoHistoricoIni\").hide();\r\n                }\r\n                else if (id == \"identificacao\") {\r\n                    $(\"#campoVetorIdentificacao\").hide();\r\n                }\r\n                else if (id == \"indeterminado\") {\r\n                    $(\"#campoVetorIndeterminado\").hide();\r\n                }\r\n                else if (id == \"divisao\") {\r\n                    $(\"#campoVetorDivisao\").hide();\r\n                }\r\n            }\r\n        }\r\n    });\r\n\r\n    $(function () {\r\n        var obj = $(\'#objetoId\').val()\r\n        view.dicionario.listarDescritivoModelo(obj);\r\n    });\r\n\r\n    $(function () {\r\n        $(\'.cu");
            WriteLiteral("stom.dropdown\')\r\n            .dropdown({\r\n                allowAdditions: true,\r\n                forceSelection: false,\r\n                placeholder: \'Selecione ou pesquise o item desejado\'\r\n            });\r\n\r\n    });\r\n\r\n    $(function () {\r\n        $(\'.ui.search.dropdown\').dropdown({\r\n            match: \'text\',\r\n            placeholder: \'Selecione ou pesquise o item desejado\',\r\n            message: {\r\n                noResults: \'Nenhum resultado encontrado.\'\r\n            }\r\n        });\r\n    });\r\n\r\n    $(\'.ui.fluid.checkbox\').checkbox({\r\n        onChecked: function () {\r\n            var t = $(this).data(\'tag\')\r\n            $(\'#\'.concat(t)).removeClass(\'disabled\');\r\n        },\r\n        onUnchecked: function () {\r\n            var t = $(this).data(\'tag\')\r\n            $(\'#\'.concat(t)).addClass(\'disabled\');\r\n        }\r\n    });\r\n\r\n    $(\'#btnSalvarPropriedade\')\r\n        .on(\'click\',\r\n            function () {\r\n\r\n              ");
            WriteLiteral(@"  if ($(""#txtNovaPropriedade"").val().length == 0) {
                    view.notificacao(""Ação não realizada"", ""Não foi informado o nome da propriedade, verifique!"", ""x"");
                    return;
                }
                else if ($('#txtDescricaoPropriedade').val().length == 0) {
                    view.notificacao(""Ação não realizada"", ""Não foi informado a descrição da propriedade, verifique!"", ""x"");
                    return;
                }
                else if ($(""#ddlTabela"").val().length == 0) {
                    view.notificacao(""Ação não realizada"", ""Não foi informada a tabela de referência da propriedade, verifique!"", ""x"");
                    return;
                }
                else if ($(""#ddlCampo"").val().length === 0) {
                    view.notificacao(""Ação não realizada"", ""Não foi informado o campo de base para propriedade, verifique!"", ""x"");
                    return;
                }
                var id = ");
            WriteLiteral(@"$(""body"").data(""id"");
                var tipo = ""insert"";
                if (id != undefined) {
                    tipo = ""update"";
                }
                if (tipo == ""insert"") {
                    var d = new Date();
                    var n = d.getTime();
                    view.dicionario.salvarRegistroPropriedade(n);
                } else {
                    view.dicionario.salvarRegistroPropriedade($(""body"").data(""id""));
                }
            });

    $(""#checkPeriodoIni"").click(
        function () {

            var dataInicioPreenhida;

            if ($(""#ddlCampoDataInicio"").val() == 0) {
                dataInicioPreenhida = 0;
                document.getElementById(""checkPeriodoIni"").checked = false;
                view.notificacao(""Ação não realizada"", ""Não foi informado o campo de data inicial, verifique!"", ""x"");
            }
            else {
                dataInicioPreenhida = 1;
            }
    ");
            WriteLiteral(@"
            if ($(""#checkPeriodoIni"").is("":checked"") && dataInicioPreenhida == 1) {
                $(""#campoHistorico"").show();
            }
            else {
                $(""#campoHistorico"").hide();
            }
        });

    var selectedOption;

    $(""#ddlFormat"").change(function () {
        selectedOption = $(""#ddlFormat option:selected"").val();

        // Use a switch statement to handle visibility based on the selected option
        switch (selectedOption) {
            case ""1"":
                $('#ddlFormatType').css(""pointer-events"", ""none"");
                $('#ddlFormatType').css(""opacity"", ""0.5"");
                $('#ddlFormatType').css(""background-color"", ""#f2f2f2"");
                break;
            case ""2"":
                $('#ddlFormatType').css(""pointer-events"", ""none"");
                $('#ddlFormatType').css(""opacity"", ""0.5"");
                $('#ddlFormatType').css(""background-color"", ""#f2f2f2"");
                break;
            case ""3"":
                $('#ddlFormatType').css(""pointe");
            WriteLiteral(@"r-events"", ""auto"");
                $('#ddlFormatType').css(""opacity"", ""1"");
                $('#ddlFormatType').css(""background-color"", ""#fff"");
                break;
            default:
                $('#ddlFormatType').css(""pointer-events"", ""none"");
                $('#ddlFormatType').css(""opacity"", ""0.5"");
                $('#ddlFormatType').css(""background-color"", ""#f2f2f2"");
                break;
        }
    });

    $(""#divSelecLookup"").change(function () {

        var tab = $(""#ddlTabLookup option:selected"").val();
        if (tab == 0) {
            document.getElementById(""ddlTabLookup"").value = 0;
        }
        else {
            view.dicionario.listarCamposViewModos2(tab);
        }
    });

    $(""#ddlTabela"").change(function () {
        var tab = $(""#ddlTabela option:selected"").val()
        if (tab == 0) {
            document.getElementById(""ddlTabela"").value = 0;
        }
        else {
            view.dicionario.listarCamposViewModos(tab);
        }
    });

    $(""#ddlTabLookup"").camp");
            WriteLiteral("oDependent({\r\n        parent: \'#ddlSelecionaTabela\',\r\n        child: \'ddlCampoLookup\',\r\n        url: \"/Dicionario/listarCampos1\"\r\n    });\r\n    $(\"#ddlTabela\").campoDependent({\r\n        parent: \'#ddlSelecionaTabela\',\r\n        child: \'ddlCampo\',\r\n        url: \"/Dicionario/listarCampos1\"\r\n    });\r\n\r\n\r\n\r\n\r\n    function insereNovoValor() {\r\n        $(\'#divModalValoresExcluidosErro\').modal(\'show\');\r\n        $(\'#areavalor\').attr(\'data-id\', \'\');\r\n        $(\'#areavalor\').attr(\'data-operacao\', \'I\');\r\n        $(\'#btnSalvarNovoValor\').attr(\'data-id\', \'\');\r\n        $(\'#btnSalvarNovoValor\').attr(\'data-operacao\', \'I\');\r\n\r\n    }\r\n\r\n    function editarCampoDesc(id) {\r\n        $(\'#divModalValoresExcluidosErro\').modal(\'show\');\r\n        $(\'#areavalor\').attr(\'data-id\', $(\"#valor\" + id.toString()).val());\r\n        $(\'#areavalor\').attr(\'data-operacao\', \'U\');\r\n        $(\'#btnSalvarNovoValor\').attr(\'data-id\', id);\r\n        $(\'#btnSalvarNovoValor\').attr(\'data-operacao\', \'U\');\r\n    }\r\n\r\n    function salvarNovoValor() {\r\n        if ($(\'#areavalor\').val().length <= 0) {\r\n            view.notificacao(\"Ação não realizada\", \"Não foi informado nenhum cam");
            WriteLiteral(@"po valor, verifique!"", ""x"");
                return;
            }
            if ($('#btnSalvarNovoValor').attr('data-operacao') == 'I') {
                var array = ($('#areavalor').val().replace(/\n/g, ',')).split(',')

                for (var i = 0; i < array.length; i++) {

                    var newid = guid();
                    var idRegistroCampoAtual = $('#divModalValoresExcluidosErro').attr('data-id');
                    $('#tabelaValoresExcluidos').append(""<tr id='p1"" + newid + ""'>"" +
                        ""<td colspan='2' style='width:520px;'>"" +
                        ""<input class='ui input' type='text' id='valor"" + newid + ""' value='"" + array[i] +
                        ""' />"" +
                        ""</td>"" +
                        ""<td colspan='2' style='width:60px; text-align: right; padding-right:2px; position:absolute'>"" +
                        ""<div id='botao"" + newid + ""'>"" +
                        ""<button class='ui inverted red button' onclick='view.dicionario.deletarValorExcluido(\"""" + newid + ""\"")'><i class='bi bi-trash'></i></button>"" +
                        ""</div>"" +
                        ""</td>"" +
                        ""</tr>"");
                }
                $(""#divModalValoresExcluidosErro"").modal(""hide"");

            }
            else {
                var newid = $(""#btnSalvarNovoValor"").attr(""data-id"");
                $('#valor' + newid).val('');
                $('#valor' + newid).val($('#areavalor').val());
            }
        }
</script>
");
        }
        #pragma warning restore 1998

        /// <summary>The request being rendered (the page reads its query string).</summary>
        private global::Microsoft.AspNetCore.Http.HttpRequest Request => Context.Request;
    }
}
#pragma warning restore 1591
