/*
 * Reads the data bindings of a dashboard item and rebuilds a chart item as a custom item, for the
 * convert-to flow of this controller. ResolverItemOrigemConvertTo picks the source item.
 * ExtrairDadosOrigemConvertTo then fills a DadosOrigemConvertTo with data source, data member,
 * arguments, series and measures, taken first from the saved dashboard XML at path and then from
 * the live chart object. CriarCustomChartAPartirDeChart builds a CustomDashboardItem whose binding
 * names depend on the custom type. RecriarLayoutComItensUnicosConvertTo rebuilds a layout tree,
 * and RestaurarBackupConvertTo copies a backup file back over the dashboard file. These methods
 * keep no fields of their own, so results travel only through return values and the object passed
 * in.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.DirectoryServices;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;
using System.Xml.Linq;

namespace TelleNo.Architecture.Web.Controllers {
    public partial class DefaultWebController : BaseController {

        /// <summary>
        /// Finds the source item by ComponentName, ignoring case. If there is no exact match and
        /// the id looks like an automatic or toolbox id, it guesses the item from the dashboard
        /// contents. Returns null when the dashboard has no items, when a specific id is not found,
        /// or when the guess is ambiguous.
        /// </summary>
        private DevExpress.DashboardCommon.DashboardItem ResolverItemOrigemConvertTo(DevExpress.DashboardCommon.Dashboard dash, string componenteId) {
            if(dash == null || dash.Items == null || dash.Items.Count == 0) {
                return null;
            }
            // Trimming and the null coalescing mean a null id is treated as empty, and empty ids
            // take the auto-detect path below.
            componenteId = Strings.Trim(componenteId ?? "");
            DevExpress.DashboardCommon.DashboardItem origem = dash.Items.FirstOrDefault(x => x != null && string.Equals(x.ComponentName, componenteId, StringComparison.OrdinalIgnoreCase));
            if(origem != null) {
                return origem;
            }

            // Any of these shapes counts as "no real item named", for example "__auto__",
            // "dx-toolbox-1" or "my-convert-to-btn"; any other unmatched id ends the search with
            // null.
            string compLower = componenteId.ToLowerInvariant();
            bool autoDetectar =
                string.IsNullOrWhiteSpace(compLower) ||
                compLower == "__auto__" ||
                compLower.StartsWith("dx-") ||
                compLower.StartsWith("dx-dashboard-") ||
                compLower.Contains("toolbox") ||
                compLower.Contains("convert-to") ||
                compLower.Contains("extension");

            if(!autoDetectar) {
                return null;
            }

            // Candidates are named items whose names do not start with the "dx-" prefix, so
            // generated names are never picked.
            List<DevExpress.DashboardCommon.DashboardItem> candidatos = dash.Items
                .Where(x => x != null &&
                            !string.IsNullOrWhiteSpace(x.ComponentName) &&
                            !x.ComponentName.StartsWith("dx-", StringComparison.OrdinalIgnoreCase) &&
                            !x.ComponentName.StartsWith("dx-dashboard-", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Each step needs exactly one match. With items "chart1" (Chart), "chart2" (Chart) and
            // "custom1" (Custom), there are 3 candidates and 1 custom item, so custom1 is
            // returned. With two charts and no custom item, no step has exactly one match, so the
            // result is null.
            if(candidatos.Count == 1) {
                return candidatos[0];
            }

            List<DevExpress.DashboardCommon.DashboardItem> custom = candidatos
                .Where(x => x is DevExpress.DashboardCommon.CustomDashboardItem)
                .ToList();
            if(custom.Count == 1) {
                return custom[0];
            }

            List<DevExpress.DashboardCommon.DashboardItem> chart = candidatos
                .Where(x => x is DevExpress.DashboardCommon.ChartDashboardItem)
                .ToList();
            if(chart.Count == 1) {
                return chart[0];
            }

            return null;
        }

        /// <summary>
        /// Builds the source description used for conversion. Ok is set only when a data source, a
        /// data member and at least one measure are found; otherwise Message says which of these is
        /// missing, checked in that order.
        /// </summary>
        private DadosOrigemConvertTo ExtrairDadosOrigemConvertTo(string path, DevExpress.DashboardCommon.DashboardItem origem) {
            DadosOrigemConvertTo ret = new DadosOrigemConvertTo();
            if(origem == null) {
                ret.Message = "Item origem nulo.";
                return ret;
            }

            // The XML pass runs first, so its DataSource and DataMember win; the chart values
            // below fill them only when the XML left them blank.
            ExtrairDadosItemDoXmlConvertTo(path, origem.ComponentName, ret);

            DevExpress.DashboardCommon.ChartDashboardItem chart = origem as DevExpress.DashboardCommon.ChartDashboardItem;
            if(chart != null) {
                if(string.IsNullOrWhiteSpace(ret.DataSource)) ret.DataSource = chart.DataSource?.ComponentName ?? chart.DataSource?.Name ?? "";
                if(string.IsNullOrWhiteSpace(ret.DataMember)) ret.DataMember = chart.DataMember ?? "";

                List<DevExpress.DashboardCommon.Dimension> argumentos = ExtrairDimensoesChart(chart) ?? new List<DevExpress.DashboardCommon.Dimension>();
                List<DevExpress.DashboardCommon.Dimension> series = ExtrairSeriesDimensionsChart(chart) ?? new List<DevExpress.DashboardCommon.Dimension>();
                List<DevExpress.DashboardCommon.Measure> medidas = ExtrairMedidasChart(chart) ?? new List<DevExpress.DashboardCommon.Measure>();

                // Falls back to the DataItems collection read by reflection when no series on the
                // chart gave a measure.
                if(medidas.Count == 0) {
                    medidas = ExtrairMedidasViaDataItems(chart) ?? new List<DevExpress.DashboardCommon.Measure>();
                }

                // The lists get new Dimension and Measure objects built from the field name only,
                // deduplicated by name without regard to case. Two measures on the same field
                // "Valor" therefore end up as one entry, and the XML and chart passes merge rather
                // than duplicate.
                foreach(DevExpress.DashboardCommon.Dimension d in argumentos) AddDimensionConvertTo(ret.Argumentos, d.DataMember);
                foreach(DevExpress.DashboardCommon.Dimension d in series) AddDimensionConvertTo(ret.Series, d.DataMember);
                foreach(DevExpress.DashboardCommon.Measure m in medidas) AddMeasureConvertTo(ret.Medidas, m.DataMember);
            }

            // With no argument but at least one series, the first series becomes the argument. For
            // example, Series=[Regiao, Ano] becomes Argumentos=[Regiao], Series=[Ano].
            if(ret.Argumentos.Count == 0 && ret.Series.Count > 0) {
                ret.Argumentos.Add(ret.Series[0]);
                ret.Series.RemoveAt(0);
            }

            if(string.IsNullOrWhiteSpace(ret.DataSource)) {
                ret.Message = "Não encontrei DataSource no item origem: " + origem.ComponentName;
                return ret;
            }
            if(string.IsNullOrWhiteSpace(ret.DataMember)) {
                ret.Message = "Não encontrei DataMember no item origem: " + origem.ComponentName;
                return ret;
            }
            // The message lists what was found to help diagnose which bindings were missing;
            // Medidas is always empty at this point.
            if(ret.Medidas.Count == 0) {
                ret.Message = "Não encontrei medida suficiente no item origem: " + origem.ComponentName
                    + ". Tipo=" + origem.GetType().Name
                    + " | Argumentos=" + string.Join(",", ret.Argumentos.Select(x => x.DataMember))
                    + " | Series=" + string.Join(",", ret.Series.Select(x => x.DataMember))
                    + " | Medidas=" + string.Join(",", ret.Medidas.Select(x => x.DataMember));
                return ret;
            }

            ret.Ok = true;
            return ret;
        }

        /// <summary>
        /// Reads the item's saved bindings from the dashboard XML file into ret. Missing arguments,
        /// a missing file or no matching element leave ret unchanged. A load or parse error from
        /// XDocument.Load is not caught here and reaches the caller.
        /// </summary>
        private void ExtrairDadosItemDoXmlConvertTo(string path, string componentName, DadosOrigemConvertTo ret) {
            if(string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(componentName) || ret == null) {
                return;
            }
            if(!System.IO.File.Exists(path)) {
                return;
            }

            XDocument xml = XDocument.Load(path);
            // Layout elements carry the same ComponentName attribute, so they are excluded to land
            // on the item definition itself; the first remaining match in document order is used.
            XElement itemXml = xml.Descendants().FirstOrDefault(x =>
                string.Equals((string)x.Attribute("ComponentName"), componentName, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(x.Name.LocalName, "LayoutItem", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(x.Name.LocalName, "DashboardLayoutItem", StringComparison.OrdinalIgnoreCase));

            if(itemXml == null) {
                return;
            }

            string dataSource = ObterValorXmlConvertTo(itemXml, "DataSource");
            string dataMember = ObterValorXmlConvertTo(itemXml, "DataMember");

            if(!string.IsNullOrWhiteSpace(dataSource)) ret.DataSource = dataSource;
            if(!string.IsNullOrWhiteSpace(dataMember)) ret.DataMember = dataMember;

            XElement dataItems = itemXml.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, "DataItems", StringComparison.OrdinalIgnoreCase));
            if(dataItems == null) {
                return;
            }

            // Only Measure and Dimension children are read, and every XML Dimension goes to
            // Argumentos, so series dimensions from the XML are not told apart from arguments.
            // Entries with a blank DataMember are skipped.
            foreach(XElement di in dataItems.Elements()) {
                string tipo = di.Name.LocalName;
                string dataMemberBind = (string)di.Attribute("DataMember") ?? "";
                if(string.IsNullOrWhiteSpace(dataMemberBind)) {
                    continue;
                }

                if(string.Equals(tipo, "Measure", StringComparison.OrdinalIgnoreCase)) {
                    AddMeasureConvertTo(ret.Medidas, dataMemberBind);
                } else if(string.Equals(tipo, "Dimension", StringComparison.OrdinalIgnoreCase)) {
                    AddDimensionConvertTo(ret.Argumentos, dataMemberBind);
                }
            }
        }

        /// <summary>
        /// Returns the value from an attribute first, then from the first child element with that
        /// local name (ignoring case). Whitespace-only values count as missing, and the result is
        /// "" rather than null.
        /// </summary>
        private string ObterValorXmlConvertTo(XElement itemXml, string nome) {
            if(itemXml == null || string.IsNullOrWhiteSpace(nome)) {
                return "";
            }

            XAttribute attr = itemXml.Attribute(nome);
            if(attr != null && !string.IsNullOrWhiteSpace(attr.Value)) {
                return attr.Value;
            }

            XElement child = itemXml.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, nome, StringComparison.OrdinalIgnoreCase));
            if(child != null && !string.IsNullOrWhiteSpace(child.Value)) {
                return child.Value;
            }

            return "";
        }

        /// <summary>
        /// Keeps a list unique by DataMember without regard to case; a blank name or a null list is
        /// a no-op.
        /// </summary>
        private void AddDimensionConvertTo(List<DevExpress.DashboardCommon.Dimension> lista, string dataMember) {
            if(lista == null || string.IsNullOrWhiteSpace(dataMember)) {
                return;
            }
            if(lista.Any(x => string.Equals(x.DataMember, dataMember, StringComparison.OrdinalIgnoreCase))) {
                return;
            }
            lista.Add(new DevExpress.DashboardCommon.Dimension(dataMember));
        }

        private void AddMeasureConvertTo(List<DevExpress.DashboardCommon.Measure> lista, string dataMember) {
            if(lista == null || string.IsNullOrWhiteSpace(dataMember)) {
                return;
            }
            if(lista.Any(x => string.Equals(x.DataMember, dataMember, StringComparison.OrdinalIgnoreCase))) {
                return;
            }
            lista.Add(new DevExpress.DashboardCommon.Measure(dataMember));
        }

        /// <summary>
        /// Like the generic XML reader, but only matches CustomItem elements and uses plain
        /// attributes. Dimensions go to Argumentos and measures to Medidas, with the same
        /// case-insensitive dedup by name.
        /// </summary>
        private void ExtrairDadosCustomItemDoXml(string path, string componentName, DadosOrigemConvertTo ret) {
            if(string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(componentName) || ret == null) {
                return;
            }
            if(!System.IO.File.Exists(path)) {
                return;
            }

            XDocument xml = XDocument.Load(path);
            XElement custom = xml.Descendants().FirstOrDefault(x =>
                string.Equals(x.Name.LocalName, "CustomItem", StringComparison.OrdinalIgnoreCase) &&
                string.Equals((string)x.Attribute("ComponentName"), componentName, StringComparison.OrdinalIgnoreCase));

            if(custom == null) {
                return;
            }

            var dsAttr = custom.Attribute("DataSource");
            var dmAttr = custom.Attribute("DataMember");

            if(dsAttr != null && !string.IsNullOrWhiteSpace(dsAttr.Value)) ret.DataSource = dsAttr.Value;
            if(dmAttr != null && !string.IsNullOrWhiteSpace(dmAttr.Value)) ret.DataMember = dmAttr.Value;

            // Element uses an exact, case-sensitive name without namespace, unlike the
            // case-insensitive lookup in the generic reader.
            XElement dataItems = custom.Element("DataItems");
            if(dataItems == null) {
                return;
            }

            foreach(var di in dataItems.Elements().Where(x => string.Equals(x.Name.LocalName, "Dimension", StringComparison.OrdinalIgnoreCase))) {
                string dm = (string)di.Attribute("DataMember") ?? "";
                if(!string.IsNullOrWhiteSpace(dm) && !ret.Argumentos.Any(x => string.Equals(x.DataMember, dm, StringComparison.OrdinalIgnoreCase))) {
                    ret.Argumentos.Add(new DevExpress.DashboardCommon.Dimension(dm));
                }
            }

            foreach(var me in dataItems.Elements().Where(x => string.Equals(x.Name.LocalName, "Measure", StringComparison.OrdinalIgnoreCase))) {
                string dm = (string)me.Attribute("DataMember") ?? "";
                if(!string.IsNullOrWhiteSpace(dm) && !ret.Medidas.Any(x => string.Equals(x.DataMember, dm, StringComparison.OrdinalIgnoreCase))) {
                    ret.Medidas.Add(new DevExpress.DashboardCommon.Measure(dm));
                }
            }
        }

        /// <summary>
        /// Builds a fresh layout: a horizontal root holding the items, each named item used once.
        /// An empty dashboard yields an empty root.
        /// </summary>
        private DevExpress.DashboardCommon.DashboardLayoutGroup RecriarLayoutComItensUnicosConvertTo(DevExpress.DashboardCommon.Dashboard dash) {
            DevExpress.DashboardCommon.DashboardLayoutGroup root = new DevExpress.DashboardCommon.DashboardLayoutGroup();
            root.Orientation = DevExpress.DashboardCommon.DashboardLayoutGroupOrientation.Horizontal;

            if(dash == null || dash.Items == null || dash.Items.Count == 0) {
                return root;
            }

            // HashSet.Add returns false for a name already seen, so only the first item per
            // ComponentName passes. The filter has a side effect, so the query must be enumerated
            // once; ToList does that.
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<DevExpress.DashboardCommon.DashboardItem> itens = dash.Items
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.ComponentName))
                .Where(x => vistos.Add(x.ComponentName))
                .ToList();

            if(itens.Count == 0) {
                return root;
            }

            // A lone item takes the whole root with weight 100.
            if(itens.Count == 1) {
                DevExpress.DashboardCommon.DashboardLayoutItem layoutUnico = new DevExpress.DashboardCommon.DashboardLayoutItem(itens[0]);
                layoutUnico.Weight = 100;
                root.ChildNodes.Add(layoutUnico);
                return root;
            }

            // Items are paired into vertical columns of weight 100, each item weighted 50. For
            // example, 5 items give columns (0,1), (2,3) and (4), and the last column holds one
            // item at weight 50.
            for(int i = 0; i < itens.Count; i += 2) {
                DevExpress.DashboardCommon.DashboardLayoutGroup grupo = new DevExpress.DashboardCommon.DashboardLayoutGroup();
                grupo.Orientation = DevExpress.DashboardCommon.DashboardLayoutGroupOrientation.Vertical;
                grupo.Weight = 100;

                DevExpress.DashboardCommon.DashboardLayoutItem l1 = new DevExpress.DashboardCommon.DashboardLayoutItem(itens[i]);
                l1.Weight = 50;
                grupo.ChildNodes.Add(l1);

                if(i + 1 < itens.Count) {
                    DevExpress.DashboardCommon.DashboardLayoutItem l2 = new DevExpress.DashboardCommon.DashboardLayoutItem(itens[i + 1]);
                    l2.Weight = 50;
                    grupo.ChildNodes.Add(l2);
                }

                root.ChildNodes.Add(grupo);
            }

            return root;
        }

        /// <summary>
        /// Puts the backup file back over the dashboard file. Blank paths or a missing backup are
        /// silently ignored.
        /// </summary>
        private void RestaurarBackupConvertTo(string path, string backupPath) {
            try {
                if(string.IsNullOrWhiteSpace(path)) {
                    return;
                }
                if(string.IsNullOrWhiteSpace(backupPath)) {
                    return;
                }
                if(!System.IO.File.Exists(backupPath)) {
                    return;
                }

                // Overwrite is true, so an existing dashboard file is replaced.
                System.IO.File.Copy(backupPath, path, true);
            } catch(Exception ex) {
                // Copy errors are logged and swallowed, so the caller gets no signal that the
                // restore failed.
                grava_log("Erro RestaurarBackupConvertTo", ex.ToString(), "", 1);
            }
        }

        /// <summary>
        /// Creates a custom item that takes the chart's identity and data source and rebinds its
        /// dimensions and measures under the names the custom type expects. Returns null for a null
        /// chart or a blank type.
        /// </summary>
        private DevExpress.DashboardCommon.CustomDashboardItem CriarCustomChartAPartirDeChart(DevExpress.DashboardCommon.ChartDashboardItem chart, string customType) {
            if(chart == null) {
                return null;
            }

            customType = Strings.Trim(customType);
            if(string.IsNullOrWhiteSpace(customType)) {
                return null;
            }

            DevExpress.DashboardCommon.CustomDashboardItem cc = new DevExpress.DashboardCommon.CustomDashboardItem();

            cc.CustomItemType = customType;
            // Name and ComponentName are copied, so the new item has the same ComponentName as the
            // chart it comes from.
            cc.Name = chart.Name;
            cc.ComponentName = chart.ComponentName;

            cc.DataSource = chart.DataSource;
            cc.DataMember = chart.DataMember;

            // Unlike ExtrairDadosOrigemConvertTo, these lists hold the chart's own Dimension and
            // Measure objects as returned by its collections, not new ones built from field names.
            List<DevExpress.DashboardCommon.Dimension> argumentos = ExtrairDimensoesChart(chart);
            List<DevExpress.DashboardCommon.Dimension> series = ExtrairSeriesDimensionsChart(chart);
            List<DevExpress.DashboardCommon.Measure> medidas = ExtrairMedidasChart(chart);

            if(medidas.Count == 0) {
                medidas = ExtrairMedidasViaDataItems(chart);
            }

            if(argumentos.Count == 0 && series.Count > 0) {
                argumentos.Add(series[0]);
                series.RemoveAt(0);
            }

            // An empty binding name in the map means that role is dropped, even if the chart had
            // data for it.
            MapaBindingsCustomChart mapa = ObterMapaBindingsCustomChart(customType);

            // Each role is bound only when it has items and a binding name. For "echartsanimtext",
            // arguments and series are never bound, and only measures reach pontosValue.
            if(argumentos.Count > 0 && !string.IsNullOrWhiteSpace(mapa.ArgumentBinding)) {
                cc.AddBindings(mapa.ArgumentBinding, true, argumentos.Cast<DevExpress.DashboardCommon.DataItem>().ToArray());
            }

            if(medidas.Count > 0 && !string.IsNullOrWhiteSpace(mapa.ValueBinding)) {
                cc.AddBindings(mapa.ValueBinding, true, medidas.Cast<DevExpress.DashboardCommon.DataItem>().ToArray());
            }

            if(series.Count > 0 && !string.IsNullOrWhiteSpace(mapa.SeriesBinding)) {
                cc.AddBindings(mapa.SeriesBinding, true, series.Cast<DevExpress.DashboardCommon.DataItem>().ToArray());
            }

            // The log records all extracted lists, including roles that were not bound.
            grava_log("ConverterParaCustomChart bindings", "customType=" + customType
                + " | argumentos=" + string.Join(",", argumentos.Select(x => x.DataMember))
                + " | medidas=" + string.Join(",", medidas.Select(x => x.DataMember))
                + " | series=" + string.Join(",", series.Select(x => x.DataMember)), "", 1);

            return cc;
        }

        /// <summary>
        /// Maps a custom item type, after trimming and lowercasing, to its argument, value and
        /// series binding names. For example, "ChartSpider " becomes "chartspider", which gives
        /// argumentValue and pontosValue with no series binding.
        /// </summary>
        private MapaBindingsCustomChart ObterMapaBindingsCustomChart(string customType) {
            customType = Strings.Trim(customType).ToLower();

            MapaBindingsCustomChart ret = new MapaBindingsCustomChart();

            switch(customType) {
                case "echartsanimtext":
                    ret.ArgumentBinding = "";
                    ret.ValueBinding = "pontosValue";
                    ret.SeriesBinding = "";
                    break;
                case "echartsspider":
                case "chartspider":
                case "chartspidercustom":
                    ret.ArgumentBinding = "argumentValue";
                    ret.ValueBinding = "pontosValue";
                    ret.SeriesBinding = "";
                    break;
                // These types get the same names as the default case; unknown types also bind all
                // three roles.
                case "echartspieline":
                case "echartsnestedpie":
                case "funneld3":
                case "piechart3d":
                    ret.ArgumentBinding = "argumentValue";
                    ret.ValueBinding = "pontosValue";
                    ret.SeriesBinding = "seriesValue";
                    break;
                default:
                    ret.ArgumentBinding = "argumentValue";
                    ret.ValueBinding = "pontosValue";
                    ret.SeriesBinding = "seriesValue";
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Any exception, including a null chart, ends the loop and returns what was gathered so
        /// far, possibly an empty list.
        /// </summary>
        private List<DevExpress.DashboardCommon.Dimension> ExtrairDimensoesChart(DevExpress.DashboardCommon.ChartDashboardItem chart) {
            List<DevExpress.DashboardCommon.Dimension> ret = new List<DevExpress.DashboardCommon.Dimension>();

            try {
                foreach(DevExpress.DashboardCommon.Dimension d in chart.Arguments) {
                    AddDim(ret, d);
                }
            } catch {
            }

            return ret;
        }

        private List<DevExpress.DashboardCommon.Dimension> ExtrairSeriesDimensionsChart(DevExpress.DashboardCommon.ChartDashboardItem chart) {
            List<DevExpress.DashboardCommon.Dimension> ret = new List<DevExpress.DashboardCommon.Dimension>();

            try {
                foreach(DevExpress.DashboardCommon.Dimension d in chart.SeriesDimensions) {
                    AddDim(ret, d);
                }
            } catch {
            }

            return ret;
        }

        private List<DevExpress.DashboardCommon.Measure> ExtrairMedidasChart(DevExpress.DashboardCommon.ChartDashboardItem chart) {
            List<DevExpress.DashboardCommon.Measure> ret = new List<DevExpress.DashboardCommon.Measure>();

            try {
                // The inner try isolates each pane, so a failing pane's series are skipped while
                // the other panes are still read.
                foreach(DevExpress.DashboardCommon.ChartPane p in chart.Panes) {
                    try {
                        foreach(DevExpress.DashboardCommon.ChartSeries s in p.Series) {
                            ExtrairMedidasPorReflexao(s, ret);
                        }
                    } catch {
                    }
                }
            } catch {
            }

            return ret;
        }

        /// <summary>
        /// Gets measures from the chart's DataItems property found by reflection. Elements are
        /// taken either as Measure directly or through their own DataItem property. Any failure
        /// yields the measures collected up to that point.
        /// </summary>
        private List<DevExpress.DashboardCommon.Measure> ExtrairMedidasViaDataItems(DevExpress.DashboardCommon.ChartDashboardItem chart) {
            List<DevExpress.DashboardCommon.Measure> ret = new List<DevExpress.DashboardCommon.Measure>();
            if(chart == null) {
                return ret;
            }

            try {
                object dataItemsObj = null;
                Type tipo = chart.GetType();

                // Walks up the base types because GetProperty does not return private properties
                // declared on a base class; the first type that has the property wins.
                while(tipo != null) {
                    PropertyInfo prop = tipo.GetProperty("DataItems", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if(prop != null) {
                        dataItemsObj = prop.GetValue(chart);
                        break;
                    }
                    tipo = tipo.BaseType;
                }

                if(dataItemsObj == null) {
                    return ret;
                }

                System.Collections.IEnumerable enumerable = dataItemsObj as System.Collections.IEnumerable;
                if(enumerable == null) {
                    return ret;
                }

                // Each element is either a Measure, added directly, or a wrapper whose DataItem
                // property may hold one; any other element is ignored.
                foreach(object obj in enumerable) {
                    DevExpress.DashboardCommon.Measure m = obj as DevExpress.DashboardCommon.Measure;
                    if(m != null) {
                        AddMeasure(ret, m);
                        continue;
                    }

                    // The per-element try lets one unreadable wrapper be skipped without stopping
                    // the loop.
                    try {
                        PropertyInfo prop = obj.GetType().GetProperty("DataItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if(prop != null) {
                            object dataItemObj = prop.GetValue(obj);
                            DevExpress.DashboardCommon.Measure m2 = dataItemObj as DevExpress.DashboardCommon.Measure;
                            if(m2 != null) {
                                AddMeasure(ret, m2);
                            }
                        }
                    } catch {
                    }
                }
            } catch {
            }

            return ret;
        }
    
        /// <summary>Adds a dimension once: null and a repeat (same item or same UniqueId) are skipped.</summary>
        private static void AddDim(List<DevExpress.DashboardCommon.Dimension> lista, DevExpress.DashboardCommon.Dimension dimensao) {
            // A listed item with a null or empty UniqueId matches only by reference, so two
            // distinct dimensions without ids are both kept.
            if(dimensao == null || lista.Any(d => ReferenceEquals(d, dimensao) || (!string.IsNullOrEmpty(d.UniqueId) && d.UniqueId == dimensao.UniqueId))) {
                return;
            }
            lista.Add(dimensao);
        }

        /// <summary>Adds a measure once: null and a repeat (same item or same UniqueId) are skipped.</summary>
        private static void AddMeasure(List<DevExpress.DashboardCommon.Measure> lista, DevExpress.DashboardCommon.Measure medida) {
            if(medida == null || lista.Any(m => ReferenceEquals(m, medida) || (!string.IsNullOrEmpty(m.UniqueId) && m.UniqueId == medida.UniqueId))) {
                return;
            }
            lista.Add(medida);
        }

        /// <summary>
        /// The measures a chart series holds, whatever its kind (Value, Weight, Open/High/Low/Close,
        /// ...): every readable public property of type Measure, found by reflection.
        /// </summary>
        private static void ExtrairMedidasPorReflexao(object serie, List<DevExpress.DashboardCommon.Measure> lista) {
            if(serie == null) {
                return;
            }
            // Only public instance properties are inspected, and null values are dropped by
            // AddMeasure.
            foreach(PropertyInfo prop in serie.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                // Indexers are skipped because GetValue without index arguments would fail on
                // them.
                if(!typeof(DevExpress.DashboardCommon.Measure).IsAssignableFrom(prop.PropertyType) || prop.GetIndexParameters().Length > 0) {
                    continue;
                }
                // Only a getter that throws is ignored here; other reflection errors go to the
                // caller, where ExtrairMedidasChart's catch swallows them.
                try {
                    AddMeasure(lista, prop.GetValue(serie) as DevExpress.DashboardCommon.Measure);
                } catch(TargetInvocationException) {
                }
            }
        }
}
}
