#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Mvc.ViewFeatures; 
    using DevExpress.DashboardAspNetCore;
    internal sealed partial class Views_DefaultWeb_DefaultWeb : Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        private sealed partial class aga 
        {
            /// <summary>The page the option texts are written to.</summary>
            internal Views_DefaultWeb_DefaultWeb ndc;
            /// <summary>The mobile layout mode the page worked out, captured for the layout options.</summary>
            internal global::DevExpress.DashboardWeb.MobileLayoutMode dashboardMobileLayoutMode;

            internal async Task nei()
            {
                // The surrounding line breaks and spaces are part of the literal; the browser
                // collapses them when rendering, but they remain in the option text sent to the
                // page.
                ndc.WriteLiteral("\r\n                Enviar agora\r\n            ");
            }

            internal async Task nej()
            {
                ndc.WriteLiteral("\r\n                A cada N horas\r\n            ");
            }

            internal async Task nek()
            {
                ndc.WriteLiteral("\r\n                Todo dia às\r\n            ");
            }

            internal void nel(DevExpress.DashboardAspNetCore.DashboardMobileLayoutOptionBuilder x)
            {
                // Passes the value of dashboardMobileLayoutMode through unchanged, so the
                // dashboard's mobile layout follows that field rather than being set here.
                x.MobileLayoutEnabled(dashboardMobileLayoutMode);
            }

            internal async Task nem()
            {
                // Written without surrounding whitespace, unlike the send-timing labels, so this
                // text reaches the page exactly as shown.
                ndc.WriteLiteral("Selecione o campo...");
            }

            internal async Task nen()
            {
                ndc.WriteLiteral("Automático");
            }

            internal async Task neo()
            {
                ndc.WriteLiteral("Geral");
            }

            internal async Task nep()
            {
                ndc.WriteLiteral("Número");
            }

            internal async Task neq()
            {
                ndc.WriteLiteral("Monetário");
            }

            internal async Task ner()
            {
                ndc.WriteLiteral("Científico");
            }

            internal async Task nes()
            {
                ndc.WriteLiteral("Percentual");
            }

            internal async Task net()
            {
                ndc.WriteLiteral("Auto");
            }

            /// <summary>
            /// These unit labels stay in English while their neighbours are in Portuguese; changing
            /// one set does not change the other.
            /// </summary>
            internal async Task neu()
            {
                ndc.WriteLiteral("Ones");
            }

            internal async Task nev()
            {
                ndc.WriteLiteral("Thousands");
            }

            internal async Task nex()
            {
                ndc.WriteLiteral("Millions");
            }

            internal async Task ney()
            {
                ndc.WriteLiteral("Billions");
            }

            internal async Task nez()
            {
                ndc.WriteLiteral("Máximo");
            }

            internal async Task nfa()
            {
                ndc.WriteLiteral("Meta");
            }

            internal async Task nfb()
            {
                ndc.WriteLiteral("Atual");
            }

            internal async Task nfc()
            {
                // Written as "&gt;" because the literal goes out unencoded; a bare ">" or "<"
                // would be read as markup inside the option element.
                ndc.WriteLiteral("&gt;");
            }

            internal async Task nfd()
            {
                ndc.WriteLiteral("=");
            }

            internal async Task nfe()
            {
                ndc.WriteLiteral("&gt;=");
            }

            internal async Task nff()
            {
                ndc.WriteLiteral("&lt;");
            }

            internal async Task nfg()
            {
                ndc.WriteLiteral("&lt;=");
            }

            internal async Task nfh()
            {
                ndc.WriteLiteral("Somente WhatsApp");
            }

            internal async Task nfi()
            {
                ndc.WriteLiteral("Somente email");
            }

            internal async Task nfj()
            {
                ndc.WriteLiteral("WhatsApp e email");
            }

            internal async Task nfk()
            {
                ndc.WriteLiteral("Usar modelo configurado");
            }

            internal async Task nfl()
            {
                ndc.WriteLiteral("Padrão do modelo");
            }

            /// <summary>
            /// This second run of comparison operators lists "&gt;" first and "=" last, while the
            /// earlier run puts "=" second; the two lists do not share one order.
            /// </summary>
            internal async Task nfm()
            {
                ndc.WriteLiteral("&gt;");
            }

            internal async Task nfn()
            {
                ndc.WriteLiteral("&gt;=");
            }

            internal async Task nfo()
            {
                ndc.WriteLiteral("&lt;");
            }

            internal async Task nfp()
            {
                ndc.WriteLiteral("&lt;=");
            }

            internal async Task nfq()
            {
                ndc.WriteLiteral("=");
            }

            internal async Task nfr()
            {
                ndc.WriteLiteral("Mensagens (canal do usuário)");
            }

            internal async Task nfs()
            {
                ndc.WriteLiteral("Telegram");
            }

            internal async Task nft()
            {
                ndc.WriteLiteral("Telegram + E-mail");
            }

            internal async Task nfu()
            {
                ndc.WriteLiteral("E-mail");
            }

            internal async Task nfv()
            {
                ndc.WriteLiteral("Mensagens + E-mail");
            }
        }
    }
}
#pragma warning restore 1591
