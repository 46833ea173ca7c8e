    using Microsoft.AspNetCore.Mvc;
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using Microsoft.VisualBasic;
    
    namespace TelleNo.Architecture.Web.Controllers
    {
        public partial class DefaultWebController : BaseController
        {
            /// <summary>
            /// Returns the component's Configuracao, or null when any exception escapes the body;
            /// grava_log then receives retornoLerDadosCSV, which rises from 0 to 7 at fixed points,
            /// so a logged 3 means the failure came from the pivot row loop, after step 3 and
            /// before step 4. Reading can also write: it may create the prompts folder, copy gauge
            /// scales, palettes and rules out of older files, insert rows into Alertas and append
            /// to the npaleta context value, so calling it twice does not leave everything as it
            /// was.
            /// </summary>
            [HttpPost]
            public Configuracao ObtenhaFormatacoesComponente([FromBody] Prop ndados)
            {
                // Declared outside the try so the catch at the end can log it; while it is still 0
                // the failure happened before the prompts section, which includes any problem with
                // the request itself or with the scalar settings.
                int retornoLerDadosCSV = 0;
                try
                {
                    Configuracao config = new Configuracao();
                    string dashboard = ndados.dashboard;
                    string componenteId = ndados.componenteId;
                    // Both names become parts of file paths (the component .ini, the info memo,
                    // the palette file and the prompts file). A name containing a slash or
                    // backslash, equal to '..' or rooted is refused here, and the outer catch
                    // turns the exception into a null result. A null name passes this check.
                    if (!SegmentoDeCaminho(dashboard) || !SegmentoDeCaminho(componenteId))
                    {
                        throw new ArgumentException("Nome de dashboard ou componente inválido.");
                    }
                    string[] arrPivotRows = ndados.arrPivotRows;
                    string[] arrFields = null;
                    // arrFields stays null when the request sends an empty array, and that turns
                    // off both the pivot row section and the popup field section further down; a
                    // request without arrFields at all throws here instead, and the outer catch
                    // returns null with step 0.
                    if (ndados.arrFields.Length > 0)
                    {
                        arrFields = ndados.arrFields;
                    }
                    // filecorp holds the lines every rreadv1 call below searches, so the settings
                    // file is read from disk only once for all the scalar lookups.
                    string[] filecorp = null;
                    // The component settings file is pathformat(dashboard) + "/" + componenteId +
                    // ".ini"; for componenteId 'graf1' that ends in /graf1.ini. The same path is
                    // reused later as filecsv and for the gauge and notification rule reads.
                    string pathiasettings = pathformat(dashboard);
                    pathiasettings = pathiasettings + "/" + componenteId + ".ini";
                    pathiasettings = pathiasettings.Replace(@"/", @"/");
                    bool temArquivo = false;
                    // A file of three lines or fewer counts as empty, yet filecorp keeps those
                    // lines; they are replaced only if the fallback file below exists, so a short
                    // component file is still what the lookups search when formatacao.ini is
                    // absent. When neither file exists filecorp stays null and every rreadv1 call
                    // receives null.
                    if (System.IO.File.Exists(pathiasettings))
                    {
                        filecorp = System.IO.File.ReadAllLines(pathiasettings);
                        temArquivo = true;
                        if (filecorp.Length <= 3)
                        {
                            temArquivo = false; // arquivo vazio
                        }
                    }
    
                    // The fallback is the module-wide formatacao.ini under
                    // mpath("")/intranet/<modulo>, read explicitly as UTF-8. Its lines are
                    // searched with the same dashboard_componenteId sections as the component
                    // file, while the gauge and palette blocks further down look in it under
                    // modulo_dashboard_componenteId.
                    if (!temArquivo)
                    { // se o arquivo não tem conteúdo pego o arquivo da área fora do Intranet
                        string path = mpath("") + "/intranet/" + Session("modulo");
                        if (System.IO.File.Exists(path + "/formatacao.ini"))
                        {
                            filecorp = System.IO.File.ReadAllLines(path + "/formatacao.ini", Encoding.UTF8);
                        }
                    }
                    // Each setting is found by section and key in the in-memory lines and then
                    // trimmed; for dashboard 'vendas' and component 'graf1' the section is
                    // 'vendas_graf1'. The values are passed on as trimmed strings without any
                    // parsing, so checking and defaulting them is left to the consumer unless it
                    // is done below.
                    config.FontColor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-color"));
                    config.FontSize = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-size"));
                    config.Italic = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-italic"));
                    config.Bold = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-bold"));
                    config.Underline = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-underline"));
                    config.ColorBackground = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-color-background"));
                    // The ENVIAR and LIMPAR groups repeat the title font keys with the suffix
                    // glued to the key name, for example title-font-colorENVIAR, and each group
                    // fills its own set of properties.
                    config.FontColorENVIAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-colorENVIAR"));
                    config.FontSizeENVIAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-sizeENVIAR"));
                    config.ItalicENVIAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-italicENVIAR"));
                    config.BoldENVIAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-boldENVIAR"));
                    config.UnderlineENVIAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-underlineENVIAR"));
                    config.ColorBackgroundENVIAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-color-backgroundENVIAR"));
                    config.FontColorLIMPAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-colorLIMPAR"));
                    config.FontSizeLIMPAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-sizeLIMPAR"));
                    config.ItalicLIMPAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-italicLIMPAR"));
                    config.BoldLIMPAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-boldLIMPAR"));
                    config.UnderlineLIMPAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-underlineLIMPAR"));
                    config.ColorBackgroundLIMPAR = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-color-backgroundLIMPAR"));
                    config.CentralizarTituloComponente = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-center"));
                    // The content group (-conteudo) and the table header group (-titulo-tabela)
                    // add a hyphenated suffix to the title font keys instead of a glued one.
                    config.ItalicConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-italic-conteudo"));
                    config.BoldConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-bold-conteudo"));
                    config.UnderlineConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-underline-conteudo"));
                    config.FontColorConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-color-conteudo"));
                    config.FontSizeConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-size-conteudo"));
                    config.ColorBackgroundConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-color-background-conteudo"));
                    config.FontAlignConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-align-conteudo"));
                    config.ItalicTituloTabela = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-italic-titulo-tabela"));
                    config.BoldTituloTabela = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-bold-titulo-tabela"));
                    config.UnderlineTituloTabela = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-underline-titulo-tabela"));
                    config.FontColorTituloTabela = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-color-titulo-tabela"));
                    config.FontSizeTituloTabela = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-size-titulo-tabela"));
                    config.ColorBackgroundTituloTabela = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-color-background-titulo-tabela"));
                    config.FontAlignTituloTabela = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-align-titulo-tabela"));
                    // From here on many keys drop the title-font prefix, but they are read the
                    // same way, from the same section, into plain string properties.
                    config.BackgroundTransparency = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "background-transparency"));
                    config.OcultarIndicadorSubvalorGauge = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "ocultar-indicador-subvalor-gauge"));
                    config.corescala = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "corescala"));
                    config.wescala = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "wescala"));
                    config.igualarmeta = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "igualarmeta"));
    
                    // igualarmeta is the only one of these plain string settings given a default:
                    // an empty result becomes the text 'false'.
                    if (config.igualarmeta == "")
                    {
                        config.igualarmeta = "false";
                    }
    
                    config.RemoveBackgroundTransparencyFromTitle = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "remove-background-transparency-title"));
                    config.RemoverCorPreenchimentoMapaCalor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "ocultar-cor-preenchimento-mapacalor"));
                    config.ExtendBackgroundColorToTitle = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "extend-background-color-to-title"));
                    config.ComponenteColorIconTitle = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-icon-color"));
                    config.ColorLegendaChart = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "cor-legenda-chart"));
                    config.ColorBackgroundComponente = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "color-background"));
                    config.ColorBackgroundMarcadorComponente = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "color-marcador-background"));
                    config.ColorBackgroundMolduraChartComponente = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "color-moldura-chart"));
                    config.OcultarBotaoMaximizarTextbox = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "ocultar-botao-maximizar-textbox"));
                    config.OcultarBotaoExportarTextbox = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "ocultar-botao-exportar-textbox"));
                    config.FontBoldComboboxList = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-bold-combobox-list"));
                    config.FontItalicComboboxList = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-italic-combobox-list"));
                    config.FontColorComboboxList = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-color-combobox-list"));
                    config.FontColorBackgroundComboboxList = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-color-background-combobox-list"));
                    config.FontSizeComboboxList = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "title-font-size-combobox-list"));
                    config.DefaultBackgroundColorMapaCalor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "default-background-color-mapa-calor"));
                    config.DefaultBorderColorMapaCalor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "default-border-color-mapa-calor"));
                    config.RemoverLegendaMapaCalor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "ocultar-legenda-mapacalor"));
                    config.valorPaddingBarrasChart = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "padding-barras-chart"));
                    config.valorInicialEixoYChart = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "valor-inicial-eixo-y-chart"));
                    config.valorFinalEixoYChart = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "valor-final-eixo-y-chart"));
                    config.valorPaddingGrupoBarrasChart = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "padding-grupo-barras-chart"));
                    // These values, and later line height, margins and TamanhoMobile, go through
                    // snull with an empty string as its second argument, unlike the lines around
                    // them.
                    config.paginainicial = snull(Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "paginainicial")), "");
                    config.twidth = snull(Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "twidth")), "");
                    config.tcolor = snull(Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "tcolor")), "");
                    config.tcolorSelecionada = snull(Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "tcolorSelecionada")), "");
                    config.PaddingTopConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "padding-top-conteudo"));
                    config.PaddingRightConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "padding-right-conteudo"));
                    config.PaddingBottomConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "padding-bottom-conteudo"));
                    config.PaddingLeftConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "padding-left-conteudo"));
                    config.HeightConteudo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "height-conteudo"));
    
                    // Prompts IA: lê do arquivo de prompts do dashboard
                    retornoLerDadosCSV = 1;
                    // The prompts folder sits under mpathr(), the session company and the module,
                    // not under mpath("") like the other files here. It is created when missing,
                    // so even a read with no prompts can create directories.
                    string promptsdir = mpathr() + "/" + Session("lempresa") + "/intranet/" + Session("modulo") + "/prompts";
                    if (!Directory.Exists(promptsdir)) Directory.CreateDirectory(promptsdir);
                    // For module 'fin' and dashboard 'vendas' the file is prompts_fin_vendas.txt;
                    // one file serves every component of the dashboard.
                    string promptsini = promptsdir + "/prompts_" + Session("modulo") + "_" + dashboard + ".txt";
                    // When the file is absent, promptsia is not assigned and keeps whatever
                    // Configuracao starts with.
                    if (System.IO.File.Exists(promptsini))
                    {
                        var allLines = System.IO.File.ReadAllLines(promptsini).ToList();
                        // Lines have the form prompt|componenteId. A line without '|' applies to
                        // every component; otherwise the trimmed second field must equal
                        // componenteId exactly, case included. For componenteId 'graf1', the lines
                        // 'Resumo|graf1', 'Geral' and 'Meta|graf2' keep the first two.
                        var linhasDoComponente = allLines.Where(linha =>
                        {
                            var partes = linha.Split('|');
                            return partes.Length < 2 || partes[1].Trim() == componenteId;
                        }).ToList();
                        // Only the trimmed text before the first '|' of each kept line is
                        // returned, joined with \n, so the example above gives 'Resumo\nGeral'.
                        config.promptsia = string.Join("\n", linhasDoComponente.Select(l => l.Split('|')[0].Trim()));
                    }
    
                    config.lineheight = snull(Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "lineheight")), "");
                    config.margemtop = snull(Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "margemtop")), "");
                    config.margembottom = snull(Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "margembottom")), "");
                    config.margemleft = snull(Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "margemleft")), "");
                    config.margemright = snull(Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "margemright")), "");
    
                    // The info memo is
                    // mpath("")/intranet/<modulo>/formatacoes/<dashboard>/<componenteId>_info.memo,
                    // a plain text file whose whole content becomes TextBotaoInformacaoComponente;
                    // without the file the text stays empty.
                    var caminho = mpath("") + "/intranet/" + Session("modulo") + "/formatacoes/" + dashboard + "/";
                    var arquivo = caminho + componenteId + "_info.memo";
                    var nmtextobotaoinformacaocomponente = "";
                    if (System.IO.File.Exists(arquivo))
                    {
                        // Any read error is swallowed; the text then holds whatever lines were
                        // joined before the failure, possibly none, and the request goes on.
                        try
                        {
                            // The second argument false turns off detection of the encoding from a
                            // byte order mark, so the reader uses its default encoding.
                            using (StreamReader reader = new StreamReader(arquivo, false))
                            {
                                int contalinha = 0;
                                // Lines are joined with Environment.NewLine and no trailing
                                // newline is added, so a file with lines 'a' and 'b' yields 'a' +
                                // NewLine + 'b'; contalinha only tells the first line apart from
                                // the rest.
                                while (reader.Peek() != -1)
                                {
                                    if (contalinha == 0)
                                    {
                                        nmtextobotaoinformacaocomponente = reader.ReadLine();
                                    }
                                    else
                                    {
                                        nmtextobotaoinformacaocomponente = nmtextobotaoinformacaocomponente + Environment.NewLine + reader.ReadLine();
                                    }
                                    contalinha = contalinha + 1;
                                }
                            }
                        }
                        catch
                        {
    
                        }
                    }
                    config.TextBotaoInformacaoComponente = nmtextobotaoinformacaocomponente;
                    // Value and argument fonts use the font-...-value and font-...-argument keys,
                    // which also drop the title-font prefix.
                    config.FontSizeValor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "font-size-value"));
                    config.FontColorValor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "font-color-value"));
                    config.FontItalicValor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "font-italic-value"));
                    config.FontBoldValor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "font-bold-value"));
                    config.FontSizeArgumento = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "font-size-argument"));
                    config.FontColorArgumento = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "font-color-argument"));
                    config.FontItalicArgumento = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "font-italic-argument"));
                    config.FontBoldArgumento = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "font-bold-argument"));
                    config.TempoRolagemScrollGrid = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "tempo-rolagem-scroll-grid"));
    
                    // RodizioScrollGrid is set only for the exact text 'true'; any other value,
                    // including 'True' or 'S', leaves it untouched.
                    var statusrodiziorolagem = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "rodizio-scroll-grid"));
                    if (statusrodiziorolagem == "true")
                    {
                        config.RodizioScrollGrid = true;
                    }
    
                    // The S/N flags share one pattern: only 'S' gives true, while empty and 'N'
                    // give false. This one is set to false up front, so an unknown value such as
                    // 's' or 'Sim' also ends as false.
                    var lerTotalGeralGraficoStackedBar = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "total-geral-grafico-stackedbar"));
                    config.MostrarTotalStackedBarGrafico = false;
                    if (string.IsNullOrEmpty(lerTotalGeralGraficoStackedBar))
                    {
                        config.MostrarTotalStackedBarGrafico = false;
                    }
                    else if (lerTotalGeralGraficoStackedBar == "N")
                    {
                        config.MostrarTotalStackedBarGrafico = false;
                    }
                    else if (lerTotalGeralGraficoStackedBar == "S")
                    {
                        config.MostrarTotalStackedBarGrafico = true;
                    }
                    retornoLerDadosCSV = 2;
                    // Unlike the stacked bar flag, this flag and the two pie chart flags are not
                    // reset first, so a value other than empty, 'N' or 'S' leaves the property at
                    // its initial value in Configuracao.
                    var lerTotalGeralGrafico = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "total-geral-grafico"));
                    if (string.IsNullOrEmpty(lerTotalGeralGrafico))
                    {
                        config.MostrarTotalGeralGrafico = false;
                    }
                    else if (lerTotalGeralGrafico == "N")
                    {
                        config.MostrarTotalGeralGrafico = false;
                    }
                    else if (lerTotalGeralGrafico == "S")
                    {
                        config.MostrarTotalGeralGrafico = true;
                    }
                    var lerLegendaPieChart = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "legenda-pie-chart"));
                    if (string.IsNullOrEmpty(lerLegendaPieChart))
                    {
                        config.MostrarLegendaPieChart = false;
                    }
                    else if (lerLegendaPieChart == "N")
                    {
                        config.MostrarLegendaPieChart = false;
                    }
                    else if (lerLegendaPieChart == "S")
                    {
                        config.MostrarLegendaPieChart = true;
                    }
                    // Pie legend format, heat map value format and heat map decimal places are
                    // copied as trimmed strings with no check on their content.
                    var lerformatacaoLegendaPieChart = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "legenda-formato-pie-chart"));
                    config.FormatacaoLegendaPieChart = lerformatacaoLegendaPieChart;
                    var lerformatacaoValorHeatMap = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "valor-formato-heat-map"));
                    config.FormatacaoValorHeatMap = lerformatacaoValorHeatMap;
                    var lercasasdecimaisHeatMap = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "casas-decimais-formato-heat-map"));
                    config.CasasDecimaisHeatMap = lercasasdecimaisHeatMap;
                    config.TamanhoMobile = snull(Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "tamanho-mobile")), "");
                    config.SufixoTotalGeralGrafico = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "sufixo-total-geral-grafico"));
                    var lerTotalGeralPieChart = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "total-geral-pie-chart"));
                    if (string.IsNullOrEmpty(lerTotalGeralPieChart))
                    {
                        config.MostrarTotalGeralPieChart = false;
                    }
                    else if (lerTotalGeralPieChart == "N")
                    {
                        config.MostrarTotalGeralPieChart = false;
                    }
                    else if (lerTotalGeralPieChart == "S")
                    {
                        config.MostrarTotalGeralPieChart = true;
                    }
                    config.SufixoTotalGeralPieChart = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "sufixo-total-geral-pie-chart"));
                    config.AlignVerticalPieChart = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "align-vertical-pie-chart"));
                    config.ComponenteImageBackground = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "componente-image-background"));
                    config.ComponenteCardImage = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "componente-card-image"));
                    config.ComponenteCardImageLargura = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "componente-card-image-largura"));
                    config.ComponenteMapaGeojson = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "componente-mapa-geojson"));
                    config.ModoTamanhoImagemFundo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "componente-modo-image-background"));
                    config.ApplyImageToTitle = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "apply-background-image-title"));
                    config.ColorBackgroundDateFilterSelecionado = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "color-background-datefilter-selecionado"));
                    // Step 3: a failure from here until step 4 comes from the pivot row loop.
                    retornoLerDadosCSV = 3;
                    // carregar configurações de RowsPivot
                    config.RowsPivot = new List<ItemsDictionary>();
    
    
                    // RowsPivot is always a list, empty when arrFields is null; each entry pairs a
                    // row name with an HTML text input prefilled with that row's stored size.
                    if (arrFields != null)
                    {
                        // Row sizes are looked up relative to mpath("")/intranet/<modulo>, the
                        // same folder that holds formatacao.ini.
                        var path = mpath("") + "/intranet/" + Session("modulo");
                        path = path.Replace("/", @"/");
                        // arrFields é um array
                        foreach (var linhapivot in arrFields)
                        {
                            var itemrowpivot = new ItemsDictionary();
                            // The size is fetched for every entry, including empty names that are
                            // skipped afterwards.
                            var gettamanhorowpivot = ObtenhaTamanhoLinhaPivotPeloNomeLinha(componenteId, linhapivot, path, dashboard);
                            var nomelinha = linhapivot;
                            // Strings.InStr is 1-based and returns 0 when ',' is absent. For
                            // 'Mes,asc' the key becomes 'Mes' while data-linha keeps 'Mes,asc', so
                            // the client saves the size under the full string.
                            if (Strings.InStr(linhapivot, ",") > 0)
                            {
                                var arraynomelinha = Strings.Split(linhapivot, ",");
                                nomelinha = arraynomelinha[0];
                                itemrowpivot.key = nomelinha;
                                // WebUtility.HtmlEncode turns quotes and angle brackets into
                                // entities, so each value stays inside its single-quoted
                                // attribute; numOnly runs on keyup and salvarTamanhoRowPivot
                                // receives the element on blur.
                                itemrowpivot.value = "<input type='text' class='RowsPivot' onkeyup='numOnly(this)' data-linha='" + WebUtility.HtmlEncode(linhapivot) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onblur='salvarTamanhoRowPivot(this)' value='" + WebUtility.HtmlEncode(Convert.ToString(gettamanhorowpivot)) + "'>";
                                config.RowsPivot.Add(itemrowpivot);
                            }
                            else
                            {
                                nomelinha = linhapivot;
                                // An empty name without a comma is skipped, while a name such as
                                // ',x' goes through the comma branch and is added with an empty
                                // key.
                                if (nomelinha != "")
                                {
                                    itemrowpivot.key = nomelinha;
                                    itemrowpivot.value = "<input type='text' class='RowsPivot' onkeyup='numOnly(this)' data-linha='" + WebUtility.HtmlEncode(linhapivot) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onblur='salvarTamanhoRowPivot(this)' value='" + WebUtility.HtmlEncode(Convert.ToString(gettamanhorowpivot)) + "'>";
                                    config.RowsPivot.Add(itemrowpivot);
                                }
                            }
                        }
                    }
                    retornoLerDadosCSV = 4;
                    // The popup settings below are read with rread1 straight from the component
                    // .ini path, not from filecorp, so the formatacao.ini fallback does not apply
                    // to them.
                    var filecsv = pathiasettings;
                    config.HabilitarPopupComponente = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "componente-habilitar-popup"));
                    config.distinctlinhas = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "distinctlinhas"));
                    // carregar ConfiguracaoCamposPopupList
                    config.DadosConfiguracaoCamposPopupList = new List<ConfiguracaoCamposPopup>();
    
    
                    // Each non-empty field gets the section dashboard_componenteId_field, for
                    // example 'vendas_graf1_VENDA', with the keys visivel, amigavel, decimais and
                    // ordem; every value is rendered as HTML inputs wired to
                    // salvarConfiguracaoCampoPopup.
                    if (arrFields != null)
                    {
                        // arrFields é um array stringfields é um array de NOMES dos campos arrFields Ex. 
                        // "VENDA", "Forma_Pagto", "CLIENTENSU", "Mes", "Dia", "Nome_Vendedor"
                        foreach (var campotabela in arrFields)
                        {
                            if (campotabela != "")
                            {
                                var configuuracaoCampoPopup = new ConfiguracaoCamposPopup();
                                configuuracaoCampoPopup.campo = campotabela;
                                var sVisivel = Strings.Trim(rread1(filecsv, dashboard + "_" + componenteId + "_" + campotabela, "visivel"));
                                var sAmigavel = Strings.Trim(rread1(filecsv, dashboard + "_" + componenteId + "_" + campotabela, "amigavel"));
                                var sDecimais = Strings.Trim(rread1(filecsv, dashboard + "_" + componenteId + "_" + campotabela, "decimais"));
                                var sOrdem = Strings.Trim(rread1(filecsv, dashboard + "_" + componenteId + "_" + campotabela, "ordem"));
                                // data-tipo tells the client which of the four settings an input
                                // carries, and data-campo and data-componente tell it where to
                                // save the value.
                                configuuracaoCampoPopup.amigavel = "<input type='text' class='ConfiguracaoCamposPopup' data-tipo='amigavel' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onblur='salvarConfiguracaoCampoPopup(this)' value='" + WebUtility.HtmlEncode(sAmigavel) + "'>";
                                // All five radios share the name ConfiguracaoCamposPopup_<field>,
                                // so the browser allows one selection per field. The stored code
                                // picks the checked radio: M, D, Z or lowercase p; any other
                                // value, including empty or uppercase P, checks N.
                                if (sDecimais == "M")
                                {
                                    configuuracaoCampoPopup.decimais = "<input type='radio' checked data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='M'>Monetário " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='D'>Duas casas " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='N'>Número " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='Z'>Número Zero decimais " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='p'>Percentual";
                                }
                                else if (sDecimais == "D")
                                {
                                    configuuracaoCampoPopup.decimais = "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='M'>Monetário " +
                                        "<input type='radio' checked data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='D'>Duas casas " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='N'>Número " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='Z'>Número Zero decimais " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='p'>Percentual";
                                }
                                else if (sDecimais == "Z")
                                {
                                    configuuracaoCampoPopup.decimais = "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='M'>Monetário " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='D'>Duas casas " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='N'>Número " +
                                        "<input type='radio'  checked data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='Z'>Número Zero decimais " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='p'>Percentual";
                                }
                                else if (sDecimais == "p")
                                {
                                    configuuracaoCampoPopup.decimais = "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='M'>Monetário " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='D'>Duas casas " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='N'>Número " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='Z'>Número Zero decimais " +
                                        "<input type='radio' checked data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='p'>Percentual";
                                }
                                else
                                {
                                    configuuracaoCampoPopup.decimais = "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='M'>Monetário " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='D'>Duas casas " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' checked name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='N'>Número " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='Z'>Número Zero decimais " +
                                        "<input type='radio' data-tipo='decimais' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' name='ConfiguracaoCamposPopup_" + WebUtility.HtmlEncode(campotabela) + "' value='p'>Percentual";
                                }
                                // The order input is filtered by numOnly on keyup and saved on
                                // blur, like the pivot row size input.
                                configuuracaoCampoPopup.ordem = "<input type='text' class='ConfiguracaoCamposPopup' onkeyup='numOnly(this)' data-tipo='ordem' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onblur='salvarConfiguracaoCampoPopup(this)' value='" + WebUtility.HtmlEncode(sOrdem) + "'>";
                                // The checkbox is checked for 'true' or 'on', 'on' also being the
                                // default value an HTML checkbox submits.
                                if (sVisivel == "true" || sVisivel == "on")
                                {
                                    configuuracaoCampoPopup.visivel = "<input type='checkbox' class='ConfiguracaoCamposPopup' data-tipo='visivel' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)' checked='checked'>";
                                }
                                else
                                {
                                    configuuracaoCampoPopup.visivel = "<input type='checkbox' class='ConfiguracaoCamposPopup' data-tipo='visivel' data-campo='" + WebUtility.HtmlEncode(campotabela) + "' data-componente='" + WebUtility.HtmlEncode(componenteId) + "' onclick='salvarConfiguracaoCampoPopup(this)'>";
                                }
                                config.DadosConfiguracaoCamposPopupList.Add(configuuracaoCampoPopup);
                            }
                        }
                    }
                    // Step 5 covers the gauge block and the palette code up to the parsing of the
                    // palette list.
                    retornoLerDadosCSV = 5;
    
    
                    // The gauge block runs only when the lowercased id contains 'gauge', so
                    // 'MeuGauge2' qualifies; for other components ConfiguracaoCorEscalaGaugelist
                    // is not assigned here.
                    if (Strings.InStr(Strings.LCase(componenteId), "gauge") > 0)
                    {
                        var path = mpath("") + "/intranet/" + Session("modulo");
                        // primeira_linha holds every line of formatacao.ini, or null when that
                        // file is missing.
                        var primeira_linha = System.IO.File.Exists(path + "/formatacao.ini") ? System.IO.File.ReadAllLines(path + "/formatacao.ini") : null;
                        // Gauge keys in the component file sit under the bare componenteId
                        // section, while the older copy in formatacao.ini is under
                        // modulo_dashboard_componenteId; an empty scale type falls back to the
                        // older copy.
                        config.AplicarCorEscalaGaugeEm = Strings.Trim(rread1(pathiasettings, componenteId, "tipo-cor-escala-gauge-em"));
                        if (config.AplicarCorEscalaGaugeEm == "")
                        {
                            config.AplicarCorEscalaGaugeEm = Strings.Trim(rreadv1(primeira_linha, Session("modulo") + "_" + dashboard + "_" + componenteId, "tipo-cor-escala-gauge-em"));
                        }
                        // A scale is stored as entries joined by '|'. Split always returns at
                        // least one element, so an empty value shows up as a single blank entry
                        // and triggers the lookup in formatacao.ini.
                        var vescalagauge = Convert.ToString(Strings.Trim(rread1(pathiasettings, componenteId, "cor-escala-gauge"))).Split("|");
                        if ((vescalagauge.Length == 0) | ((vescalagauge.Length == 1) & (string.IsNullOrEmpty(Strings.Trim(vescalagauge[0])))))
                        {
                            // verificar se é o arquivo antigo
                            vescalagauge = Convert.ToString(Strings.Trim(rreadv1(primeira_linha, Session("modulo") + "_" + dashboard + "_" + componenteId, "cor-escala-gauge"))).Split("|");
                            // deu certo
                            if (vescalagauge.Length > 1)
                            {
                                // The copy happens only when the older value holds at least two
                                // entries, meaning one '|' or more; both gauge keys are written
                                // into the component file and ddelete is called on the older
                                // section. A one-entry scale found in formatacao.ini is used for
                                // this response but not copied, so it is looked up there again on
                                // each call.
                                wwrite(pathiasettings, componenteId, "cor-escala-gauge", Strings.Trim(rreadv1(primeira_linha, Session("modulo") + "_" + dashboard + "_" + componenteId, "cor-escala-gauge")), path);
                                wwrite(pathiasettings, componenteId, "tipo-cor-escala-gauge-em", config.AplicarCorEscalaGaugeEm.Trim(), path);
                                var pathbackup = path + "/formatacao.ini";
                                ddelete(pathbackup, Session("modulo") + "_" + dashboard + "_" + componenteId, path);
                            }
                        }
                        // The list is built after the copy step, so it reflects whichever scale
                        // value was finally chosen.
                        config.ConfiguracaoCorEscalaGaugelist = new List<ConfiguracaoCorEscalaGauge>();
                        foreach (var corescala in vescalagauge)
                        {
                            // Entries that are empty or whose first character is ',' are skipped;
                            // Strings.Mid counts from 1.
                            if (corescala != "" && Strings.Mid(corescala, 1, 1) != ",")
                            {
                                // arrCorParaEscalaGauge é um array
                                var configuracaoCorEscalaGauge = new ConfiguracaoCorEscalaGauge();
                                var caracterseparador = ",";
                                // An entry containing '*' is split on '*', otherwise on ','.
                                // '0*50*#ff0000' gives start 0, end 50 and colour #ff0000. Entries
                                // are expected to have at least three parts, since indexes 0 to 2
                                // are read unchecked and a shorter entry ends the request in the
                                // outer catch with step 5.
                                if (Strings.InStr(corescala, "*") > 0)
                                {
                                    caracterseparador = "*";
                                }
                                string[] arrCorParaEscalaGauge = Strings.Split(corescala, caracterseparador);
                                configuracaoCorEscalaGauge.ValorInicialGauge = arrCorParaEscalaGauge[0];
                                configuracaoCorEscalaGauge.ValorFinalGauge = arrCorParaEscalaGauge[1];
                                configuracaoCorEscalaGauge.CorEscalaGauge = arrCorParaEscalaGauge[2];
                                config.ConfiguracaoCorEscalaGaugelist.Add(configuracaoCorEscalaGauge);
                            }
                        }
                    }
    
                    // Trend analysis settings, heat map start position and zoom, and the pivot
                    // grand total text are copied as trimmed strings.
                    var analiseTendenciaPeriodo = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "analise-tendencia-periodo"));
                    config.AnaliseTendenciaPeriodo = analiseTendenciaPeriodo;
                    var analiseTendenciaValor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "analise-tendencia-valor"));
                    config.AnaliseTendenciaValor = analiseTendenciaValor;
                    var analiseTendenciaAnalise = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "analise-tendencia-analise"));
                    config.AnaliseTendenciaAnalise = analiseTendenciaAnalise;
                    var analiseTendenciaSegundoCampoValorCorrelacao = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "analise-tendencia-segundo-valor"));
                    config.AnaliseTendenciaSegundoCampoValorCorrelacao = analiseTendenciaSegundoCampoValorCorrelacao;
    
                    var latitudeposicaoinicialmapacalor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "latitude-inicial-mapa-calor"));
                    config.LatitudePosicaoInicialMapaCalor = latitudeposicaoinicialmapacalor;
                    var longitudeposicaoinicialmapacalor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "longitude-inicial-mapa-calor"));
                    config.LongitudePosicaoInicialMapaCalor = longitudeposicaoinicialmapacalor;
                    var zoomposicaoinicialmapacalor = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "zoom-inicial-mapa-calor"));
                    config.ZoomPosicaoInicialMapaCalor = zoomposicaoinicialmapacalor;
    
                    var pivottextototalgeral = Strings.Trim(rreadv1(filecorp, dashboard + "_" + componenteId, "pivot-texto-total-geral"));
                    config.PivotTextoTotalGeral = pivottextototalgeral;
    
                    var pathcorp = pathformat(dashboard);
                    // The palette lives in its own file, formatacao_paleta_<componenteId>.ini
                    // under pathformat(dashboard), in section componenteId, and is read with
                    // rreadsha rather than from filecorp.
                    var vPaletaCor = Strings.Trim(rreadsha(pathcorp + "/formatacao_paleta_" + componenteId + ".ini", componenteId, "paleta-cor"));
                    // When that file is missing or its value is empty, the palette is looked up in
                    // formatacao.ini under modulo_dashboard_componenteId; a non-empty value found
                    // there is written to the palette file and ddelete is called on the older
                    // section.
                    if (!System.IO.File.Exists(pathformat(dashboard) + "/formatacao_paleta_" + componenteId + ".ini") | string.IsNullOrEmpty(vPaletaCor))
                    {
                        var path = mpath("") + "/intranet/" + Session("modulo");
                        path = path.Replace("/", @"/");
                        // If formatacao.ini is absent, nothing is copied and the palette stays
                        // empty.
                        if (System.IO.File.Exists(path + "/formatacao.ini"))
                        {
                            var filecorp2 = System.IO.File.ReadAllLines(path + "/formatacao.ini");
                            var paletascores = Strings.Trim(rreadv1(filecorp2, Session("modulo") + "_" + dashboard + "_" + componenteId, "paleta-cor"));
                            if (!string.IsNullOrEmpty(paletascores))
                            {
                                wwrite(pathformat(dashboard) + "/formatacao_paleta_" + componenteId + ".ini", componenteId, "paleta-cor", paletascores.Trim(), pathformat(dashboard));
                                var pathbackup = path + "/formatacao.ini";
                                ddelete(pathbackup, Session("modulo") + "_" + dashboard + "_" + componenteId, path);
                            }
                        }
                    }
    
                    // Read again so that a palette copied just above is picked up in this same
                    // call.
                    vPaletaCor = Strings.Trim(rreadsha(pathformat(dashboard) + "/formatacao_paleta_" + componenteId + ".ini", componenteId, "paleta-cor"));
                    if (string.IsNullOrEmpty(vPaletaCor))
                    {
                        // With no palette, ',' plus the id is appended to the npaleta value read
                        // from Session and the result is stored through ContextManager; for
                        // component 'graf1' a current value 'a' becomes 'a,graf1'.
                        ContextManager.SetValue("npaleta", Session("npaleta") + "," + componenteId);
                    }
    
                    config.PaletaCor = vPaletaCor;
                    config.DadosConfiguracaoPaletasCoresList = new List<ConfiguracaoPaletaCores>();
                    // The available palettes come from mpathr()/TXTs/config_dashboard.ini, key
                    // paletas_cores, read with an empty section name.
                    var pathbi = mpathr() + "/TXTs";
                    var configuracaopaletascores = Strings.Trim(rread1(pathbi + "/config_dashboard.ini", string.Empty, "paletas_cores"));
                    if (!string.IsNullOrEmpty(configuracaopaletascores))
                    {
                        // The value has the form name!colours|name!colours, so
                        // 'Quente!#f00,#f80|Frio!#00f' yields the two entries Quente and Frio. A
                        // non-empty entry without '!' fails on index 1 and ends the request in the
                        // outer catch with step 5 logged.
                        string[] vConfiguracaopaletascores = configuracaopaletascores.Split("|");
                        foreach (var vconfiguracaopaletascor in vConfiguracaopaletascores)
                        {
                            if (!string.IsNullOrEmpty(vconfiguracaopaletascor))
                            {
                                var v1 = vconfiguracaopaletascor.Split("!")[0];
                                var v2 = vconfiguracaopaletascor.Split("!")[1];
                                var configuracaopaletascor = new ConfiguracaoPaletaCores();
                                configuracaopaletascor.NomePaleta = v1;
                                configuracaopaletascor.Paleta = v2;
                                config.DadosConfiguracaoPaletasCoresList.Add(configuracaopaletascor);
                            }
                        }
                    }
                    // DadosPaletaCor is the first palette whose trimmed name equals the trimmed
                    // PaletaCor, or null when none matches.
                    config.DadosPaletaCor = config.DadosConfiguracaoPaletasCoresList.FirstOrDefault(x => x.NomePaleta.Trim() == config.PaletaCor.Trim());
    
                    // Step 6 covers copying the notification rules from the component file into
                    // SQLite.
                    retornoLerDadosCSV = 6;
                    // Rules are read under the bare componenteId section of the component file and
                    // joined by '|'; vam, taken from ContextManager, fills the Empresa column both
                    // when inserting and when reading back.
                    var arrconfiguracaoMetaNotificacaolist = Convert.ToString(Strings.Trim(rread1(filecsv, componenteId, "meta-notificacao"))).Split("|");
                    var vam = ContextManager.GetValue("lempresa");
                    config.ConfiguracaoMetaNotificacaolist = new List<ConfiguracaoMetaNotiticacao>();
                    var success = false;
                    var lIdsMigrados = new List<long>();
                    foreach (var metanotificacao in arrconfiguracaoMetaNotificacaolist)
                    {
                        if (!string.IsNullOrEmpty(metanotificacao))
                        {
                            var configuracaometanotificacao = new ConfiguracaoMetaNotiticacao();
                            string[] arrMetanotificacao;
                            // A rule containing '*' is split on '*', otherwise on ','. Positions:
                            // 0 first field, 1 operator, 2 second field, 3 manual value, 4 active
                            // flag, 5 WhatsApp, 6 message, then, when present, 7 hours, 8
                            // recipients, 9 weekdays, 10 minutes, 11 e-mails, 12 options, 13 fixed
                            // interval and 14 WhatsApp field.
                            if (Strings.InStr(metanotificacao, "*") == 0)
                            {
                                arrMetanotificacao = Strings.Split(metanotificacao, ",");
                            }
                            else
                            {
                                arrMetanotificacao = Strings.Split(metanotificacao, "*");
                            }
                            // Rules with two parts or fewer are skipped. The rules kept are
                            // expected to have at least seven parts: indexes 3 to 6 are read
                            // before the try below, so a shorter rule ends the request in the
                            // outer catch with step 6.
                            if (arrMetanotificacao.Length > 2)
                            {
                                configuracaometanotificacao.valorCampo1 = arrMetanotificacao[0];
                                configuracaometanotificacao.valorCampoOperador = arrMetanotificacao[1];
                                configuracaometanotificacao.valorCampo2 = arrMetanotificacao[2];
                                configuracaometanotificacao.valorCampo2Manual = arrMetanotificacao[3];
                                configuracaometanotificacao.ativo = "Não";
                                // The active flag becomes 'Sim' or 'Não': 'true' and 'Sim' mean
                                // active, and anything else means inactive.
                                if (arrMetanotificacao[4] == "true" || arrMetanotificacao[4] == "Sim")
                                {
                                    configuracaometanotificacao.ativo = "Sim";
                                }
                                configuracaometanotificacao.metaNotificacaoWhatsApp = arrMetanotificacao[5];
                                configuracaometanotificacao.metaNotificacaoMensagem = arrMetanotificacao[6];
                                if (arrMetanotificacao.Length > 7) configuracaometanotificacao.metaIntervaloVerificacaoHoras = arrMetanotificacao[7];
                                if (arrMetanotificacao.Length > 10) configuracaometanotificacao.metaIntervaloVerificacaoMinutos = arrMetanotificacao[10];
                                if (arrMetanotificacao.Length > 11) configuracaometanotificacao.metaemails = arrMetanotificacao[11];
                                if (arrMetanotificacao.Length > 12) configuracaometanotificacao.metaopcoes = arrMetanotificacao[12];
                                if (arrMetanotificacao.Length > 13) configuracaometanotificacao.metaIntervaloVerificacaoFixo = arrMetanotificacao[13];
                                if (arrMetanotificacao.Length > 14) configuracaometanotificacao.campowhats = arrMetanotificacao[14];
                                if (arrMetanotificacao.Length > 8) configuracaometanotificacao.usuariosPara = arrMetanotificacao[8];
                                // The weekdays in part 9 are split on ',' again.
                                if (arrMetanotificacao.Length > 9) configuracaometanotificacao.diasSemana = arrMetanotificacao[9].Split(",");
                                try
                                {
                                    // Each rule is inserted over its own connection from
                                    // fconexaoalertas(). last_insert_rowid() in the same command
                                    // returns the new id, which SQLite hands back as a 64-bit
                                    // integer, hence the cast to long.
                                    using (var conn = new SQLiteConnection(fconexaoalertas()))
                                    {
                                        conn.Open();
                                        using (var cmd = conn.CreateCommand())
                                        {
                                            cmd.CommandText = @"
                                                INSERT INTO Alertas (
                                                    Empresa, Projeto, Dashboard, ComponenteId,
                                                    ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
                                                    Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
                                                    IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,
                                                    IntervaloVerificacaoMinutos, Emails, Opcoes,
                                                    IntervaloVerificacaoFixo, CampoWhats, Login, StartedAt, PerfisPara
                                                ) VALUES (
                                                    @Empresa, @Projeto, @Dashboard, @ComponenteId,
                                                    @ValorCampo1, @Operador, @ValorCampo2, @ValorCampo2Manual,
                                                    @Ativo, @NotificacaoWhatsApp, @NotificacaoMensagem,
                                                    @IntervaloVerificacaoHoras, @UsuariosPara, @DiasSemana,
                                                    @IntervaloVerificacaoMinutos, @Emails, @Opcoes,
                                                    @IntervaloVerificacaoFixo, @CampoWhats, @Login, @StartedAt, @PerfisPara
                                                );
                                                SELECT last_insert_rowid();";
                                            // Null values become empty strings; Ativo is stored as
                                            // the text 'true' or 'false', StartedAt as local time
                                            // in the form yyyy-MM-dd HH:mm:ss, and PerfisPara is
                                            // always empty for rules copied from the file.
                                            cmd.Parameters.AddWithValue("@Empresa", vam ?? "");
                                            cmd.Parameters.AddWithValue("@Projeto", Session("modulo") ?? "");
                                            cmd.Parameters.AddWithValue("@Dashboard", dashboard ?? "");
                                            cmd.Parameters.AddWithValue("@ComponenteId", componenteId ?? "");
                                            cmd.Parameters.AddWithValue("@ValorCampo1", configuracaometanotificacao.valorCampo1 ?? "");
                                            cmd.Parameters.AddWithValue("@Operador", configuracaometanotificacao.valorCampoOperador ?? "");
                                            cmd.Parameters.AddWithValue("@ValorCampo2", configuracaometanotificacao.valorCampo2 ?? "");
                                            cmd.Parameters.AddWithValue("@ValorCampo2Manual", configuracaometanotificacao.valorCampo2Manual ?? "");
                                            cmd.Parameters.AddWithValue("@Ativo", configuracaometanotificacao.ativo == "Sim" ? "true" : "false");
                                            cmd.Parameters.AddWithValue("@NotificacaoWhatsApp", configuracaometanotificacao.metaNotificacaoWhatsApp ?? "");
                                            cmd.Parameters.AddWithValue("@NotificacaoMensagem", configuracaometanotificacao.metaNotificacaoMensagem ?? "");
                                            cmd.Parameters.AddWithValue("@IntervaloVerificacaoHoras", configuracaometanotificacao.metaIntervaloVerificacaoHoras ?? "");
                                            cmd.Parameters.AddWithValue("@UsuariosPara", configuracaometanotificacao.usuariosPara ?? "");
                                            cmd.Parameters.AddWithValue("@DiasSemana", configuracaometanotificacao.diasSemana != null ? string.Join(",", configuracaometanotificacao.diasSemana) : "");
                                            cmd.Parameters.AddWithValue("@IntervaloVerificacaoMinutos", configuracaometanotificacao.metaIntervaloVerificacaoMinutos ?? "");
                                            cmd.Parameters.AddWithValue("@Emails", configuracaometanotificacao.metaemails ?? "");
                                            cmd.Parameters.AddWithValue("@Opcoes", configuracaometanotificacao.metaopcoes ?? "");
                                            cmd.Parameters.AddWithValue("@IntervaloVerificacaoFixo", configuracaometanotificacao.metaIntervaloVerificacaoFixo ?? "");
                                            cmd.Parameters.AddWithValue("@CampoWhats", configuracaometanotificacao.campowhats ?? "");
                                            cmd.Parameters.AddWithValue("@Login", Session("login") ?? "");
                                            cmd.Parameters.AddWithValue("@StartedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                            cmd.Parameters.AddWithValue("@PerfisPara", "");
                                            // The id is kept on the rule and in lIdsMigrados,
                                            // whose count is compared with the number of rules
                                            // below.
                                            var idGerado = (long)cmd.ExecuteScalar();
                                            configuracaometanotificacao.id = idGerado;
                                            lIdsMigrados.Add(idGerado);
                                            success = true;
                                        }
                                    }
                                }
                                catch (Exception ex) { grava_log("Erro migracao", ex.Message, "", 0); continue; }
                                // A failed insert is logged, and continue keeps that rule out of
                                // the list. Rules inserted successfully are added here, but the
                                // list is cleared and refilled from the table further down when
                                // that read succeeds.
                                config.ConfiguracaoMetaNotificacaolist.Add(configuracaometanotificacao);
                            }
                        }
                    }
    
                    // The rules are removed from the file, by writing an empty meta-notificacao
                    // value, only when every non-empty entry was inserted. With three entries and
                    // two inserted, the file keeps all three, so the next call inserts all three
                    // again, including the two already stored. An entry with two parts or fewer is
                    // counted but never inserted, so while it is present the file is never
                    // cleared.
                    if (success)
                    {
                        if (lIdsMigrados.Count == arrconfiguracaoMetaNotificacaolist.Count(m => !string.IsNullOrEmpty(m)))
                        {
                            try { wwrite(pathiasettings, componenteId, "meta-notificacao", "", mpath("")); }
                            catch (Exception ex) { grava_log("erro ao limpar arquivo Alertas", ex.Message, "", 0); }
                        }
                    }
                    // The rule list is then rebuilt from the Alertas rows that match company,
                    // module, dashboard and component, ordered by id. If this read fails, the
                    // error is logged and the list keeps the rules inserted above.
                    try
                    {
                        using (var conn = new SQLiteConnection(fconexaoalertas()))
                        {
                            conn.Open();
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = @"
                                    SELECT id, ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
                                           Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
                                           IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,
                                           IntervaloVerificacaoMinutos, Emails, Opcoes,
                                           IntervaloVerificacaoFixo, CampoWhats, PerfisPara
                                    FROM Alertas
                                    WHERE Empresa = @Empresa
                                      AND Projeto = @Projeto
                                      AND Dashboard = @Dashboard
                                      AND ComponenteId = @ComponenteId
                                    ORDER BY id;";
                                cmd.Parameters.AddWithValue("@Empresa", vam ?? "");
                                cmd.Parameters.AddWithValue("@Projeto", Session("modulo") ?? "");
                                cmd.Parameters.AddWithValue("@Dashboard", dashboard ?? "");
                                cmd.Parameters.AddWithValue("@ComponenteId", componenteId ?? "");
                                using (var reader = cmd.ExecuteReader())
                                {
                                    // The list is cleared only once the query has run, so rules
                                    // added during the copy step are not listed twice.
                                    config.ConfiguracaoMetaNotificacaolist.Clear();
                    
                                    while (reader.Read())
                                    {
                                        var alerta = new ConfiguracaoMetaNotiticacao();
                                        alerta.id = reader.GetInt64(0);
                                        alerta.valorCampo1 = reader.IsDBNull(1) ? "" : reader.GetString(1);
                                        alerta.valorCampoOperador = reader.IsDBNull(2) ? "" : reader.GetString(2);
                                        alerta.valorCampo2 = reader.IsDBNull(3) ? "" : reader.GetString(3);
                                        alerta.valorCampo2Manual = reader.IsDBNull(4) ? "" : reader.GetString(4);
                                        // NULL columns become empty strings; Ativo is mapped back
                                        // to 'Sim' for 'true' or 'Sim' and to 'Não' otherwise, and
                                        // an empty DiasSemana gives a null array rather than an
                                        // empty one.
                                        var _ativo = reader.IsDBNull(5) ? "false" : reader.GetString(5);
                                        alerta.ativo = (_ativo == "true" || _ativo == "Sim") ? "Sim" : "Não";
                                        alerta.metaNotificacaoWhatsApp = reader.IsDBNull(6) ? "" : reader.GetString(6);
                                        alerta.metaNotificacaoMensagem = reader.IsDBNull(7) ? "" : reader.GetString(7);
                                        alerta.metaIntervaloVerificacaoHoras = reader.IsDBNull(8) ? "" : reader.GetString(8);
                                        alerta.usuariosPara = reader.IsDBNull(9) ? "" : reader.GetString(9);
                                        var _dias = reader.IsDBNull(10) ? "" : reader.GetString(10);
                                        alerta.diasSemana = string.IsNullOrEmpty(_dias) ? null : _dias.Split(",");
                                        alerta.metaIntervaloVerificacaoMinutos = reader.IsDBNull(11) ? "" : reader.GetString(11);
                                        alerta.metaemails = reader.IsDBNull(12) ? "" : reader.GetString(12);
                                        alerta.metaopcoes = reader.IsDBNull(13) ? "" : reader.GetString(13);
                                        alerta.metaIntervaloVerificacaoFixo = reader.IsDBNull(14) ? "" : reader.GetString(14);
                                        alerta.campowhats = reader.IsDBNull(15) ? "" : reader.GetString(15);
                                        alerta.perfisPara = reader.IsDBNull(16) ? "" : reader.GetString(16);
                                        config.ConfiguracaoMetaNotificacaolist.Add(alerta);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex) { grava_log("Erro leitura", ex.Message, "", 0); }
                    // Step 7 marks a complete run just before the result is returned.
                    retornoLerDadosCSV = 7;
                    return config;
    
                }
                catch (Exception ex)
                {
                    // The error is logged with the last step reached and null is returned, so the
                    // caller never receives a partly filled Configuracao.
                    grava_log("Erro obter formatacoes: ", ex.Message, retornoLerDadosCSV.ToString(), 0);
                    return null;
                }
            }

            /// <summary>
            /// Accepts a name only as a single path segment: no '/' or '\\', not exactly '..', and
            /// not rooted. null passes, and so do '' and '...', while 'a/b', '..' and '/etc' fail.
            /// </summary>
            private static bool SegmentoDeCaminho(string nome)
            {
                return nome == null || (nome.IndexOfAny(new[] { '/', '\\' }) < 0 && nome != ".." && !Path.IsPathRooted(nome));
            }
        }
    }
