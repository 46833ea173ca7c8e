/*
 * Writes the fixed texts of the dashboard page's select options into the page's output, one method
 * per option, and passes a mobile layout mode on to the dashboard's mobile layout builder. Each
 * text method writes its literal through the page held in pagina, so that field must be set before
 * any of them runs; otherwise the call fails with a NullReferenceException. ConfigureMobileLayout
 * reads dashboardMobileLayoutMode, so that value has to be assigned before the builder invokes it.
 * The methods are marked async but contain no await, so each completes synchronously and returns
 * an already finished Task.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Mvc.ViewFeatures; 
    using DevExpress.DashboardAspNetCore;
    internal sealed partial class Views_DefaultWeb_DefaultWeb : Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        private sealed partial class OpcoesPagina 
        {
            /// <summary>The page the option texts are written to.</summary>
            internal Views_DefaultWeb_DefaultWeb pagina;
            /// <summary>The mobile layout mode the page worked out, captured for the layout options.</summary>
            internal global::DevExpress.DashboardWeb.MobileLayoutMode dashboardMobileLayoutMode;

            /// <summary>
            /// Writes the literal with its surrounding line breaks and indentation, so the option's
            /// text keeps that whitespace in the page.
            /// </summary>
            internal async Task OpcaoEnviarAgora()
            {
                pagina.WriteLiteral("\r\n                Enviar agora\r\n            ");
            }

            internal async Task OpcaoACadaNHoras()
            {
                pagina.WriteLiteral("\r\n                A cada N horas\r\n            ");
            }

            internal async Task OpcaoTodoDiaAs()
            {
                pagina.WriteLiteral("\r\n                Todo dia às\r\n            ");
            }

            /// <summary>
            /// Works as a callback for the dashboard's mobile layout options. It only forwards the
            /// captured mode and adds nothing of its own.
            /// </summary>
            internal void ConfigureMobileLayout(DevExpress.DashboardAspNetCore.DashboardMobileLayoutOptionBuilder x)
            {
                // Whatever value dashboardMobileLayoutMode holds at call time is used, including
                // the enum's default if it was never assigned.
                x.MobileLayoutEnabled(dashboardMobileLayoutMode);
            }

            /// <summary>
            /// From here on the texts have no surrounding whitespace, so the option's text is
            /// exactly the string written.
            /// </summary>
            internal async Task OpcaoSelecioneCampo()
            {
                pagina.WriteLiteral("Selecione o campo...");
            }

            /// <summary>
            /// The format texts below are written as raw literals, so the accented characters go
            /// out unescaped and rely on the response's encoding to show correctly.
            /// </summary>
            internal async Task OpcaoFormatoAutomatico()
            {
                pagina.WriteLiteral("Automático");
            }

            internal async Task OpcaoFormatoGeral()
            {
                pagina.WriteLiteral("Geral");
            }

            internal async Task OpcaoFormatoNumero()
            {
                pagina.WriteLiteral("Número");
            }

            internal async Task OpcaoFormatoMonetario()
            {
                pagina.WriteLiteral("Monetário");
            }

            internal async Task OpcaoFormatoCientifico()
            {
                pagina.WriteLiteral("Científico");
            }

            internal async Task OpcaoFormatoPercentual()
            {
                pagina.WriteLiteral("Percentual");
            }

            /// <summary>
            /// The unit texts are written in English, unlike the Portuguese texts around them, and
            /// go out exactly as given.
            /// </summary>
            internal async Task OpcaoUnidadeAuto()
            {
                pagina.WriteLiteral("Auto");
            }

            internal async Task OpcaoUnidadeOnes()
            {
                pagina.WriteLiteral("Ones");
            }

            internal async Task OpcaoUnidadeThousands()
            {
                pagina.WriteLiteral("Thousands");
            }

            internal async Task OpcaoUnidadeMillions()
            {
                pagina.WriteLiteral("Millions");
            }

            internal async Task OpcaoUnidadeBillions()
            {
                pagina.WriteLiteral("Billions");
            }

            /// <summary>
            /// Plain words with no markup characters, so they need no entity encoding.
            /// </summary>
            internal async Task OpcaoMaximo()
            {
                pagina.WriteLiteral("Máximo");
            }

            internal async Task OpcaoMeta()
            {
                pagina.WriteLiteral("Meta");
            }

            internal async Task OpcaoAtual()
            {
                pagina.WriteLiteral("Atual");
            }

            internal async Task OpcaoMaiorQue()
            {
                // Written as "&gt;" because the literal goes out unencoded; a bare ">" or "<"
                // would be read as markup inside the option element.
                pagina.WriteLiteral("&gt;");
            }

            /// <summary>
            /// An equals sign is not a markup character, so unlike the other comparison texts it is
            /// written as is.
            /// </summary>
            internal async Task OpcaoIgual()
            {
                pagina.WriteLiteral("=");
            }

            /// <summary>
            /// The entity form keeps the browser from treating the angle bracket as markup; the
            /// result shows as &gt;= to the user.
            /// </summary>
            internal async Task OpcaoMaiorOuIgual()
            {
                pagina.WriteLiteral("&gt;=");
            }

            internal async Task OpcaoMenorQue()
            {
                pagina.WriteLiteral("&lt;");
            }

            internal async Task OpcaoMenorOuIgual()
            {
                pagina.WriteLiteral("&lt;=");
            }

            /// <summary>
            /// The channel texts are plain words with no markup characters, so they go out as
            /// written.
            /// </summary>
            internal async Task OpcaoCanalSomenteWhatsApp()
            {
                pagina.WriteLiteral("Somente WhatsApp");
            }

            internal async Task OpcaoCanalSomenteEmail()
            {
                pagina.WriteLiteral("Somente email");
            }

            internal async Task OpcaoCanalWhatsAppEEmail()
            {
                pagina.WriteLiteral("WhatsApp e email");
            }

            /// <summary>
            /// Writes only the label; the option's value is set wherever this method is called.
            /// </summary>
            internal async Task OpcaoUsarModeloConfigurado()
            {
                pagina.WriteLiteral("Usar modelo configurado");
            }

            internal async Task OpcaoPadraoDoModelo()
            {
                pagina.WriteLiteral("Padrão do modelo");
            }

            /// <summary>
            /// Writes the same entity-encoded texts as the first comparison group, for a second
            /// list. Each group can be changed on its own without affecting the other.
            /// </summary>
            internal async Task OpcaoMaiorQueSegundaLista()
            {
                pagina.WriteLiteral("&gt;");
            }

            internal async Task OpcaoMaiorOuIgualSegundaLista()
            {
                pagina.WriteLiteral("&gt;=");
            }

            internal async Task OpcaoMenorQueSegundaLista()
            {
                pagina.WriteLiteral("&lt;");
            }

            internal async Task OpcaoMenorOuIgualSegundaLista()
            {
                pagina.WriteLiteral("&lt;=");
            }

            internal async Task OpcaoIgualSegundaLista()
            {
                pagina.WriteLiteral("=");
            }

            /// <summary>
            /// Contains parentheses and an accented letter but no markup characters, so no encoding
            /// is needed.
            /// </summary>
            internal async Task OpcaoCanalMensagens()
            {
                pagina.WriteLiteral("Mensagens (canal do usuário)");
            }

            internal async Task OpcaoCanalTelegram()
            {
                pagina.WriteLiteral("Telegram");
            }

            /// <summary>
            /// The plus sign is plain text in HTML and is written unencoded.
            /// </summary>
            internal async Task OpcaoCanalTelegramEEmail()
            {
                pagina.WriteLiteral("Telegram + E-mail");
            }

            internal async Task OpcaoCanalEmail()
            {
                pagina.WriteLiteral("E-mail");
            }

            internal async Task OpcaoCanalMensagensEEmail()
            {
                pagina.WriteLiteral("Mensagens + E-mail");
            }
        }
    }
}
#pragma warning restore 1591
