#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Ajuda_Ajuda), @"mvc.1.0.view", @"/Views/Ajuda/Ajuda.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "C:\MyApps\BIWebIA\BIWebIA2026050901\Views\Ajuda\Ajuda.cshtml"
using System.Runtime.InteropServices

#line default
#line hidden
#nullable disable
    ;
    using Microsoft.AspNetCore.Mvc.ModelBinding;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"c27f5d1618ca4fa851c9b46134e8819ab11e6dd71c0986112676128807eb0aa7", @"/Views/Ajuda/Ajuda.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Ajuda/Ajuda.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Ajuda_Ajuda : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            Layout = "_Layout";
            WriteLiteral(@"
<style>
    /* Whats-suporte-270826: tipografia compacta e layout moderno da página Ajuda. */
    .ajuda-pagina {
        align-items:flex-start;
        font-family:Inter, ""Segoe UI Variable"", ""Segoe UI"", Roboto, Arial, sans-serif;
        font-size:13px;
        color:#263246;
    }
    .ajuda-coluna-suporte { padding-right:10px; }
    .ajuda-coluna-lateral { padding-left:10px; }
    .ajuda-secao-titulo {
        margin:0 0 10px;
        padding:0 0 9px;
        color:#182334;
        font-size:20px;
        font-weight:650;
        letter-spacing:-.25px;
        border-bottom:1px solid #e5e9ef;
    }
    .ajuda-suporte-ia { height:440px; display:flex; flex-direction:column; overflow:hidden; border:1px solid #dfe5ec; border-radius:10px; background:#fff; box-shadow:0 6px 18px rgba(31,42,55,.05); }
    .ajuda-suporte-ia-cabecalho { padding:11px 14px; border-bottom:1px solid #e7ebf0; background:#f8fafc; color:#263246; }
    .ajuda-suporte-ia-cabecalho strong { display:block; font-size:14px; font-weight:650; }
    .ajuda-suporte-ia-cabecalho span { font-size:11.5px; color:#6c7685; }
    .ajuda-suporte-ia-conversa { flex:1 1 auto; overflow-y:auto; padding:12px 14px; background:#fff; }
    .ajuda-suporte-ia-msg { max-width:92%; margin-bottom:8px; padding:8px 11px; font-size:12.5px; line-height:1.42; border-radius:9px; overflow-wrap:anywhere; }
    .ajuda-suporte-ia-msg.assistente { margin-right:auto; color:#263246; background:#f1f4f8; }
    .ajuda-suporte-ia-msg.usuario { margin-left:auto; color:#fff; background:#c62828; }
    .ajuda-suporte-ia-entrada { display:flex; gap:7px; padding:9px 10px; border-top:1px solid #e7ebf0; background:#fff; }
    .ajuda-suporte-ia-entrada input { flex:1 1 auto; min-width:0; height:38px; padding:7px 11px; font-size:12.5px; border:1px solid #ccd5df; border-radius:8px; outline:none; }
    .ajuda-suporte-ia-entrada input:focus { border-color:#c62828; box-shadow:0 0 0 3px rgba(198,40,40,.10); }
    .ajuda-suporte-ia-entrada button { min-width:76px; height:38px; padding:0 12px; font-size:12px; border:0; border-radius:8px; color:#fff; background:#c62828; cursor:pointer; }
    .ajuda-suporte-ia-entrada button:disabled { cursor:wait; opacity:.65; }

    .ajuda-lateral-card {
        margin-bottom:0;
        padding:10px;
        border:1px solid #e0e6ed;
        border-radius:10px;
        background:#fff;
        box-shadow:0 6px 18px rgba(31,42,55,.04);
    }
    .ajuda-lateral-card .ajuda-secao-titulo { font-size:16px; margin-bottom:6px; padding-bottom:6px; }
    .ajuda-links { display:flex; flex-direction:column; gap:4px; }
    .ajuda-links a {
        display:flex;
        align-items:center;
        gap:7px;
        min-height:34px;
        padding:4px 7px;
        color:#177f96;
        font-size:12.5px;
        font-weight:600;
        text-decoration:none;
        border:1px solid transparent;
        border-radius:8px;
        background:#f8fafc;
        transition:background-color .18s ease, border-color .18s ease, transform .18s ease;
    }
    .ajuda-links a:hover { color:#126a7d; border-color:#d8e1ea; background:#fff; transform:translateX(2px); }
    .ajuda-link-icone {
        display:inline-flex;
        align-items:center;
        justify-content:center;
        width:26px;
        height:26px;
        flex:0 0 26px;
        font-size:13px;
        font-style:normal;
        border-radius:9px;
        box-shadow:inset 0 0 0 1px rgba(15,23,42,.06);
    }
    .ajuda-link-icone.manual { background:#eaf2ff; }
    .ajuda-link-icone.base { background:#eaf4f7; }
    .ajuda-link-icone.youtube { color:#d71920; background:#feecec; }
    .ajuda-link-icone.chamados { background:#fff2d9; }
    .ajuda-link-icone.download { color:#176b45; background:#e8f7ef; }
    .ajuda-link-icone.whatsapp { color:#fff; background:linear-gradient(135deg,#25d366,#128c7e); }
    .ajuda-versao-texto { font-size:11.5px; line-height:1.45; color:#687384; }
    .ajuda-versao-texto label { display:block; margin:0 0 4px; font-size:11.5px; }
    .ajuda-versao-texto p { margin:8px 0 0; color:#7c8796; }
    .ajuda-versao-texto a { color:#177f96; font-weight:600; text-decoration:none; }
    .ajuda-versao-inline { margin-top:8px; padding-top:7px; border-top:1px solid #e5e9ef; color:#687384; font-size:10.5px; line-height:1.3; }
    .ajuda-versao-inline strong { display:block; margin-bottom:2px; color:#263246; font-size:11.5px; }
    .ajuda-versao-inline label { display:block; margin:0; font-weight:400; }
    .ajuda-versao-inline a { display:inline-block; margin-top:3px; color:#177f96; font-weight:600; text-decoration:none; }

    ");
            WriteLiteral(@"@media (max-width:991px) {
        .ajuda-coluna-suporte { padding-right:15px; margin-bottom:18px; }
        .ajuda-coluna-lateral { padding-left:15px; }
        .ajuda-suporte-ia { height:390px; }
    }
    ");
            WriteLiteral(@"@media (max-width:576px) {
        .ajuda-suporte-ia { height:320px; }
        .ajuda-suporte-ia-msg { max-width:96%; }
        .ajuda-suporte-ia-entrada button { min-width:48px; }
        .ajuda-suporte-ia-entrada button span { display:none; }
    }
</style>

");
#nullable restore
#line 105 "C:\MyApps\BIWebIA\BIWebIA2026050901\Views\Ajuda\Ajuda.cshtml"
 using (Html.BeginForm("", "", new { ReturnUrl = ViewBag.ReturnUrl }, FormMethod.Post, true, new { @class = "form-signin", name = "form" }))
{

#line default
#line hidden
#nullable disable
            WriteLiteral(@"            <div class=""container-fluid"" runat=""server"">
                <div class=""tile"">

                    <!-- Whats-suporte-270826: layout 8/4 mantém o chat amplo e a lateral compacta. -->
                    <div class=""row ajuda-pagina"">
                        <section class=""col-lg-8 col-md-12 ajuda-coluna-suporte"">
                            <h2 class=""ajuda-secao-titulo"">Ajuda</h2>
                            <!-- Whats-suporte-270826: chat embutido usa o mesmo fluxo tp=sup. -->
                            <div class=""ajuda-suporte-ia"">
                                <div class=""ajuda-suporte-ia-cabecalho"">
                                    <strong>💡 Suporte com IA</strong>
                                    <span>Pergunte sobre funcionalidades, configurações e utilização do sistema.</span>
                                </div>
                                <div id=""ajudaSuporteConversa"" class=""ajuda-suporte-ia-conversa"" aria-live=""polite"">
                                    <div class=""ajuda-suporte-ia-msg assistente"">Olá! Como podemos ajudar?</div>
                                </div>
                                <div class=""ajuda-suporte-ia-entrada"">
                                    <input id=""ajudaSuportePergunta"" type=""text"" maxlength=""1500""
                                           autocomplete=""off"" placeholder=""Digite sua dúvida sobre o FenraVel..."" />
                                    <button id=""ajudaSuporteEnviar"" type=""button"">➤ <span>Enviar</span></button>
                                </div>
                            </div>
                        </section>

                        <aside class=""col-lg-4 col-md-12 ajuda-coluna-lateral"">
                            <div class=""ajuda-lateral-card"">
                                <h2 class=""ajuda-secao-titulo"">Links Úteis</h2>
                                <div class=""ajuda-links"">
                                    <a href=""https://portal.support.example/Login""
                                       target=""_blank"" rel=""noopener noreferrer"">
                                        <span class=""ajuda-link-icone base"" aria-hidden=""true"">📚</span>
                                        <span>Base de Conhecimento <small>(Abrir no Portal)</small></span>
                                    </a>
                                    <a href=""https://portal.support.example/Login""
                                       target=""_blank"" rel=""noopener noreferrer"">
                                        <span class=""ajuda-link-icone base"" aria-hidden=""true"">🕘</span>
                                        <span>Histórico de Versões <small>(Abrir no Portal)</small></span>
                                    </a>
                                    <a href=""https://portal.support.example/Manuais""
                                       target=""_blank"" rel=""noopener noreferrer"">
                                        <span class=""ajuda-link-icone manual"" aria-hidden=""true"">📚</span>
                                        <span>Manuais</span>
                                    </a>
                                    <a href=""https://www.youtube.com/watch?v=rZpBQSnUQwI&list=PLR92XJbgIINFdEN2w-3e7ssuBu_tB6csi""
                                       target=""_blank"" rel=""noopener noreferrer"">
                                        <span class=""ajuda-link-icone youtube"" aria-hidden=""true"">▶</span>
                                        <span>Playlist Tutoriais</span>
                                    </a>
                                    <a href=""https://portal.support.example/Setup/BIWebIALinux.zip""
                                       target=""_blank"" rel=""noopener noreferrer"">
                                        <span class=""ajuda-link-icone download"" aria-hidden=""true"">⬇</span>
                                        <span>Baixar Versão 8 Linux</span>
                                    </a>
                                    <a href=""https://portal.support.example/Setup/FenraVel%20Setup%20Web%20IA.zip""
                                       target=""_blank"" rel=""noopener noreferrer"">
                                        <span class=""ajuda-link-icone download"" aria-hidden=""true"">⬇</span>
                                        <span>Baixar Versão 8 Windows</span>
                                    </a>
                                    <a href=""https://portal.support.example/Setup/FenraVel%20Setup%20Desktop.zip""
                                       target=""_blank"" rel=""noopener noreferrer"">
                                        <span class=""ajuda-link-icone download"" aria-hidden=""true"">⬇</span>
                                        <span>Baixar Versão Desktop</span>
                                    </a>
                                    <a href=""https://portal.support.example/Login""
                                       target=""_blank"" rel=""noopener noreferrer"">
                                        <span class=""ajuda-link-icone chamados"" aria-hidden=""true"">🎫</span>
                                        <span>Abertura de Chamados</span>
                                    </a>
                                    <a href=""https://wa.me/555155550100""
                                       target=""_blank"" rel=""noopener noreferrer"">
                                        <span class=""ajuda-link-icone whatsapp"" aria-hidden=""true"">☎</span>
                                        <span>WhatsApp: (51) 5555-0100</span>
                                    </a>
                                </div>
                                <div class=""ajuda-versao-inline"">
                                    <strong>Versão</strong>
                                    <label id=""Labelatual"">");
#nullable restore
#line 165 "C:\MyApps\BIWebIA\BIWebIA2026050901\Views\Ajuda\Ajuda.cshtml"
                                                      Write(ViewBag.LabelatualText);

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\n                                    <label id=\"Labelver\">");
#nullable restore
#line 166 "C:\MyApps\BIWebIA\BIWebIA2026050901\Views\Ajuda\Ajuda.cshtml"
                                                   Write(ViewBag.LabelverText);

#line default
#line hidden
#nullable disable
            WriteLiteral("</label>\n                                    <a href=\"/Configuracoes/Funcionalidades?abrir=atualizar#collapseupd\">Ver atualização</a>\n                                </div>\n                            </div>\n                        </aside>\n                    </div>\n            <input id=\"tema\" type=\"hidden\" runat=\"server\" />\n        </div>\r\n    </div>\r\n");
#nullable restore
#line 181 "C:\MyApps\BIWebIA\BIWebIA2026050901\Views\Ajuda\Ajuda.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
<script>
    // Whats-suporte-270826: reutiliza GerarIASaude com tp=sup sem duplicar backend.
    (function () {
        const conversa = document.getElementById(""ajudaSuporteConversa"");
        const pergunta = document.getElementById(""ajudaSuportePergunta"");
        const enviar = document.getElementById(""ajudaSuporteEnviar"");
        if (!conversa || !pergunta || !enviar) return;

        function escaparHtml(valor) {
            const elemento = document.createElement(""div"");
            elemento.textContent = valor == null ? """" : String(valor);
            return elemento.innerHTML.replace(/""/g, ""&quot;"");
        }

        function formatarResposta(valor) {
            let texto = valor == null ? """" : String(valor);
            texto = texto.replace(/<br\s*\/?>/gi, ""\n"");
            texto = escaparHtml(texto);
            texto = texto.replace(/\*\*([^*]+)\*\*/g, ""<strong>$1</strong>"");
            texto = texto.replace(
                /(https?:\/\/[^\s<]+)/g,
                '<a href=""$1"" target=""_blank"" rel=""noopener nor");
            WriteLiteral(@"eferrer"">$1</a>');
            return texto.replace(/\r?\n/g, ""<br/>"");
        }

        function adicionarMensagem(tipo, conteudo, formatar) {
            const item = document.createElement(""div"");
            item.className = ""ajuda-suporte-ia-msg "" + tipo;
            if (formatar) item.innerHTML = formatarResposta(conteudo);
            else item.textContent = conteudo;
            conversa.appendChild(item);
            conversa.scrollTop = conversa.scrollHeight;
            return item;
        }

        async function consultarSuporte() {
            const texto = pergunta.value.trim();
            if (!texto || enviar.disabled) return;

            adicionarMensagem(""usuario"", texto, false);
            pergunta.value = """";
            enviar.disabled = true;
            pergunta.disabled = true;
            const processando = adicionarMensagem(
                ""assistente"", ""Consultando a documentação do FenraVel..."", false);

            try {
                const resposta = await fetch(""/DefaultW");
            WriteLiteral(@"eb/GerarIASaude"", {
                    method: ""POST"",
                    headers: { ""Content-Type"": ""application/json"" },
                    body: JSON.stringify({
                        Pergunta: texto,
                        Prompt: """",
                        Resultado: null,
                        historico: ""nao"",
                        Indicadores: null,
                        arquivopdf: """",
                        tp: ""sup"",
                        canal: ""ajuda""
                    })
                });

                if (!resposta.ok)
                    throw new Error(""Não foi possível consultar o suporte agora."");

                const retorno = await resposta.json();
                processando.innerHTML = formatarResposta(
                    retorno && retorno.ok
                        ? retorno.message
                        : (retorno && retorno.message) ||
                          ""Não foi possível concluir a consulta agora."");
            } catch (erro) {
                pr");
            WriteLiteral(@"ocessando.textContent =
                    erro && erro.message
                        ? erro.message
                        : ""Não foi possível consultar o suporte agora."";
            } finally {
                enviar.disabled = false;
                pergunta.disabled = false;
                pergunta.focus();
                conversa.scrollTop = conversa.scrollHeight;
            }
        }

        enviar.addEventListener(""click"", consultarSuporte);
        pergunta.addEventListener(""keydown"", function (evento) {
            if (evento.key === ""Enter"") {
                evento.preventDefault();
                consultarSuporte();
            }
        });
    })();
</script>
");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
