/*
 * Handles dashboard configuration: it strips an uploaded SVG menu icon down to a fixed set of
 * drawing tags and attributes, reads a stored icon back from base64, saves a dashboard's
 * appearance settings posted as a '$$'-delimited string together with per-field numeric formats,
 * and returns settings for heat-map and map components. SalvaConfiguracoesDashboard passes the
 * icon through SanitizarIconeMenuSvg before base64-encoding it for wwrite, and
 * LerIconeMenuDashboard decodes that form and sanitizes again on read. SQL text built here runs
 * string values through EscaparSql, which doubles single quotes. Session values such as modulo and
 * lempresa pick the module folder and the company rows the methods work on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;


namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Parses the SVG text, keeps only the listed element names and attributes, and returns the
        /// root as one line of markup. Null, empty or whitespace input returns an empty string;
        /// text over 60000 characters, XML that fails to parse, or a root that is not svg raise
        /// exceptions, which LerIconeMenuDashboard turns into an empty string and
        /// SalvaConfiguracoesDashboard turns into a success=false reply.
        /// </summary>
        static string SanitizarIconeMenuSvg(string svg)
        {
            if (string.IsNullOrWhiteSpace(svg))
            {
                return string.Empty;
            }

            // The limit counts UTF-16 characters, not bytes, so for non-ASCII text the 60 KB in
            // the message is only approximate.
            if (svg.Length > 60000)
            {
                throw new InvalidOperationException("O arquivo SVG deve ter no máximo 60 KB.");
            }

            // With DTDs prohibited, XmlReader throws on any DOCTYPE, and with no resolver it
            // fetches nothing external, so entity declarations never expand into the loaded tree.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null
            };

            System.Xml.Linq.XDocument documento;
            using (var stringReader = new StringReader(svg))
            using (var xmlReader = System.Xml.XmlReader.Create(stringReader, settings))
            {
                documento = System.Xml.Linq.XDocument.Load(xmlReader);
            }

            var raiz = documento.Root;
            // The root is compared by local name with case ignored, so <SVG> or an svg element in
            // any namespace passes this check.
            if (raiz == null || !String.Equals(raiz.Name.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("O arquivo selecionado não é um SVG válido.");
            }

            // Both sets ignore case. An element whose local name is not here is removed together
            // with all its children, e.g. a script or foreignObject nested inside a g.
            var tagsPermitidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "svg", "g", "path", "circle", "rect", "line", "polyline", "polygon", "ellipse", "title", "desc"
            };
            // Attributes are matched by local name only, so a prefixed attribute such as
            // xlink:href is judged as href, which is not listed and is removed.
            var atributosPermitidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "viewBox", "d", "fill", "fill-rule", "stroke", "stroke-width", "stroke-linecap", "stroke-linejoin",
                "stroke-miterlimit", "stroke-dasharray", "stroke-dashoffset", "opacity", "fill-opacity", "stroke-opacity",
                "transform", "x", "y", "x1", "y1", "x2", "y2", "cx", "cy", "r", "rx", "ry", "width", "height",
                "points", "preserveAspectRatio", "class"
            };

            // ToList snapshots every element first because Remove changes the tree during the
            // loop. Descendants of a removed element stay in the snapshot and are still visited,
            // but they are already detached, so edits to them never reach the returned document.
            // The root already passed the svg check, so the guard only keeps it in place.
            foreach (var elemento in raiz.DescendantsAndSelf().ToList())
            {
                if (!tagsPermitidas.Contains(elemento.Name.LocalName))
                {
                    if (elemento != raiz)
                    {
                        elemento.Remove();
                    }
                    continue;
                }

                foreach (var atributo in elemento.Attributes().ToList())
                {
                    // Namespace declarations such as xmlns are left untouched; none of their names
                    // are in atributosPermitidos, so the check below would otherwise strip them.
                    if (atributo.IsNamespaceDeclaration)
                    {
                        continue;
                    }

                    var valor = atributo.Value ?? string.Empty;
                    // An allowed attribute is still removed when its value contains javascript:,
                    // data: or url( anywhere, ignoring case; for example fill="url(#grad)" is
                    // dropped and the shape loses that gradient reference.
                    if (!atributosPermitidos.Contains(atributo.Name.LocalName)
                        || valor.Contains("javascript:", StringComparison.OrdinalIgnoreCase)
                        || valor.Contains("data:", StringComparison.OrdinalIgnoreCase)
                        || valor.Contains("url(", StringComparison.OrdinalIgnoreCase))
                    {
                        atributo.Remove();
                    }
                }
            }

            // Setting an attribute to null deletes it, so the root has no fixed size. A 0 0 24 24
            // viewBox is added only when none survives, giving the drawing a coordinate system to
            // scale from.
            raiz.SetAttributeValue("width", null);
            raiz.SetAttributeValue("height", null);
            if (raiz.Attribute("viewBox") == null)
            {
                raiz.SetAttributeValue("viewBox", "0 0 24 24");
            }

            // DisableFormatting keeps the markup on one line with no added indentation.
            return documento.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal, e.g. O'Brien
        /// becomes O''Brien; null becomes an empty string. Nothing else in the value is changed.
        /// </summary>
        static string EscaparSql(string valor)
        {
            return (valor ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Reads the base64 value stored under dashboard-menu-icon-svg in the dashboard section of
        /// the given format lines, decodes it as UTF-8 and runs it through SanitizarIconeMenuSvg
        /// again. Any failure, such as malformed base64, invalid XML or an over-long SVG, is
        /// swallowed and yields an empty string, the same result as having no icon stored.
        /// </summary>
        string LerIconeMenuDashboard(string[] formato, string dashboard)
        {
            try
            {
                string svgBase64 = Microsoft.VisualBasic.Strings.Trim(rreadv1(formato, dashboard, "dashboard-menu-icon-svg", ""));
                if (String.IsNullOrEmpty(svgBase64))
                {
                    return string.Empty;
                }

                byte[] bytes = Convert.FromBase64String(svgBase64);
                string svg = Encoding.UTF8.GetString(bytes);
                return SanitizarIconeMenuSvg(svg);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Saves every dashboard setting from one POST. Salvar.dados is split on $$ into positional
        /// fields: index 0 is the base path, 1 the dashboard section name, and the rest colors,
        /// sizes, print margins and flags read by fixed index, so the client must send them in
        /// exactly this order. Indices up to 45 are read directly, so a payload with fewer than 46
        /// fields throws IndexOutOfRangeException, which the outer catch returns as success=false;
        /// only indices 46 and 47 may be absent.
        /// </summary>
        [HttpPost]
        public IActionResult SalvaConfiguracoesDashboard([FromBody] SalvarInput Salvar)
        {
            try
            {
                string[] dados = Strings.Split(Salvar.dados, "$$");
                string path = dados[0];
                // Both sides become full paths ending in one separator before comparing, ignoring
                // case. With mpathr() giving /srv/app, the root is /srv/app/; a path of /srv/app
                // itself passes, while /srv/app2 becomes /srv/app2/ and fails because of the
                // trailing separator.
                string raizAplicacao = Path.GetFullPath(mpathr()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(raizAplicacao, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Caminho inválido.");
                }
                // The check above covers the base path as posted; the intranet folder and the
                // Session module are appended to it only after that check.
                path = path + "/intranet/" + Session("modulo");
                path = path.Replace("/", "/");
                string dashboard = dados[1];
                string dashboardTitleFonteCor = dados[2];
                string dashboardTitleFonteTamanho = dados[3];
                string dashboardTitleFonteCorBackground = dados[4];
                string dashboardColorBackground = dados[5];
                string dashboardTitleIconeCor = dados[6];
                string infodash = dados[7];
                string dashboardMenuCor = dados[8];
                string dashboardMenuIconeCor = dados[9];
                string dashboardMenuTextoCor = dados[10];
                string dashboardMenuTexto = dados[11];
                string dashboardPrintZoom = dados[12];
                string dashboardPrintMarginTop = dados[13];
                string dashboardPrintMarginBottom = dados[14];
                string dashboardPrintMarginRight = dados[15];
                string dashboardPrintMarginLeft = dados[16];
                string dashboardMenuTextoDashCor = dados[17];
                string dashboardMenuTextoAlign = dados[18];
                bool dashboardFonteBold = false;
                // The three title-style flags accept only the exact string true, while the later
                // flags also accept S; anything else, including True, counts as false.
                if (dados[20] == "true")
                {
                    dashboardFonteBold = true;
                }
                bool dashboardFonteItalic = false;
                if (dados[21] == "true")
                {
                    dashboardFonteItalic = true;
                }
                bool dashboardFonteUnderline = false;
                if (dados[22] == "true")
                {
                    dashboardFonteUnderline = true;
                }
                bool ativarordenacao = false;
                if (dados[23] == "true" || dados[23] == "S")
                {
                    ativarordenacao = true;
                }
                bool ativarproducao = false;
                if (dados[24] == "true" || dados[24] == "S")
                {
                    ativarproducao = true;
                }
                // This flag is kept as the string true or false; when it is written below, false
                // is stored as an empty value.
                string dashboardMenuLeftBackgroundTransparency = "false";
                if (dados[25] == "true" || dados[25] == "S")
                {
                    dashboardMenuLeftBackgroundTransparency = "true";
                }
                bool limite = false;
                if (dados[26] == "true" || dados[26] == "S")
                {
                    limite = true;
                }
                string usuario = ContextManager.GetValue("login") ?? string.Empty;
                // The palette at index 28 is written to the application's config.ini through
                // cwrite, not into the dashboard folder, and this happens before the SVG is
                // checked, so it is kept even when the save later fails.
                cwrite(mpathr() + "/config.ini", "paletaoriginal", dados[28], "");
                string componentTitleFonteBoldGeral = "";
                if (dados[29] == "true" || dados[29] == "S")
                {
                    componentTitleFonteBoldGeral = "true";
                }
                string componentTitleFonteItalicGeral = "";
                if (dados[30] == "true" || dados[30] == "S")
                {
                    componentTitleFonteItalicGeral = "true";
                }
                string componentTitleFonteUnderlineGeral = "";
                if (dados[31] == "true" || dados[31] == "S")
                {
                    componentTitleFonteUnderlineGeral = "true";
                }
                string componenteTitleFonteCorGeral = dados[32];
                string componenteTitleFonteTamanhoGeral = dados[33];
                string componentColorBackgroundGeral = dados[34];
                string componenteTitleIconeCorGeral = dados[35];
                string componenteTitleBackgroundCorGeral = dados[36];
                string aplicarBackgroundTransparencyGeral = dados[37];
                string ocultarsdados = dados[38];
                string componentTitleCentralizarGeral = "";
                if (dados[39] == "true" || dados[39] == "S")
                {
                    componentTitleCentralizarGeral = "true";
                }
                string removerbackgroundTransparencyTitleGeral = dados[40];
                string ativarconfiggeralcomponenteGeral = dados[41];
                string modoImageBackground = dados[43];
                string dashboardMenuTextoDashCorMobile = dados[44];
                string subtituloDashboard = dados[45];
                // A missing height or left width becomes an empty string and is saved as an empty
                // value.
                string dashboardAltura = dados.Length > 46 ? dados[46] : string.Empty;
                string leftwidth = dados.Length > 47 ? dados[47] : string.Empty;
                // The icon is checked here, before formatacao.ini or the format table are touched,
                // so an invalid or oversized SVG stops the save with an error reply. A null or
                // blank icon gives an empty string and clears the stored icon.
                string dashboardMenuIconeSvg = SanitizarIconeMenuSvg(Salvar.iconeMenuSvg);
                // The table is created on a first save; its primary key of empresa and campo
                // allows one format row per field per company.
                string configuracao = @"CREATE TABLE IF NOT EXISTS FieldFormats
                                    (empresa TEXT NOT NULL,campo TEXT NOT NULL,tipo TEXT NOT NULL,unit TEXT NOT NULL DEFAULT 'Auto',
                                     precisao INTEGER NOT NULL DEFAULT 2,PRIMARY KEY (empresa, campo))";
                string aexec = rodascalar(configuracao, fformat(), "sqlite");
                string empresatitle = Session("lempresa");
                // Field formats are replaced wholesale: every row of the session company is
                // deleted and each posted entry inserted again. A failure here, for instance two
                // entries with the same campo breaking the primary key, is only logged and the
                // rest of the save continues; this code does not undo the delete or the rows
                // already inserted.
                try
                {
                    string dmn = $"DELETE FROM FieldFormats WHERE empresa='{EscaparSql(empresatitle)}'";
                    rodascalar(dmn, fformat(), "sqlite");
                    // A null formatacoes list leaves the company with no format rows once the
                    // delete has run.
                    if (Salvar.formatacoes is not null)
                    {
                        foreach (var fm in Salvar.formatacoes)
                        {
                            dmn = $"INSERT INTO FieldFormats (empresa, campo, tipo, unit, precisao) " +
                                  $"VALUES ('{EscaparSql(empresatitle)}','{EscaparSql(fm.campo)}','{EscaparSql(fm.tipo)}','{EscaparSql(fm.unit)}',{fm.precisao})";
                            string _ins = rodascalar(dmn, fformat(), "sqlite");
                        }
                    }
                }
                catch (Exception ex)
                {
                    grava_log("SalvarFormatacoesNumericas", ex.Message,"",0);
                }

                // bool.Parse only ever sees the string true here, since these Geral strings are
                // either empty or true. Both branches write the key, so unchecking an option
                // overwrites the earlier value instead of leaving it.
                if (!string.IsNullOrEmpty(componentTitleCentralizarGeral) && bool.Parse(componentTitleCentralizarGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-centralizar-geral", true, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-centralizar-geral", false, path);
                }

                if (!string.IsNullOrEmpty(componentTitleFonteBoldGeral) && bool.Parse(componentTitleFonteBoldGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-font-bold-geral", true, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-font-bold-geral", false, path);
                }
                if (!string.IsNullOrEmpty(componentTitleFonteItalicGeral) && bool.Parse(componentTitleFonteItalicGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-font-italic-geral", true, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-font-italic-geral", false, path);
                }
                if (!string.IsNullOrEmpty(componentTitleFonteUnderlineGeral) && bool.Parse(componentTitleFonteUnderlineGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-font-underline-geral", true, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-font-underline-geral", false, path);
                }
                // Text settings follow one pattern: a non-empty value is written as it is, an
                // empty one as an empty string, so every key is rewritten on each save.
                if (!string.IsNullOrEmpty(componenteTitleFonteCorGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-font-color-geral", componenteTitleFonteCorGeral, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-font-color-geral", string.Empty, path);
                }
                if (!string.IsNullOrEmpty(componenteTitleFonteTamanhoGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-font-size-geral", componenteTitleFonteTamanhoGeral, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-font-size-geral", string.Empty, path);
                }
                if (!string.IsNullOrEmpty(componenteTitleIconeCorGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-color-icon-geral", componenteTitleIconeCorGeral, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-color-icon-geral", string.Empty, path);
                }
                if (!string.IsNullOrEmpty(componenteTitleBackgroundCorGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-color-background-geral", componenteTitleBackgroundCorGeral, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-title-color-background-geral", string.Empty, path);
                }
                if (!string.IsNullOrEmpty(ocultarsdados))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "ocultarsdados", ocultarsdados, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "ocultarsdados", string.Empty, path);
                }
                if (!string.IsNullOrEmpty(aplicarBackgroundTransparencyGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-aplicar-background-transparency-geral", aplicarBackgroundTransparencyGeral, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-aplicar-background-transparency-geral", string.Empty, path);
                }
                if (!string.IsNullOrEmpty(removerbackgroundTransparencyTitleGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-remover-background-transparency-title-geral", removerbackgroundTransparencyTitleGeral, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-remover-background-transparency-title-geral", string.Empty, path);
                }
                if (!string.IsNullOrEmpty(ativarconfiggeralcomponenteGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "ativar-configuracao-geral-componente-geral", ativarconfiggeralcomponenteGeral, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "ativar-configuracao-geral-componente-geral", string.Empty, path);
                }
                if (!string.IsNullOrEmpty(modoImageBackground))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "modo-image-background", modoImageBackground, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "modo-image-background", string.Empty, path);
                }
                if (!string.IsNullOrEmpty(componentColorBackgroundGeral))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-color-background-geral", componentColorBackgroundGeral, path);
                }
                else
                {
                    wwrite(path + "/formatacao.ini", dashboard, "component-color-background-geral", string.Empty, path);
                }
                path = path.Replace("/", "/");
                if (dashboardFonteBold)
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-bold", true, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-bold", false, path);
                if (dashboardFonteItalic)
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-italic", true, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-italic", false, path);
                if (dashboardFonteUnderline)
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-underline", true, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-underline", false, path);
                if (!string.IsNullOrEmpty(dashboardTitleFonteCor))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-color", dashboardTitleFonteCor, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-color", string.Empty, path);

                if (!string.IsNullOrEmpty(leftwidth))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "leftwidth", leftwidth, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "leftwidth", string.Empty, path);
                // The cleaned icon is stored as base64 of its UTF-8 bytes, the form
                // LerIconeMenuDashboard decodes; an empty icon stores an empty value, and the key
                // is written on every save.
                string dashboardMenuIconeSvgToSave = String.IsNullOrEmpty(dashboardMenuIconeSvg)
                    ? string.Empty
                    : Convert.ToBase64String(Encoding.UTF8.GetBytes(dashboardMenuIconeSvg));
                wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-icon-svg", dashboardMenuIconeSvgToSave, path);
                if (!string.IsNullOrEmpty(dashboardTitleFonteTamanho))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-size", dashboardTitleFonteTamanho, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-size", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardTitleFonteCorBackground))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-color-background", dashboardTitleFonteCorBackground, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-font-color-background", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardColorBackground))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-color-background", dashboardColorBackground, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-color-background", string.Empty, path);
                if (dashboardMenuLeftBackgroundTransparency == "true")
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-left-background-transparency", dashboardMenuLeftBackgroundTransparency, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-left-background-transparency", string.Empty, path);
                // The dlimite key holds the boolean true or an empty string, never false.
                if (limite)
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dlimite", limite, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dlimite", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardTitleIconeCor))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-icon-color", dashboardTitleIconeCor, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-title-icon-color", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardAltura))
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-altura", dashboardAltura, path);
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-altura", string.Empty, path);

                // Ordering is kept in a separate dashboard_ordem.ini under the fixed
                // DashboardOrdem section, so one value serves every dashboard of the module,
                // unlike the per-dashboard sections of formatacao.ini.
                wwrite(path + "/dashboard_ordem.ini", "DashboardOrdem", "ativar_ordenacao", ativarordenacao, path);
                // Four ContextManager entries, including the connection-related ones, are set to
                // empty strings right after the ordering flag is saved.
                ContextManager.SetValue("nn", ""); ContextManager.SetValue("dsto", ""); ContextManager.SetValue("conexoes_lidas", ""); ContextManager.SetValue("conexoes_cache_escopo", "");
                // Unlike the flags stored as true or an empty value, ativarproducao is written
                // directly as the boolean true or false.
                wwrite(path + "/formatacao.ini", dashboard, "ativarproducao", ativarproducao, path);

                if (!string.IsNullOrEmpty(dashboardMenuCor))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-color", dashboardMenuCor, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-color", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardMenuIconeCor))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-icon-color", dashboardMenuIconeCor, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-icon-color", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardMenuTextoCor))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-text-color", dashboardMenuTextoCor, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-text-color", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardMenuTextoDashCor))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-text-dash-color", dashboardMenuTextoDashCor, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-text-dash-color", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardMenuTextoDashCorMobile))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-text-dash-color-mobile", dashboardMenuTextoDashCorMobile, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-text-dash-color-mobile", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardMenuTexto))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-text", dashboardMenuTexto, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menu-text", string.Empty, path);
                if (!string.IsNullOrEmpty(subtituloDashboard))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "subtitulo-dashboard-text", subtituloDashboard, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "subtitulo-dashboard-text", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardPrintZoom))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-print-zoom", dashboardPrintZoom, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-print-zoom", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardPrintMarginTop))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-print-margintop", dashboardPrintMarginTop, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-print-margintop", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardPrintMarginBottom))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-print-marginbottom", dashboardPrintMarginBottom, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-print-marginbottom", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardPrintMarginRight))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-print-marginright", dashboardPrintMarginRight, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-print-marginright", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardPrintMarginLeft))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-print-marginleft", dashboardPrintMarginLeft, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-print-marginleft", string.Empty, path);
                if (!string.IsNullOrEmpty(dashboardMenuTextoAlign))
                {
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menutext-align", dashboardMenuTextoAlign, path);
                }
                else
                    wwrite(path + "/formatacao.ini", dashboard, "dashboard-menutext-align", string.Empty, path);
                // The dashboard description goes to <dashboard>_infodash.memo in the module folder
                // with Encoding.Default, replacing any earlier contents; both existence branches
                // perform the same overwrite. With no text, an existing memo is overwritten with a
                // single line break and a missing one is created empty, so after a save that gets
                // this far the file exists.
                if (!string.IsNullOrEmpty(infodash))
                {
                    string pathfiltro = path + "/" + dashboard + "_infodash.memo";
                    if (System.IO.File.Exists(pathfiltro))
                    {
                        using (StreamWriter outputFile = new StreamWriter(pathfiltro, false, System.Text.Encoding.Default))
                        {
                            outputFile.WriteLine(infodash);
                        }
                    }
                    else
                    {
                        using (StreamWriter outputFile = new StreamWriter(pathfiltro, false, System.Text.Encoding.Default))
                        {
                            outputFile.WriteLine(infodash);
                        }
                    }
                }
                else
                {
                    string pathfiltro = path + "/" + dashboard + "_infodash.memo";
                    if (System.IO.File.Exists(pathfiltro))
                    {
                        using (StreamWriter outputFile = new StreamWriter(pathfiltro, false, System.Text.Encoding.Default))
                        {
                            outputFile.WriteLine(infodash);
                        }
                    }
                    else
                    {
                        System.IO.File.Create(pathfiltro).Dispose();
                    }
                }
                // Any exception from splitting, the path check, the SVG or a write lands in the
                // catch below and is returned as success=false with the exception message.
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // Log do erro
                grava_log("Erro ao salvar configurações: ", ex.Message,"",1);

                // Retorna uma resposta de erro
                return Json(new
                {
                    success = false,
                    message = "Erro ao salvar: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Builds heat-map settings for one component from its own &lt;componente&gt;.ini under
        /// pathformat(dashboard), reading keys from the section dashboard_componente. When that
        /// file does not exist, formato stays null and is handed to each rreadv1 call as is.
        /// </summary>
        [HttpPost]

        public DadosMapaCalor ObtenhaDadosMapaCalorComponente([FromBody] Prop dados)
        {
            string path = dados.path;
            string dashboard = dados.dashboard;
            string componente = dados.componenteId;
            string[] formato = null;
            string pathf = pathformat(dashboard);
            pathf = pathf + "/" + componente + ".ini";
            pathf = pathf.Replace("/", "/");
            if (System.IO.File.Exists(pathf))
            {
                formato = System.IO.File.ReadAllLines(pathf);
            }
            DadosMapaCalor dadosMapaCalor = new DadosMapaCalor();
            dadosMapaCalor.Zoom = Microsoft.VisualBasic.Strings.Trim(rreadv1(formato, dashboard + "_" + componente, "zoom-inicial-mapa-calor", ""));
            dadosMapaCalor.LatitudeCenter = Microsoft.VisualBasic.Strings.Trim(rreadv1(formato, dashboard + "_" + componente, "latitude-inicial-mapa-calor", ""));
            dadosMapaCalor.LongitudeCenter = Microsoft.VisualBasic.Strings.Trim(rreadv1(formato, dashboard + "_" + componente, "longitude-inicial-mapa-calor", ""));
            dadosMapaCalor.DefaultBackgroundColorMap = Microsoft.VisualBasic.Strings.Trim(rreadv1(formato, dashboard + "_" + componente, "default-background-color-mapa-calor", ""));
            dadosMapaCalor.DefaultBorderColorMap = Microsoft.VisualBasic.Strings.Trim(rreadv1(formato, dashboard + "_" + componente, "default-border-color-mapa-calor", ""));
            string componenteMapaGeoJson = Microsoft.VisualBasic.Strings.Trim(rreadv1(formato, dashboard + "_" + componente, "componente-mapa-geojson", ""));
            // The GeoJSON setting names a file under wwwroot/images of the application root, whose
            // whole text goes into the result; a name pointing to a missing file makes ReadAllText
            // throw, and this method has no catch of its own.
            if (!string.IsNullOrEmpty(componenteMapaGeoJson))
            {
                string geojson = System.IO.File.ReadAllText(mpathr() + "/wwwroot/images/" + componenteMapaGeoJson, Encoding.Default);
                dadosMapaCalor.GeoJson = geojson;
            }
            // The key is read twice: trimmed to test for emptiness, then stored without trimming.
            if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(rreadv1(formato, dashboard + "_" + componente, "ocultar-cor-preenchimento-mapacalor", ""))))
            {
                dadosMapaCalor.RemoverFillColor = rreadv1(formato, dashboard + "_" + componente, "ocultar-cor-preenchimento-mapacalor", "");
            }
            // Moves a palette held under a modulo_dashboard_componente section into its own
            // formatacao_paleta_<componente>.ini. It runs only while that file does not exist and
            // the old value is non-empty, and then calls ddelete on the old section in
            // path/formatacao.ini.
            if (!System.IO.File.Exists(pathformat(dashboard) + "/formatacao_paleta_" + componente + ".ini"))
            {
                string paletaCorComponente = Microsoft.VisualBasic.Strings.Trim(rreadv1(formato, Session("modulo") + "_" + dashboard + "_" + componente, "paleta-cor", ""));
                if (!string.IsNullOrEmpty(paletaCorComponente))
                {
                    wwrite(pathformat(dashboard) + "/formatacao_paleta_" + componente + ".ini", componente, "paleta-cor", paletaCorComponente.Trim(), path);
                    ddelete(path + "/formatacao.ini", Session("modulo") + "_" + dashboard + "_" + componente, path);
                }
            }
            // This read uses the request's path, not pathformat(dashboard). An empty palette name
            // appends the component id to npaleta, e.g. npaleta a and component c7 give a,c7.
            string paletaCor = Microsoft.VisualBasic.Strings.Trim(rread1(path + "/formatacao_paleta_" + componente + ".ini", componente, "paleta-cor", ""));
            if (string.IsNullOrEmpty(paletaCor)) ContextManager.SetValue("npaleta", Session("npaleta") + "," + componente);
            List<ConfiguracaoPaletaCores> listPaletaCores = new List<ConfiguracaoPaletaCores>();
            path = mpathr() + "/TXTs";
            // paletas_cores is a |-separated list of name!colors entries, so A!cores1|B!cores2
            // yields palettes A and B. Empty entries such as a trailing | are skipped, while an
            // entry with no ! makes the [1] index throw.
            string paletas_conf = Microsoft.VisualBasic.Strings.Trim(rread1(path + "/config_dashboard.ini", string.Empty, "paletas_cores", ""));
            if (!string.IsNullOrEmpty(paletas_conf))
            {
                string[] arrayBytesGeral = paletas_conf.Split("|");
                foreach (string paleta in arrayBytesGeral)
                {
                    if (!string.IsNullOrEmpty(paleta))
                    {
                        string nomePaleta = paleta.Split("!")[0];
                        string cores = paleta.Split("!")[1];
                        ConfiguracaoPaletaCores configuracaoPaletaCores = new ConfiguracaoPaletaCores();
                        configuracaoPaletaCores.NomePaleta = nomePaleta;
                        configuracaoPaletaCores.Paleta = cores;
                        listPaletaCores.Add(configuracaoPaletaCores);
                    }
                }
            }
            // Names are compared after trimming, with case-sensitive equality; when nothing
            // matches, ConfiguracaoPaletaCores is left null.
            var validarPaletaCores = listPaletaCores.FirstOrDefault(x => x.NomePaleta.Trim() == paletaCor.Trim());
            dadosMapaCalor.ConfiguracaoPaletaCores = validarPaletaCores;
            return dadosMapaCalor;
        }

        /// <summary>
        /// Reads zoom and center for a map component from the module's formatacao.ini, section
        /// dashboard_componente, and fills the map provider keys from the first aplicativos row
        /// matching the session company and module. When no row matches, the key properties keep
        /// their defaults.
        /// </summary>
        [HttpPost]
        public DadosMapa ObtenhaDadosMapaComponente([FromBody] Prop dados)
        {
            string path = dados.path;
            string dashboard = dados.dashboard;
            string componente = dados.componenteId;
            string path1 = path;
            path = path + "/intranet/" + Session("modulo");
            path = path.Replace("/", "/");
            path1 = path1.Replace("/", "/");
            DadosMapa dadosMapa = new DadosMapa();
            dadosMapa.Zoom = Microsoft.VisualBasic.Strings.Trim(rread1(path + "/formatacao.ini", dashboard + "_" + componente, "zoom", ""));
            dadosMapa.LatitudeCenter = Microsoft.VisualBasic.Strings.Trim(rread1(path + "/formatacao.ini", dashboard + "_" + componente, "latitude", ""));
            dadosMapa.LongitudeCenter = Microsoft.VisualBasic.Strings.Trim(rread1(path + "/formatacao.ini", dashboard + "_" + componente, "longitude", ""));
            // Both session values go through EscaparSql because they sit inside quoted literals;
            // if several rows match, only Rows[0] is used.
            string aexec = "Select * from aplicativos where empresa = '" + EscaparSql(Session("lempresa")) + "' and modulo='"+ EscaparSql(Session("modulo")) +"'";
            DataTable dtap = ExecutaSQLDataTable(aexec, fconexaoap(), "sqlite");
            if (dtap != null && dtap.Rows.Count > 0)
            {
                // snull receives the column's ToString text, so a DBNull column arrives as an
                // empty string; StaticGoogle is set to empty whatever the row holds.
                dadosMapa.Bing = snull(dtap.Rows[0]["BingMapsApiKey"].ToString(), "");
                dadosMapa.Google = snull(dtap.Rows[0]["GoogleMapsApiKey"].ToString(), "");
                dadosMapa.GoogleMapId = snull(dtap.Rows[0]["GoogleMapId"].ToString(), "");
                dadosMapa.StaticGoogle = string.Empty;
                dadosMapa.Azure = snull(dtap.Rows[0]["AzureMapsApiKey"].ToString(), "");
            }
            return dadosMapa;
        }
    }
}
