/*
 * Converts one item of a DevExpress dashboard XML file into a custom item of a chosen type,
 * editing the file in place. ConverterParaCustomChart handles the request: it confines the path to
 * the module's dashboard folder, backs up the file, loads the dashboard and finds the source item.
 * A source that is already a CustomDashboardItem only gets a new CustomItemType and CustomMetadata
 * through AlterarCustomItemTypeNoXmlConvertTo, which fills the metadata with
 * MontarCustomMetadataDestino. Any other source has its fields copied into a temporarily named
 * CustomItem by InjetarCustomItemsNoXml; the dashboard is then reloaded, the original removed, the
 * custom item renamed and the result saved by SalvarDashboardSeguroConvertTo. Each failure after
 * the backup restores it through RestaurarBackupConvertTo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;

using DevExpress.DashboardCommon;

namespace TelleNo.Architecture.Web.Controllers {
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Builds the CustomMetadata element for the target type from the bindings
        /// ObterBindingsCustomDestino returns. An array binding gets every id of its source list as
        /// Item1..ItemN children. A scalar binding takes the next id of its list through a cursor
        /// kept per source, so with argumentos [A,B] two scalar "argumentos" bindings get A and B,
        /// and a third gets nothing.
        /// </summary>
        private XElement MontarCustomMetadataDestino(string customType, List<string> argumentos, List<string> valores, List<string> series) {
            XElement customMetadata = new XElement("CustomMetadata");
            List<BindingCustomDestino> bindings = ObterBindingsCustomDestino(customType);

            // With no bindings an empty CustomMetadata element is returned, and the caller still
            // adds it to the item.
            if (bindings == null || bindings.Count == 0) {
                return customMetadata;
            }

            argumentos = argumentos ?? new List<string>();
            valores = valores ?? new List<string>();
            series = series ?? new List<string>();

            // Blank ids are dropped and case-insensitive duplicates collapsed, keeping the first
            // spelling, so "Id1" and "ID1" take a single cursor position.
            argumentos = argumentos.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            valores = valores.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            series = series.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Arguments come first and series after, so an id present in both keeps its argument
            // position.
            List<string> dimensoes = argumentos.Concat(series).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // One cursor for each of argumentos, valores, series and dimensoes; "valores2" and
            // "argumentos2" have none because they always read index 1.
            int ia = 0;
            int iv = 0;
            int is2 = 0;
            int id = 0;

            foreach (BindingCustomDestino binding in bindings) {
                if (binding == null) {
                    continue;
                }

                // Matching is case-insensitive after trimming; any Origem not listed below,
                // including an empty one, reads argumentos.
                string origem = Strings.Trim(binding.Origem).ToLowerInvariant();

                List<string> lista;

                switch (origem) {
                    case "valores":
                        lista = valores;
                        break;
                    case "valores2":
                        // For array bindings "valores2" and "argumentos2" give the list without
                        // its first entry; the scalar branch below reads index 1 instead.
                        lista = valores.Skip(1).ToList();
                        break;
                    case "series":
                        lista = series;
                        break;
                    case "argumentos2":
                        lista = argumentos.Skip(1).ToList();
                        break;
                    case "dimensoes":
                        lista = dimensoes;
                        break;
                    default:
                        lista = argumentos;
                        break;
                }

                // An empty source list skips the binding before the scalar switch, so that
                // binding's cursor does not advance.
                if (lista == null || lista.Count == 0) {
                    continue;
                }

                if (binding.Array) {
                    XElement arr = new XElement(binding.Nome);
                    int count = 1;

                    // Items are numbered only after blanks and duplicates are removed, so names
                    // run Item1, Item2, ... with no gaps.
                    foreach (string itemId in lista.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)) {
                        arr.Add(new XElement("Item" + count.ToString(),
                            new XAttribute("ItemType", binding.Tipo),
                            new XAttribute("DefaultId", itemId)
                        ));

                        count++;
                    }

                    // The array element is only added when it received at least one item.
                    if (arr.HasElements) {
                        customMetadata.Add(arr);
                    }

                    continue;
                }

                string valor = "";

                // Each cursor advances even when the read falls past the end of its list and
                // yields null.
                switch (origem) {
                    case "valores":
                        valor = valores.ElementAtOrDefault(iv);
                        iv++;
                        break;
                    case "valores2":
                        // Every "valores2" binding gets the same second value: with valores
                        // [M1,M2] each one gets M2, and iv is untouched.
                        valor = valores.ElementAtOrDefault(1);
                        break;
                    case "series":
                        valor = series.ElementAtOrDefault(is2);
                        is2++;
                        break;
                    case "argumentos2":
                        valor = argumentos.ElementAtOrDefault(1);
                        break;
                    case "dimensoes":
                        valor = dimensoes.ElementAtOrDefault(id);
                        id++;
                        break;
                    default:
                        valor = argumentos.ElementAtOrDefault(ia);
                        ia++;
                        break;
                }

                // A null or blank value, as when a cursor has run past its list, leaves the
                // binding out of the metadata.
                if (!string.IsNullOrWhiteSpace(valor)) {
                    customMetadata.Add(new XElement(binding.Nome,
                        new XAttribute("ItemType", binding.Tipo),
                        new XAttribute("DefaultId", valor)
                    ));
                }
            }

            return customMetadata;
        }

        /// <summary>
        /// Returns an anonymous object whose Ok and Message report the outcome; exceptions are
        /// caught below and also returned as Ok = false.
        /// </summary>
        [HttpPost]
        public object ConverterParaCustomChart([FromBody] ConverterCustomChartRequest dados) {
            string path = "";
            string backupPath = "";

            try {
                if (dados == null) {
                    return new {
                        Ok = false,
                        Message = "Payload vazio."
                    };
                }

                if (string.IsNullOrWhiteSpace(dados.dashboardIdSelected)) {
                    return new {
                        Ok = false,
                        Message = "Dashboard não informado."
                    };
                }

                if (string.IsNullOrWhiteSpace(dados.componenteId)) {
                    return new {
                        Ok = false,
                        Message = "Componente origem não informado."
                    };
                }

                if (string.IsNullOrWhiteSpace(dados.customType)) {
                    return new {
                        Ok = false,
                        Message = "Tipo customizado não informado."
                    };
                }

                // The folder depends on mpath("") and the session's "modulo", so each module has
                // its own dashboard files.
                string pastaDashboards = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/";

                path = pastaDashboards + dados.dashboardIdSelected + ".xml";
                path = path.Replace("\\", "/");

                string pastaDashboardsCompleta = Path.GetFullPath(pastaDashboards.Replace("\\", "/"));

                // A trailing separator keeps the prefix check from accepting a sibling folder:
                // "/x/DashboardWeb" would otherwise be a prefix of "/x/DashboardWeb2/a.xml".
                if (!pastaDashboardsCompleta.EndsWith(Path.DirectorySeparatorChar.ToString()) && !pastaDashboardsCompleta.EndsWith(Path.AltDirectorySeparatorChar.ToString())) {
                    pastaDashboardsCompleta += Path.DirectorySeparatorChar;
                }

                // GetFullPath resolves ".." segments, so a dashboardIdSelected such as "../other"
                // lands outside the folder and is rejected; the comparison is ordinal.
                if (!Path.GetFullPath(path).StartsWith(pastaDashboardsCompleta, StringComparison.Ordinal)) {
                    return new {
                        Ok = false,
                        Message = "Dashboard inválido."
                    };
                }

                if (!System.IO.File.Exists(path)) {
                    return new {
                        Ok = false,
                        Message = "XML do dashboard não encontrado: " + path
                    };
                }

                // Backup names carry the time to the second, and an existing backup with the same
                // name is overwritten; this method does not delete the backup after success.
                backupPath = path + ".bak_convert_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                System.IO.File.Copy(path, backupPath, true);

                Dashboard dashboard = new Dashboard();
                dashboard.LoadFromXml(path);

                DashboardItem itemOrigem = ResolverItemOrigemConvertTo(dashboard, dados.componenteId);

                if (itemOrigem == null) {
                    // The error lists the ComponentName of every item so the caller can see which
                    // ids exist.
                    return new {
                        Ok = false,
                        Message = "Item origem não encontrado: " + dados.componenteId + ". Itens disponíveis: " + string.Join(", ", dashboard.Items.Select(x => x.ComponentName))
                    };
                }

                string componentNameOriginal = itemOrigem.ComponentName;
                string customTypeFinal = ResolverCustomItemType(dados.customType);

                // An item that is already custom keeps its place and data items; only its type and
                // metadata change in the XML, and no replacement item is made.
                if (itemOrigem is CustomDashboardItem) {
                    string erroAlterarTipo = AlterarCustomItemTypeNoXmlConvertTo(path, componentNameOriginal, customTypeFinal);

                    if (!string.IsNullOrWhiteSpace(erroAlterarTipo)) {
                        RestaurarBackupConvertTo(path, backupPath);

                        return new {
                            Ok = false,
                            Message = "Erro ao trocar o tipo customizado. O original foi restaurado. " + erroAlterarTipo
                        };
                    }

                    return new {
                        Ok = true,
                        Message = "Convertido para " + customTypeFinal + ".",
                        ComponentName = componentNameOriginal,
                        CustomType = customTypeFinal
                    };
                }

                // Other item types have their arguments, series and measures read from the file
                // and item by ExtrairDadosOrigemConvertTo.
                DadosOrigemConvertTo origem = ExtrairDadosOrigemConvertTo(path, itemOrigem);

                if (!origem.Ok) {
                    RestaurarBackupConvertTo(path, backupPath);

                    return new {
                        Ok = false,
                        Message = origem.Message
                    };
                }

                List<Dimension> argumentos = origem.Argumentos ?? new List<Dimension>();
                List<Dimension> series = origem.Series ?? new List<Dimension>();
                List<Measure> medidas = origem.Medidas ?? new List<Measure>();

                // A custom item needs at least one measure; the reply still lists the fields that
                // were found.
                if (medidas.Count == 0) {
                    RestaurarBackupConvertTo(path, backupPath);

                    return new {
                        Ok = false,
                        Message = "Não encontrei medida suficiente no item origem.",
                        ComponentName = itemOrigem.ComponentName,
                        Origem = itemOrigem.GetType().Name,
                        Argumentos = argumentos.Select(x => x.DataMember).ToList(),
                        Series = series.Select(x => x.DataMember).ToList(),
                        Medidas = medidas.Select(x => x.DataMember).ToList()
                    };
                }

                // The temporary name (8 hex characters of a GUID) keeps the new item from clashing
                // with the original, which InjetarCustomItemsNoXml would refuse as a duplicate
                // ComponentName.
                string componentNameTemp = componentNameOriginal + "_custom_convert_" + Guid.NewGuid().ToString("N").Substring(0, 8);

                // Arguments then series, deduplicated case-insensitively; this order sets the
                // DataItem numbering InjetarCustomItemsNoXml gives the dimensions.
                List<string> dimensions = argumentos.Select(x => x.DataMember).Concat(series.Select(x => x.DataMember)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                List<string> measures = medidas.Select(x => x.DataMember).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                List<CustomItemXmlIA> customItems = new List<CustomItemXmlIA>();
                customItems.Add(new CustomItemXmlIA {
                    ComponentName = componentNameTemp,
                    Name = string.IsNullOrWhiteSpace(itemOrigem.Name) ? customTypeFinal : itemOrigem.Name,
                    DataSource = origem.DataSource,
                    DataMember = origem.DataMember,
                    CustomItemType = customTypeFinal,
                    Dimensions = dimensions,
                    Measures = measures
                });

                // Injection writes straight into the dashboard file, so every failure from here on
                // must restore the backup.
                string erroInjecao = InjetarCustomItemsNoXml(path, customItems);

                if (!string.IsNullOrWhiteSpace(erroInjecao)) {
                    RestaurarBackupConvertTo(path, backupPath);

                    return new {
                        Ok = false,
                        Message = "Erro ao injetar custom item. Original restaurado. " + erroInjecao
                    };
                }

                // Reloading turns the injected XML into a CustomDashboardItem object; both lookups
                // below compare ComponentName case-insensitively.
                Dashboard dash2 = new Dashboard();
                dash2.LoadFromXml(path);

                DashboardItem original = dash2.Items.FirstOrDefault(x => string.Equals(x.ComponentName, componentNameOriginal, StringComparison.OrdinalIgnoreCase));

                if (original == null) {
                    RestaurarBackupConvertTo(path, backupPath);

                    return new {
                        Ok = false,
                        Message = "Custom foi injetado, mas não encontrei o item original para remover. Original restaurado."
                    };
                }

                DashboardItem custom = dash2.Items.FirstOrDefault(x => string.Equals(x.ComponentName, componentNameTemp, StringComparison.OrdinalIgnoreCase) && x is CustomDashboardItem);

                if (custom == null) {
                    RestaurarBackupConvertTo(path, backupPath);

                    return new {
                        Ok = false,
                        Message = "Custom foi injetado, mas não encontrei o CustomItem temporário. Original restaurado."
                    };
                }

                // Removing the original before renaming leaves only one item with
                // componentNameOriginal, so references to that name now point at the custom item.
                dash2.Items.Remove(original);

                custom.ComponentName = componentNameOriginal;
                custom.Name = string.IsNullOrWhiteSpace(itemOrigem.Name) ? customTypeFinal : itemOrigem.Name;
                // The layout is rebuilt by RecriarLayoutComItensUnicosConvertTo because it still
                // holds the original item's entry and the LayoutItem added during injection.
                dash2.LayoutRoot = RecriarLayoutComItensUnicosConvertTo(dash2);

                string erroSalvar = SalvarDashboardSeguroConvertTo(dash2, path);

                if (!string.IsNullOrWhiteSpace(erroSalvar)) {
                    RestaurarBackupConvertTo(path, backupPath);

                    return new {
                        Ok = false,
                        Message = "Erro ao salvar após remover item original. Original restaurado. " + erroSalvar
                    };
                }

                return new {
                    Ok = true,
                    Message = "Convertido para " + customTypeFinal + ".",
                    ComponentName = componentNameOriginal,
                    CustomType = customTypeFinal,
                    Argumentos = argumentos.Select(x => x.DataMember).ToList(),
                    Series = series.Select(x => x.DataMember).ToList(),
                    Medidas = medidas.Select(x => x.DataMember).ToList()
                };

            } catch (Exception ex) {
                // backupPath is set only once the backup step is reached, so an error during
                // validation leaves the file alone.
                if (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(backupPath)) {
                    RestaurarBackupConvertTo(path, backupPath);
                }

                grava_log("Erro ConverterParaCustomChart", ex.ToString(), "", 1);

                // The reply carries the full exception text, stack trace included, as logged by
                // grava_log above.
                return new {
                    Ok = false,
                    Message = ex.ToString()
                };
            }
        }

        /// <summary>
        /// Edits an existing CustomItem in the XML without DevExpress: it reads the Dimension and
        /// Measure ids of its DataItems, assigns dimensions to argument and series roles from the
        /// old CustomMetadata, sets the new type, rebuilds the metadata and writes through a
        /// temporary file with retries. Returns "" on success, otherwise the error.
        /// </summary>
        private string AlterarCustomItemTypeNoXmlConvertTo(string path, string componentName, string customType) {
            string tempPath = "";

            try {
                if (string.IsNullOrWhiteSpace(path)) {
                    return "Caminho do XML vazio.";
                }

                if (string.IsNullOrWhiteSpace(componentName)) {
                    return "ComponentName vazio.";
                }

                if (string.IsNullOrWhiteSpace(customType)) {
                    return "CustomItemType vazio.";
                }

                if (!System.IO.File.Exists(path)) {
                    return "XML não encontrado: " + path;
                }

                // The type is resolved here too, so the attribute and the binding lookup in
                // MontarCustomMetadataDestino use the same resolved name.
                customType = ResolverCustomItemType(customType);

                // PreserveWhitespace together with DisableFormatting on save keeps the file's
                // layout instead of reindenting it.
                XDocument doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);

                // The first CustomItem anywhere in the document whose ComponentName matches
                // case-insensitively is used.
                XElement itemCustom = doc.Descendants().FirstOrDefault(x =>
                    string.Equals(x.Name.LocalName, "CustomItem", StringComparison.OrdinalIgnoreCase)
                    && string.Equals((string)x.Attribute("ComponentName"), componentName, StringComparison.OrdinalIgnoreCase));

                if (itemCustom == null) {
                    return "CustomItem não encontrado no XML: " + componentName;
                }

                XElement dataItems = itemCustom.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, "DataItems", StringComparison.OrdinalIgnoreCase));

                if (dataItems == null) {
                    return "DataItems não encontrado no CustomItem: " + componentName;
                }

                // Ids in document order; dimension order decides the fallback roles below.
                List<string> todosIdsDimensoes = dataItems.Elements().Where(x => string.Equals(x.Name.LocalName, "Dimension", StringComparison.OrdinalIgnoreCase)).Select(x => (string)x.Attribute("DefaultId")).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                List<string> todosIdsMedidas = dataItems.Elements().Where(x => string.Equals(x.Name.LocalName, "Measure", StringComparison.OrdinalIgnoreCase)).Select(x => (string)x.Attribute("DefaultId")).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                XElement customMetadataAntigo = itemCustom.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, "CustomMetadata", StringComparison.OrdinalIgnoreCase));

                List<string> argumentosIds = new List<string>();
                List<string> seriesIds = new List<string>();

                if (customMetadataAntigo != null) {
                    // Roles come from each old metadata element's name: names containing "serie"
                    // or "time" go to series first, so "SeriesDimension" is a series, while
                    // "argument", "category" or "dimension" mean arguments; other names such as
                    // value bindings are ignored because measures are read from DataItems.
                    foreach (XElement child in customMetadataAntigo.Elements()) {
                        string nome = child.Name.LocalName.ToLowerInvariant();

                        List<string> ids = new List<string>();
                        // Both the element's own DefaultId and its children's are read, covering
                        // scalar and array bindings.
                        string defaultIdAttr = (string)child.Attribute("DefaultId") ?? "";

                        if (!string.IsNullOrWhiteSpace(defaultIdAttr)) {
                            ids.Add(defaultIdAttr);
                        }

                        ids.AddRange(child.Elements().Select(x => (string)x.Attribute("DefaultId") ?? "").Where(x => !string.IsNullOrWhiteSpace(x)));

                        ids = ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                        bool somenteSerie = nome.Contains("serie") || nome.Contains("time");
                        bool somenteDimensao = nome.Contains("argument") || nome.Contains("category") || nome.Contains("dimension");

                        if (somenteSerie) {
                            foreach (string id in ids) {
                                if (!seriesIds.Contains(id, StringComparer.OrdinalIgnoreCase)) {
                                    seriesIds.Add(id);
                                }
                            }

                            continue;
                        }

                        if (somenteDimensao) {
                            foreach (string id in ids) {
                                if (!argumentosIds.Contains(id, StringComparer.OrdinalIgnoreCase)) {
                                    argumentosIds.Add(id);
                                }
                            }
                        }
                    }
                }

                // Fallback when the old metadata names no roles: dimensions [D0,D1,D2] give
                // arguments [D0] and series [D1,D2]; a single dimension gives only the argument.
                if (argumentosIds.Count == 0 && todosIdsDimensoes.Count > 0) {
                    argumentosIds.Add(todosIdsDimensoes[0]);
                }

                if (seriesIds.Count == 0 && todosIdsDimensoes.Count > 1) {
                    seriesIds.AddRange(todosIdsDimensoes.Where(x => !argumentosIds.Contains(x, StringComparer.OrdinalIgnoreCase)));
                }

                // Ids no longer present in DataItems are dropped, and a dimension listed as
                // argument is removed from series so it has one role.
                argumentosIds = argumentosIds.Where(x => todosIdsDimensoes.Contains(x, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                seriesIds = seriesIds.Where(x => todosIdsDimensoes.Contains(x, StringComparer.OrdinalIgnoreCase) && !argumentosIds.Contains(x, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                itemCustom.SetAttributeValue("CustomItemType", customType);

                // The old metadata is removed and the new one added as the item's last child.
                if (customMetadataAntigo != null) {
                    customMetadataAntigo.Remove();
                }

                itemCustom.Add(MontarCustomMetadataDestino(customType, argumentosIds, todosIdsMedidas, seriesIds));

                // The temporary file sits next to the target so a failed write never truncates the
                // real file.
                tempPath = path + ".tmp_custom_convert_" + Guid.NewGuid().ToString("N");

                using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    doc.Save(fs, SaveOptions.DisableFormatting);
                    // Flush(true) pushes the bytes to disk before the checks below read the file
                    // back.
                    fs.Flush(true);
                }

                if (!System.IO.File.Exists(tempPath)) {
                    return "XML temporário não foi criado.";
                }

                if (new FileInfo(tempPath).Length == 0) {
                    return "XML temporário ficou com 0 bytes.";
                }

                // Loading the temporary file throws on malformed XML, which the outer catch turns
                // into the returned error before the original is touched.
                XDocument.Load(tempPath);

                Exception ultimoErro = null;

                // Up to 10 copies 200 ms apart, about two seconds, retrying only IOException and
                // UnauthorizedAccessException; any other exception goes to the outer catch.
                for (int tentativa = 1; tentativa <= 10; tentativa++) {
                    try {
                        System.IO.File.Copy(tempPath, path, true);
                        return "";
                    } catch (IOException exIo) {
                        ultimoErro = exIo;
                        System.Threading.Thread.Sleep(200);
                    } catch (UnauthorizedAccessException exAcesso) {
                        ultimoErro = exAcesso;
                        System.Threading.Thread.Sleep(200);
                    }
                }

                return "Não consegui salvar o XML convertido: " + ultimoErro?.Message;

            } catch (Exception ex) {
                grava_log("Erro AlterarCustomItemTypeNoXmlConvertTo", ex.ToString(), "", 1);
                return "Erro ao alterar CustomItemType: " + ex.Message;
            } finally {
                // The temporary file is deleted on every path, and cleanup errors are swallowed so
                // they never replace the result.
                try {
                    if (!string.IsNullOrWhiteSpace(tempPath) && System.IO.File.Exists(tempPath)) {
                        System.IO.File.Delete(tempPath);
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Builds an element named nome with Item1..ItemN children carrying ItemType and DefaultId,
        /// the same shape array bindings get in MontarCustomMetadataDestino; blank and
        /// case-insensitive duplicate ids are skipped before numbering.
        /// </summary>
        private XElement MontarBindingListaConvertTo(string nome, string itemType, List<string> ids) {
            XElement lista = new XElement(nome);

            int i = 1;
            foreach (string id in ids.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)) {
                lista.Add(new XElement("Item" + i.ToString(), new XAttribute("ItemType", itemType), new XAttribute("DefaultId", id)));

                i++;
            }

            return lista;
        }

        /// <summary>
        /// Same temporary-file, validate and copy-with-retry scheme as
        /// AlterarCustomItemTypeNoXmlConvertTo, with 250 ms pauses and XDocument's default
        /// formatting; the final error includes the last exception's full text.
        /// </summary>
        private string SalvarXDocumentComRetryConvertTo(XDocument doc, string path) {
            if (doc == null) {
                return "Documento XML nulo.";
            }

            if (string.IsNullOrWhiteSpace(path)) {
                return "Caminho do XML vazio.";
            }

            // The temporary name is made before the try so the finally block always has a path to
            // clean up.
            string tempPath = path + ".tmp_convert_xml_" + Guid.NewGuid().ToString("N");

            try {
                doc.Save(tempPath);

                if (!System.IO.File.Exists(tempPath)) {
                    return "XML temporário não foi criado.";
                }

                if (new FileInfo(tempPath).Length == 0) {
                    return "XML temporário ficou com 0 bytes.";
                }

                XDocument.Load(tempPath);

                Exception ultimoErro = null;

                for (int tentativa = 1; tentativa <= 10; tentativa++) {
                    try {
                        System.IO.File.Copy(tempPath, path, true);
                        return "";
                    } catch (IOException exIo) {
                        ultimoErro = exIo;
                        System.Threading.Thread.Sleep(250);
                    } catch (UnauthorizedAccessException exAcesso) {
                        ultimoErro = exAcesso;
                        System.Threading.Thread.Sleep(250);
                    }
                }

                return "Não consegui gravar XML após retry: " + ultimoErro;

            } catch (Exception ex) {
                return "Erro ao salvar XML ConvertTo: " + ex.ToString();
            } finally {
                try {
                    if (System.IO.File.Exists(tempPath)) {
                        System.IO.File.Delete(tempPath);
                    }
                } catch { }
            }
        }

    
        /// <summary>
        /// Writes each custom item into the dashboard XML file (Items) with its data items (one
        /// Dimension per dimension field, one summed Measure per measure field, bound in
        /// CustomMetadata) and gives it a place in the layout. Returns "" when written, else the
        /// error.
        /// </summary>
        private string InjetarCustomItemsNoXml(string path, List<CustomItemXmlIA> customItems)
        {
            // Nothing to inject counts as success and the file is not touched.
            if (customItems == null || customItems.Count == 0) return "";
            try
            {
                XDocument xml = XDocument.Load(path);
                XElement raiz = xml.Root;
                if (raiz == null) return "XML do dashboard sem raiz.";
                XElement itens = raiz.Element("Items");
                if (itens == null) { itens = new XElement("Items"); raiz.Add(itens); }
                foreach (CustomItemXmlIA item in customItems)
                {
                    // Errors inside the loop return before the save, so items accepted earlier in
                    // the same call are not written either.
                    if (string.IsNullOrWhiteSpace(item?.ComponentName)) return "Custom item sem ComponentName.";
                    // Names are checked against direct children of Items, including items added
                    // earlier in this loop.
                    if (itens.Elements().Any(e => string.Equals((string)e.Attribute("ComponentName"), item.ComponentName, StringComparison.OrdinalIgnoreCase)))
                        return "Já existe um item com o nome " + item.ComponentName + ".";
                    var dadosItem = new XElement("DataItems");
                    var dimensoes = new XElement("Dimensions");
                    var medidas = new XElement("Measures");
                    // One counter runs across dimensions and measures: dimensions [X,Y] and
                    // measure [Z] become DataItem0, DataItem1 and DataItem2, unique within the
                    // item.
                    int n = 0;
                    foreach (string campo in (item.Dimensions ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)))
                    {
                        string id = "DataItem" + (n++);
                        dadosItem.Add(new XElement("Dimension", new XAttribute("DataMember", campo), new XAttribute("UniqueName", id)));
                        dimensoes.Add(new XElement("Dimension", new XAttribute("UniqueName", id)));
                    }
                    foreach (string campo in (item.Measures ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)))
                    {
                        string id = "DataItem" + (n++);
                        // Every measure gets SummaryType "Sum", whatever summary the source item
                        // used.
                        dadosItem.Add(new XElement("Measure", new XAttribute("DataMember", campo), new XAttribute("UniqueName", id), new XAttribute("SummaryType", "Sum")));
                        medidas.Add(new XElement("Measure", new XAttribute("UniqueName", id)));
                    }
                    var elemento = new XElement("CustomItem",
                        new XAttribute("ComponentName", item.ComponentName),
                        new XAttribute("Name", item.Name ?? item.ComponentName),
                        new XAttribute("DataSource", item.DataSource ?? ""),
                        new XAttribute("CustomItemType", item.CustomItemType ?? ""));
                    // DataMember is written only when set, and DataItems only when it has
                    // children; CustomMetadata is always added.
                    if (!string.IsNullOrWhiteSpace(item.DataMember)) elemento.Add(new XAttribute("DataMember", item.DataMember));
                    if (dadosItem.HasElements) elemento.Add(dadosItem);
                    elemento.Add(new XElement("CustomMetadata", dimensoes, medidas));
                    itens.Add(elemento);
                    // The LayoutItem goes into the first LayoutGroup under LayoutTree, else into
                    // LayoutTree itself; if neither exists no layout entry is added.
                    XElement layout = raiz.Element("LayoutTree")?.Element("LayoutGroup") ?? raiz.Element("LayoutTree");
                    layout?.Add(new XElement("LayoutItem", new XAttribute("DashboardItem", item.ComponentName)));
                }
                // FileMode.Create truncates and rewrites the dashboard file directly, with no
                // temporary file.
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    xml.Save(fs);
                    fs.Flush(true);
                }
                return "";
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, not its stack trace.
                return ex.Message;
            }
        }

        /// <summary>
        /// Saves the converted dashboard over its file through a temporary file in the same
        /// folder, checked by loading it back, then copied with retries. Returns "" when saved,
        /// else the error.
        /// </summary>
        private string SalvarDashboardSeguroConvertTo(Dashboard dashboard, string path)
        {
            if (dashboard == null) return "Dashboard nulo.";
            if (string.IsNullOrWhiteSpace(path)) return "Caminho do XML vazio.";
            // The temporary file sits in the same folder as the target, with a GUID so concurrent
            // conversions do not share it.
            string temporario = path + ".tmp_convert_" + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream fs = new FileStream(temporario, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    dashboard.SaveToXml(fs);
                    fs.Flush(true);
                }
                // Reloading the saved copy and comparing item counts catches items that SaveToXml
                // dropped before the original is overwritten.
                using (var validacao = new Dashboard())
                {
                    validacao.LoadFromXml(temporario);
                    if (validacao.Items.Count != dashboard.Items.Count)
                        return "O XML convertido não contém todos os componentes.";
                }
                // The copy result, "" or an error, is passed back unchanged.
                return CopiarArquivoComRetryConvertTo(temporario, path);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // Only IOException from the delete is caught here.
                try { if (System.IO.File.Exists(temporario)) System.IO.File.Delete(temporario); } catch (IOException) { }
            }
        }
}
}
