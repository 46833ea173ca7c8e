/*
 * Reads, migrates and copies dashboard formatting that is kept in INI files. Component settings
 * are looked up first in a per-component INI under pathformat(dashboard), and then in the
 * module-wide formatacao.ini under a section named <modulo>_<dashboard>_<component>. When a value
 * is found only in formatacao.ini, it is written into the component's own file and that section is
 * deleted, so later reads find it in the component file. Copying dashboard-level title settings
 * takes two calls: Copiar records the source dashboard under a context key, and Colar reads that
 * key through Session, copies the keys inside formatacao.ini and then empties the key. Component
 * paste clones a whole component INI, and the permission endpoints keep per-user flags in
 * config_dashboard.ini.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers
{


    public partial class DefaultWebController : BaseController
    {
#region Formatacoes/Configuracoes 

        /// <summary>
        /// Returns the palette chosen for a component, every palette that is configured, and the
        /// palette entry whose name matches the chosen one. A null body yields an empty
        /// Configuracao.
        /// </summary>
        [HttpPost]
        public Configuracao ObtenhaFormatacoesComponentePaleta([FromBody] Prop dados)
        {
            Configuracao configuracao = new Configuracao();

            if (dados == null)
                return configuracao;

            string dashboard = dados.dashboard;
            string component = dados.componenteId;
            string[] arrPivotRows = dados.arrPivotRows;
            string[] arrPivotCols = dados.arrPivotRows;

            string path = mpath("") + "/intranet/" + Session("modulo");
            path = path.Replace("/", "/");
            string[] linhasautomacao = null;
            string pathfile = null;
            // The file reads below only decide whether the method continues. It returns early,
            // with no palette fields set, when neither the component INI nor the module
            // formatacao.ini exists.
            if (System.IO.File.Exists(path + "/formatacao.ini"))
            {
                linhasautomacao = System.IO.File.ReadAllLines(path + "/formatacao.ini");
            }

            pathfile = pathformat(dashboard);
            pathfile = pathfile + "/" + component + ".ini";
            pathfile = pathfile.Replace("/", "/");
            if (System.IO.File.Exists(pathfile))
            {
                linhasautomacao = System.IO.File.ReadAllLines(pathfile);
            }
            else
            {
                if (!System.IO.File.Exists(path + "/formatacao.ini"))
                    return configuracao;
            }

            // The chosen palette lives in its own file, formatacao_paleta_<component>.ini, in a
            // section named by the component id under the key paleta-cor.
            string paleta = (rreadsha(pathformat(dashboard) + "/formatacao_paleta_" + component + ".ini", component, "paleta-cor")).Trim();

            //valida se paleta está vazia, se sim, migra do formatacao.ini
            if (!System.IO.File.Exists(pathformat(dashboard) + "/formatacao_paleta_" + component + ".ini") || string.IsNullOrEmpty(paleta))
            {
                string pathformatacao = mpath("") + "/intranet/" + Session("modulo");
                pathformatacao = pathformatacao.Replace("/", "/");

                if (System.IO.File.Exists(pathformatacao + "/formatacao.ini"))
                {
                    string[] linhasautomacaoformatacao = System.IO.File.ReadAllLines(pathformatacao + "/formatacao.ini");
                    // In formatacao.ini the section name carries the module prefix. For example,
                    // module 'vendas', dashboard 'd1' and component 'grid1' give the section
                    // 'vendas_d1_grid1'.
                    string paletaini = (rreadv1(linhasautomacaoformatacao, Session("modulo") + "_" + dashboard + "_" + component, "paleta-cor", "")).Trim();

                    if (!string.IsNullOrEmpty(paletaini))
                    {
                        // The value is written to the palette file before the old section is
                        // deleted, so an exception in wwrite leaves the formatacao.ini entry in
                        // place. ddelete receives the same section name that was used for the
                        // read.
                        wwrite(pathformat(dashboard) + "/formatacao_paleta_" + component + ".ini", component, "paleta-cor", paletaini.Trim(), pathformat(dashboard));
                        ddelete(pathformatacao + "/formatacao.ini", Session("modulo") + "_" + dashboard + "_" + component, pathformatacao);
                    }
                }
            }

            // The palette is read again after a possible migration, so PaletaCor holds the value
            // that was just copied over.
            paleta = (rreadsha(pathformat(dashboard) + "/formatacao_paleta_" + component + ".ini", component, "paleta-cor")).Trim();
            configuracao.PaletaCor = paleta;

            //BUSCO PALETAS COMPONENTE
            configuracao.DadosConfiguracaoPaletasCoresList = new List<ConfiguracaoPaletaCores>();

            // mpathr()/TXTs/config_dashboard.ini holds every palette in the single key
            // 'paletas_cores'.
            string pathpaleta = mpathr() + "/TXTs";

            string paletascores = (rread1(pathpaleta + "/config_dashboard.ini", string.Empty, "paletas_cores", "")).Trim();
            if (string.IsNullOrEmpty(paletascores))
            {
                // When no palettes are configured, the component id is appended, after a comma, to
                // the current 'npaleta' value. For example, 'a' becomes 'a,grid1'.
                ContextManager.SetValue("npaleta", Session("npaleta") + "," + component);
            }

            if (!string.IsNullOrEmpty(paletascores))
            {
                // Entries are separated by '|' and each has the form name!colors. For example,
                // 'Azul!#00f,#0af|Verde!#0f0' yields two ConfiguracaoPaletaCores.
                string[] arrPaletas = paletascores.Split("|");
                foreach (string paleta1 in arrPaletas)
                {
                    // Empty pieces, such as the one produced by a trailing '|', are skipped.
                    if (string.IsNullOrEmpty(paleta1))
                        continue;
                    string nomepaleta = paleta1.Split("!")[0];
                    // Only the text between the first and second '!' becomes the color list.
                    string cores = paleta1.Split("!")[1];
                    ConfiguracaoPaletaCores dadospaletachave = new ConfiguracaoPaletaCores();
                    dadospaletachave.NomePaleta = nomepaleta;
                    dadospaletachave.Paleta = cores;
                    configuracao.DadosConfiguracaoPaletasCoresList.Add(dadospaletachave);
                }
            }

            //paleta escolhida
            configuracao.DadosPaletaCor = configuracao.DadosConfiguracaoPaletasCoresList.FirstOrDefault(x => x.NomePaleta.Trim() == configuracao.PaletaCor.Trim());





            // DadosPaletaCor is null when no listed name equals the trimmed PaletaCor, for example
            // when no palettes exist at all.
            return configuracao;
        }

        /// <summary>
        /// Builds the gauge scale configuration for a component: the colored value ranges plus a
        /// few display keys. Legacy ranges found in formatacao.ini are migrated into the component
        /// INI.
        /// </summary>
        [HttpPost]
        public Configuracao ObtenhaFormatacoesComponenteEscala([FromBody] Prop dados)
        {
            Configuracao configuracao = new Configuracao();
            string path = dados.path;
            string dashboard = dados.dashboard;
            string component = dados.componenteId;
            string[] arrPivotRows = dados.arrPivotRows;
            path = path + "/intranet/" + Session("modulo");
            path = path.Replace("/", "/");
            string[] linhasautomacao = null;
            string pathfile = null;
            // This first formatacao.ini check uses the caller's dados.path. The method returns
            // early when neither this file nor the component INI exists.
            if (System.IO.File.Exists(path + "/formatacao.ini"))
            {
                linhasautomacao = System.IO.File.ReadAllLines(path + "/formatacao.ini");
            }
            pathfile = pathformat(dashboard);
            pathfile = pathfile + "/" + component + ".ini";
            pathfile = pathfile.Replace("/", "/");
            if (System.IO.File.Exists(pathfile))
            {
                // linhasautomacao ends up holding the component INI when that file exists, and the
                // dados.path formatacao.ini otherwise.
                linhasautomacao = System.IO.File.ReadAllLines(pathfile);
            }
            else
            {
                if (!System.IO.File.Exists(path + "/formatacao.ini"))
                    return configuracao;
            }

            // From here on, path is the module folder under mpath(""). The fallback reads, the
            // migration writes and the section deletion all use it.
            path = mpath("") + "/intranet/" + Session("modulo");
            path = path.Replace("/", "/");
            // A missing formatacao.ini yields an empty array, so the fallback lookups get no lines
            // rather than failing.
            string[] linhasautomacaoformatacao = System.IO.File.Exists(path + "/formatacao.ini") ? System.IO.File.ReadAllLines(path + "/formatacao.ini") : new string[0];



            // tipo-cor-escala-gauge-em is read from the component INI section named by the
            // component id. If it is empty, it is read from the module-prefixed section in
            // formatacao.ini.
            configuracao.AplicarCorEscalaGaugeEm = (rread1(pathfile, component, "tipo-cor-escala-gauge-em", "")).Trim();



            // These four keys use the section <dashboard>_<component>, without the module prefix
            // that the formatacao.ini fallbacks use.
            configuracao.corescala = (rreadv1(linhasautomacao, dashboard + "_" + component, "corescala", "")).Trim();
            configuracao.wescala = (rreadv1(linhasautomacao, dashboard + "_" + component, "wescala", "")).Trim();
            configuracao.FontColor = (rreadv1(linhasautomacao, dashboard + "_" + component, "title-font-color-conteudo", "")).Trim();
            configuracao.igualarmeta = (rreadv1(linhasautomacao, dashboard + "_" + component, "igualarmeta", "")).Trim();
            if (configuracao.AplicarCorEscalaGaugeEm == "")
            {
                configuracao.AplicarCorEscalaGaugeEm = (rreadv1(linhasautomacaoformatacao, Session("modulo") + "_" + dashboard + "_" + component, "tipo-cor-escala-gauge-em", "")).Trim();
            }
            // cor-escala-gauge holds ranges separated by '|'. An empty value splits into one empty
            // element, and the test below treats that as no ranges.
            string[] coresgauge = ((rread1(pathfile, component, "cor-escala-gauge", "")).Trim()).Split("|");
            if ((coresgauge.Count() == 0) | (coresgauge.Count() == 1 && string.IsNullOrEmpty(coresgauge[0].Trim())))
            {
                // The fallback takes the ranges from formatacao.ini. A stored value such as
                // '|0*50*red' splits into two elements, the first of them empty, so it counts as
                // more than one and is migrated.
                coresgauge = ((rreadv1(linhasautomacaoformatacao, Session("modulo") + "_" + dashboard + "_" + component, "cor-escala-gauge", "")).Trim()).Split("|");

                //COPIANDO DO FORMATACAO INI PARA O INI DO COMPONENTE

                if (coresgauge.Count() > 1)
                {
                    // The raw range string and the apply-to type are copied into the component INI
                    // before the old section is removed. The list built below still comes from the
                    // formatacao.ini value.
                    wwrite(pathfile, component, "cor-escala-gauge", (rreadv1(linhasautomacaoformatacao, Session("modulo") + "_" + dashboard + "_" + component, "cor-escala-gauge", "")).Trim(), path);
                    wwrite(pathfile, component, "tipo-cor-escala-gauge-em", configuracao.AplicarCorEscalaGaugeEm.Trim(), path);
                    ddelete(path + "/formatacao.ini", Session("modulo") + "_" + dashboard + "_" + component, path);
                }
            }

            configuracao.ConfiguracaoCorEscalaGaugelist = new List<ConfiguracaoCorEscalaGauge>();
            foreach (string cor in coresgauge)
            {
                // Empty elements and elements that begin with ',' produce no range.
                if ((!string.IsNullOrEmpty(cor)) && (Strings.Mid(cor, 1, 1) != ","))
                {
                    ConfiguracaoCorEscalaGauge corescalagauge = new ConfiguracaoCorEscalaGauge();
                    string[] linhaseparada;
                    // An element is 'start*end*color' or, when it has no '*', 'start,end,color'.
                    // It needs at least three parts. For example, '0*50*#f00' gives start 0, end
                    // 50 and color #f00. A color that contains commas stays whole only in the '*'
                    // form.
                    if ((Strings.InStr(cor, "*", Microsoft.VisualBasic.CompareMethod.Binary)) > 0)
                    {
                        linhaseparada = Strings.Split(cor, "*", -1, Microsoft.VisualBasic.CompareMethod.Binary);
                    }
                    else
                    {
                        linhaseparada = Strings.Split(cor, ",", -1, Microsoft.VisualBasic.CompareMethod.Binary);
                    }

                    corescalagauge.ValorInicialGauge = linhaseparada[0];
                    corescalagauge.ValorFinalGauge = linhaseparada[1];
                    corescalagauge.CorEscalaGauge = linhaseparada[2];
                    configuracao.ConfiguracaoCorEscalaGaugelist.Add(corescalagauge);
                }
            }


            return configuracao;
        }

        /// <summary>
        /// Stores a per-user permission flag in mpath("")/config_dashboard.ini, under the session
        /// module's section and the key &lt;dashboard&gt;_&lt;usuario&gt;_permissao. Errors are
        /// only logged.
        /// </summary>
        [HttpPost]
        public void SalvarPermissaoDashboardPorUsuario(string empresa, string dashboard, string usuario, bool possuiPermissao)
        {
            try
            {
                string pathcliente = mpath("");
                wwrite(pathcliente + "/config_dashboard.ini", Session("modulo"), dashboard + "_" + usuario + "_permissao", possuiPermissao, pathcliente);
            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message);
            }
        }

        /// <summary>
        /// Reads back the flags written by SalvarPermissaoDashboardPorUsuario. It returns one
        /// KeyAndValue for each non-empty dashboard name, with "" passed as the default, and
        /// returns null when an exception is logged.
        /// </summary>
        [HttpPost]
        public List<KeyAndValue> ObtenhaPermissaoDashboardsPorUsuario(string empresa, string[] dashboards, string usuario)
        {
            try
            {
                List<KeyAndValue> dados = new List<KeyAndValue>();

                string pathcliente = mpath("");
                foreach (string dashboard in dashboards)
                {
                    if (!string.IsNullOrEmpty(dashboard))
                    {
                        string permissao = (rread1(pathcliente + "/config_dashboard.ini", Session("modulo"), dashboard + "_" + usuario + "_permissao", "")).Trim();

                        KeyAndValue permissaodashboard = new KeyAndValue();
                        permissaodashboard.Key = dashboard;
                        permissaodashboard.Value = permissao;
                        dados.Add(permissaodashboard);
                    }
                }

                return dados;
            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Writes the dashboard appearance fields into formatacao.ini, in the section named by the
        /// dashboard id alone. Null text fields are written as empty, so a paste also clears values
        /// the source did not have.
        /// </summary>
        [HttpPost]
        public ActionResult ColarFormatacaoAbaAparenciaDashboard([FromBody] FormatacaoAparenciaDto d)
        {
            try
            {
                if (d == null || string.IsNullOrEmpty(d.dashboard))
                {
                    return Json(new RespostaErroFormatacao<string>("Nenhuma formatação copiada!"));
                }

                string basePath = mpath("") + "/intranet/" + Session("modulo");
                string formatacaoFile = basePath + "/formatacao.ini";
                string dashboard = d.dashboard;

                wwrite(formatacaoFile, dashboard, "dashboard-altura", d.alturaDashboard ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-color-background", d.dashboardColorBackground ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-title-font-bold", d.bold, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-title-font-italic", d.italic, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-title-font-underline", d.underline, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-title-font-color", d.fontColor ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "leftwidth", d.leftwidth ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-title-font-color-background", d.fontColorBackground ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-title-font-size", d.fontSize ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-title-icon-color", d.dashboardColorIconTitle ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-image-background", d.imagemFundo ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "modo-image-background", d.modoTamanhoImagemFundo ?? string.Empty, basePath);
                // The transparency flag is stored as "true" or as an empty string, never as
                // "false".
                wwrite(formatacaoFile, dashboard, "dashboard-menu-left-background-transparency", d.aplicarFundoTransparenteMenu ? "true" : string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-menu-color", d.menuColor ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-menu-icon-color", d.iconsMenuColor ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-menu-text-color", d.textMenuColor ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-menu-text-dash-color", d.textMenuDashColor ?? string.Empty, basePath);
                wwrite(formatacaoFile, dashboard, "dashboard-menu-text-dash-color-mobile", d.textMenuDashColorMobile ?? string.Empty, basePath);

                // The sanitized SVG is stored as Base64 of its UTF-8 bytes, so readers must decode
                // it the same way. An empty sanitized result stores an empty value.
                string svg = SanitizarIconeMenuSvg(d.iconeMenuSvg);
                string svgB64 = string.IsNullOrEmpty(svg)
                    ? string.Empty
                    : System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svg));
                wwrite(formatacaoFile, dashboard, "dashboard-menu-icon-svg", svgB64, basePath);

                return Json(new RespostaStatusFormatacao<bool>(true));
            }
            catch (Exception ex)
            {
                grava_log("Erro ao colar formatacao Aparencia", ex.Message);
                // The exception text is appended to the error message sent to the client.
                return Json(new RespostaErroFormatacao<string>("Erro ao aplicar a formatação: " + ex.Message));
            }
        }
        
        [HttpPost]
        public ActionResult CopiarFormatacoesComponente([FromBody] Prop ndados)
        {
            return Json((object)new RespostaStatus<bool>(true));
        }

        /// <summary>
        /// This is the first step of the dashboard copy. It records the source dashboard under the
        /// key that ColarFormatacaoConfiguracaoComponenteDashboard reads through Session.
        /// </summary>
        [HttpPost]
        public bool CopiarFormatacaoConfiguracaoComponenteDashboard([FromBody] Iestado copiarDados)
        {
            ContextManager.SetValue("FormatacaoConfiguracaoComponenteDashboard", copiarDados.dashboard);

            return true;
        }


        /// <summary>
        /// Copies the general component title settings from the recorded source dashboard's section
        /// of formatacao.ini into the target dashboard's section. It returns a message on refusal
        /// and an empty string on success.
        /// </summary>
        public string ColarFormatacaoConfiguracaoComponenteDashboard ([FromBody] Iestado copiarDados)
        {
            string copiarformatacao = Session("FormatacaoConfiguracaoComponenteDashboard");
            if (string.IsNullOrEmpty(copiarformatacao))
            {
                return "Nenhuma formatação copiada!";
            }

            // Pasting onto the dashboard that was copied is refused.
            if (copiarDados.dashboard == copiarformatacao)
            {
                return "Você não pode colar formatação na mesma dashboard copiada!";
            }

            copiarDados.path = mpath("") + "/intranet/" + Session("modulo");
            // formatacao.ini must exist, because File.ReadAllLines throws on a missing file. Both
            // the source and the target sections are plain dashboard ids.
            string[] linhasautomacao = System.IO.File.ReadAllLines(copiarDados.path + "/formatacao.ini", Encoding.Default);
            string componenttitlefontsizegeral = (rreadv1(linhasautomacao, copiarformatacao, "component-title-font-size-geral", "")).Trim();
            string componenttitlefontitalicgeral = (rreadv1(linhasautomacao, copiarformatacao, "component-title-font-italic-geral", "")).Trim();
            string componenttitlefontboldgeral = (rreadv1(linhasautomacao, copiarformatacao, "component-title-font-bold-geral", "")).Trim();
            string componenttitlefontunderlinegeral = (rreadv1(linhasautomacao, copiarformatacao, "component-title-font-underline-geral", "")).Trim();
            string componenttitlefontcolorgeral = (rreadv1(linhasautomacao, copiarformatacao, "component-title-font-color-geral", "")).Trim();
            string componenttitlefonticoncolorgeral = (rreadv1(linhasautomacao, copiarformatacao, "component-title-color-icon-geral", "")).Trim();
            string componenttitlefontcolorbackgroundgeral = (rreadv1(linhasautomacao, copiarformatacao, "component-title-color-background-geral", "")).Trim();
            string componenttitleftransparencygeral = (rreadv1(linhasautomacao, copiarformatacao, "component-aplicar-background-transparency-geral", "")).Trim();
            string componenttitleftransplanoderemovertransparenciageral = (rreadv1(linhasautomacao, copiarformatacao, "component-remover-background-transparency-title-geral", "")).Trim();
            string componenttitlefontbackgroundcordogeral = (rreadv1(linhasautomacao, copiarformatacao, "component-color-background-geral", "")).Trim();
            string dashboardhttic = (rreadv1(linhasautomacao, copiarformatacao, "ativar-configuracao-geral-componente-geral", "")).Trim();
            string modo = (rreadv1(linhasautomacao, copiarformatacao, "modo-image-background", "")).Trim();

            //CABECALHO

            if (!string.IsNullOrEmpty(componenttitlefontboldgeral) && bool.Parse(componenttitlefontboldgeral))
            {
                // Boolean keys are normalized: true only when the source text parses as true, and
                // false when it is empty. bool.Parse throws on any text other than true or false,
                // in any case.
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-font-bold-geral", true, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-font-bold-geral", false, copiarDados.path);
            }

            if (!string.IsNullOrEmpty(componenttitlefontitalicgeral) && bool.Parse(componenttitlefontitalicgeral))
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-font-italic-geral", true, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-font-italic-geral", false, copiarDados.path);
            }

            if (!string.IsNullOrEmpty(componenttitlefontunderlinegeral) && bool.Parse(componenttitlefontunderlinegeral))
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-font-underline-geral", true, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-font-underline-geral", false, copiarDados.path);
            }

            if (!string.IsNullOrEmpty(componenttitlefontcolorgeral))
            {
                // Text keys are copied as they are. An empty source writes an empty value, so the
                // target ends up mirroring the source key by key.
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-font-color-geral", componenttitlefontcolorgeral, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-font-color-geral", string.Empty, copiarDados.path);
            }
            if (!string.IsNullOrEmpty(componenttitlefontsizegeral))
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-font-size-geral", componenttitlefontsizegeral, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-font-size-geral", string.Empty, copiarDados.path);
            }

            if (!string.IsNullOrEmpty(componenttitlefonticoncolorgeral))
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-color-icon-geral", componenttitlefonticoncolorgeral, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-color-icon-geral", string.Empty, copiarDados.path);
            }
            if (!string.IsNullOrEmpty(componenttitlefontcolorbackgroundgeral))
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-color-background-geral", componenttitlefontcolorbackgroundgeral, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-title-color-background-geral", string.Empty, copiarDados.path);
            }
            if (!string.IsNullOrEmpty(componenttitleftransparencygeral))
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-aplicar-background-transparency-geral", componenttitleftransparencygeral, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-aplicar-background-transparency-geral", string.Empty, copiarDados.path);
            }
            if (!string.IsNullOrEmpty(componenttitleftransplanoderemovertransparenciageral))
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-remover-background-transparency-title-geral", componenttitleftransplanoderemovertransparenciageral, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-remover-background-transparency-title-geral", string.Empty, copiarDados.path);
            }
            if (!string.IsNullOrEmpty(dashboardhttic))
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "ativar-configuracao-geral-componente-geral", dashboardhttic, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "ativar-configuracao-geral-componente-geral", string.Empty, copiarDados.path);
            }
            if (!string.IsNullOrEmpty(modo))
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "modo-image-background", modo, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "modo-image-background", string.Empty, copiarDados.path);
            }

            //FIM CABECALHO

            if (!string.IsNullOrEmpty(componenttitlefontbackgroundcordogeral))
            {
                // The component background color is copied outside the header group but follows
                // the same rule: an empty source clears the target.
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-color-background-geral", componenttitlefontbackgroundcordogeral, copiarDados.path);
            }
            else
            {
                wwrite(copiarDados.path + "/formatacao.ini", copiarDados.dashboard, "component-color-background-geral", string.Empty, copiarDados.path);
            }



            // Empties the key set by CopiarFormatacaoConfiguracaoComponenteDashboard once all keys
            // are written.
            ContextManager.SetValue("FormatacaoConfiguracaoComponenteDashboard", string.Empty);

            return string.Empty;
        }


        /// <summary>
        /// Clones the INI of component copiarcomponenteId into the INI of componenteId, within the
        /// same dashboard folder.
        /// </summary>
        [HttpPost]
        public ActionResult ColarFormatacoesComponente([FromBody] Prop ndados)
        {
            string[] linhasautomacao = null;
            string dashboard = ndados.dashboard;
            string componenteId = ndados.componenteId;
            string copiarformatacao = ndados.copiarcomponenteId;
            // Path.GetFileName keeps only the last path segment, so any id with a directory part
            // is rejected. For example, '../x' becomes 'x', which does not equal the input.
            if (componenteId != System.IO.Path.GetFileName(componenteId) || copiarformatacao != System.IO.Path.GetFileName(copiarformatacao))
                return Json((object)new RespostaStatusMensagem<bool, string>(false, "Formatação inexistente!"));
            string pathfile = pathformat(dashboard);
            pathfile = pathfile + "/" + copiarformatacao + ".ini";
            pathfile = pathfile.Replace("/", "/");
            if (System.IO.File.Exists(pathfile))
            {
                linhasautomacao = System.IO.File.ReadAllLines(pathfile);
                pathfile = pathformat(dashboard);
                pathfile = pathfile + "/" + componenteId + ".ini";
                pathfile = pathfile.Replace("/", "/");


                // Every occurrence of the source id in every line is replaced, including section
                // headers and values. For example, 'grid1' becomes 'grid2', and 'grid10' becomes
                // 'grid20'.
                linhasautomacao = (from line in linhasautomacao
                                   select line.Replace(copiarformatacao, componenteId)).ToArray();

                // WriteAllLines replaces the target file completely, so settings the target had
                // before are lost.
                System.IO.File.WriteAllLines(pathfile, linhasautomacao);

                return Json((object)new RespostaStatus<bool>(true));

            }

            return Json((object)new RespostaStatusMensagem<bool, string>(false, "Formatação inexistente!"));
        }

#endregion

    }
}
