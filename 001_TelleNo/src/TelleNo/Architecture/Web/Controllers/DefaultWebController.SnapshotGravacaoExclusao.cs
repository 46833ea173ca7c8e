/*
 * Manages dashboard snapshots stored as files under the module's intranet folder. It creates a
 * dated copy of a dashboard XML with one extract (.dat) file per data source and a JSON manifest,
 * deletes a snapshot's files, and discards temporary "__snapshot__" dashboard XMLs together with
 * the three snapshot keys kept in the context. SalvarSnapshotDashboard loads the copied XML,
 * retitles it and hands each data source to a per-type generator that writes an extract and
 * appends an entry to a shared manifest, which is written only after that loop finishes without an
 * exception. ExcluirSnapshotDashboard finds the files to delete from that manifest and from the
 * timestamp suffix embedded in the snapshot key. AjustarReferenciasDashboardSnapshot rewrites
 * DataSource and DataSourceName attributes in a dashboard XML from original source names to
 * extract names, choosing the mapping per element by its nearest DataMember, and then removes the
 * original source definitions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using DevExpress.DashboardAspNetCore;
using DevExpress.DashboardCommon;
using DevExpress.DataAccess.Sql;
using TelleNo.Architecture.Web.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Redirects a dashboard XML file from its original data sources to snapshot extracts using
        /// the given mappings, then deletes the original source definitions and saves the file in
        /// place. All edits happen in memory and the file is written only at the end, so any
        /// exception thrown below leaves the file on disk as it was. A mapping with a blank
        /// FonteOriginalComponentName is ignored in every step.
        /// </summary>
        private static void AjustarReferenciasDashboardSnapshot(
            string caminhoXml,
            List<SnapshotFonteMapeamento> mapas
        )
        {
            // Whitespace text nodes are loaded and kept in the tree instead of being dropped.
            XDocument xml =
                XDocument.Load(caminhoXml, LoadOptions.PreserveWhitespace);

            // Groups the mappings by original component name, ignoring case, so a source with
            // several mappings (for example one per DataMember) is processed once with all its
            // candidates; e.g. mappings (Vendas, Pedidos) and (VENDAS, Itens) fall into one group.
            var mapasPorFonte =
                mapas.GroupBy(
                    mapa => mapa.FonteOriginalComponentName,
                    StringComparer.OrdinalIgnoreCase
                );

            foreach (var grupo in mapasPorFonte)
            {
                string componenteOriginal = grupo.Key;

                // A mapping without an original name cannot match any attribute, so its group is
                // skipped here; such mappings also take no part in the checks further down.
                if (string.IsNullOrWhiteSpace(componenteOriginal))
                {
                    continue;
                }

                // Materialized once so EncontrarMapaParaElemento can count and index the group for
                // every element.
                var mapasFonte = grupo.ToList();

                // Searches the whole document, including elements under DataSources, for a
                // DataSource attribute equal to the original name ignoring case; ToList fixes the
                // result set before the attributes it filters on are rewritten.
                var referencias =
                    xml.Descendants()
                        .Where(elemento =>
                            elemento.Attribute("DataSource") != null &&
                            string.Equals(
                                (string)elemento.Attribute("DataSource"),
                                componenteOriginal,
                                StringComparison.OrdinalIgnoreCase
                            )
                        )
                        .ToList();

                foreach (XElement referencia in referencias)
                {
                    // The mapping is chosen per element, not per source: an element bound to
                    // DataMember "Itens" gets the extract built for that DataMember, so one
                    // original source may be split over several extracts.
                    SnapshotFonteMapeamento mapa =
                        EncontrarMapaParaElemento(referencia, mapasFonte);

                    // A reference that no mapping can serve aborts the whole adjustment, since
                    // leaving it would point at a source definition removed below.
                    if (mapa == null)
                    {
                        throw new InvalidOperationException(
                            "Não foi possível identificar o extract da fonte '" +
                            componenteOriginal + "'."
                        );
                    }

                    // Replaces the attribute value in place with the extract's component name.
                    referencia.SetAttributeValue(
                        "DataSource",
                        mapa.ExtractComponentName
                    );
                }

                // Second pass over DataSourceName attributes, using the same matching and mapping
                // rules as the DataSource pass above.
                var referenciasNome =
                    xml.Descendants()
                        .Where(elemento =>
                            elemento.Attribute("DataSourceName") != null &&
                            string.Equals(
                                (string)elemento.Attribute("DataSourceName"),
                                componenteOriginal,
                                StringComparison.OrdinalIgnoreCase
                            )
                        )
                        .ToList();

                foreach (XElement referencia in referenciasNome)
                {
                    SnapshotFonteMapeamento mapa =
                        EncontrarMapaParaElemento(referencia, mapasFonte);

                    if (mapa == null)
                    {
                        throw new InvalidOperationException(
                            "Não foi possível identificar o extract da fonte '" +
                            componenteOriginal + "'."
                        );
                    }

                    referencia.SetAttributeValue(
                        "DataSourceName",
                        mapa.ExtractComponentName
                    );
                }
            }

            // Verification pass over the distinct non-blank original names, compared ignoring
            // case, after every group has been rewritten.
            foreach (string componenteOriginal in mapas
                .Select(mapa => mapa.FonteOriginalComponentName)
                .Where(nome => !string.IsNullOrWhiteSpace(nome))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Looks for any element outside a DataSources section that still names the
                // original source in its own DataSource or DataSourceName attribute, or has such a
                // descendant; elements inside DataSources are excluded because they are the
                // definitions about to be removed. A missing attribute casts to null and never
                // equals a non-blank name.
                bool existeReferencia =
                    xml.Descendants()
                        .Where(elemento =>
                            !elemento.Ancestors("DataSources").Any()
                        )
                        .Any(elemento =>
                            string.Equals(
                                (string)elemento.Attribute("DataSource"),
                                componenteOriginal,
                                StringComparison.OrdinalIgnoreCase
                            ) ||

                            elemento.Descendants()
                                .Where(elementoFilho =>
                                    !elementoFilho.Ancestors("DataSources").Any()
                                )
                                .Any(elementoFilho =>
                                    string.Equals(
                                        (string)elementoFilho.Attribute("DataSource"),
                                        componenteOriginal,
                                        StringComparison.OrdinalIgnoreCase
                                    ) ||

                                    string.Equals(
                                        (string)elementoFilho.Attribute("DataSourceName"),
                                        componenteOriginal,
                                        StringComparison.OrdinalIgnoreCase
                                    )
                                ) ||

                            string.Equals(
                                (string)elemento.Attribute("DataSourceName"),
                                componenteOriginal,
                                StringComparison.OrdinalIgnoreCase
                            )
                        );

                // A match here means some reference escaped both rewrite passes, so the exception
                // stops the method before the file is saved.
                if (existeReferencia)
                {
                    throw new InvalidOperationException(
                        "Ainda existem componentes apontando para a fonte original '" +
                        componenteOriginal + "'."
                    );
                }
            }

            // Case-insensitive set of original names, used to pick which source definitions to
            // delete.
            var fontesOriginaisSalvas =
                new HashSet<string>(
                    mapas
                        .Select(mapa => mapa.FonteOriginalComponentName)
                        .Where(nome => !string.IsNullOrWhiteSpace(nome)),
                    StringComparer.OrdinalIgnoreCase
                );

            // Takes the direct children of every DataSources element whose ComponentName is one of
            // the original names; children without ComponentName are kept. The list is built first
            // because removing nodes while enumerating Descendants would alter the sequence being
            // read.
            List<XElement> listaDataSources =
                xml.Descendants("DataSources")
                    .Elements()
                    .Where(elemento =>
                        elemento.Attribute("ComponentName") != null &&
                        fontesOriginaisSalvas.Contains(
                            (string)elemento.Attribute("ComponentName")
                        )
                    )
                    .ToList();

            foreach (XElement dataSource in listaDataSources)
            {
                dataSource.Remove();
            }

            // Overwrites the input file with the adjusted document.
            xml.Save(caminhoXml);
        }

        /// <summary>
        /// Returns the DataMember of the element itself or of its nearest ancestor with a non-blank
        /// one, walking up through Parent to the root; e.g. a measure element inside an item with
        /// DataMember "Itens" yields "Itens". Returns an empty string when no element on the path
        /// has it.
        /// </summary>
        private static string ObterDataMemberDoElemento(XElement elemento)
        {
            XElement atual = elemento;

            while (atual != null)
            {
                string dataMember =
                    (string)atual.Attribute("DataMember") ?? "";

                if (!string.IsNullOrWhiteSpace(dataMember))
                {
                    return dataMember;
                }

                atual = atual.Parent;
            }

            return "";
        }

        /// <summary>
        /// Picks the mapping for one referencing element in three steps: a mapping whose DataMember
        /// equals the element's inherited DataMember ignoring case, otherwise the only mapping when
        /// the list holds exactly one, otherwise the first one flagged AceitarQualquerDataMember.
        /// Returns null when none applies, which the caller turns into an exception.
        /// </summary>
        private static SnapshotFonteMapeamento EncontrarMapaParaElemento(
            XElement elemento,
            List<SnapshotFonteMapeamento> mapas
        )
        {
            string dataMember =
                ObterDataMemberDoElemento(elemento);



            // An empty DataMember skips straight to the fallbacks; e.g. an element with no
            // DataMember above it and two mappings in the list resolves only through
            // AceitarQualquerDataMember.
            if (!string.IsNullOrWhiteSpace(dataMember))
            {
                SnapshotFonteMapeamento mapaPorDataMember =
                    mapas.FirstOrDefault(mapa =>
                        string.Equals(
                            mapa.DataMember,
                            dataMember,
                            StringComparison.OrdinalIgnoreCase
                        )
                    );

                if (mapaPorDataMember != null)
                {
                    return mapaPorDataMember;
                }
            }

            // With a single mapping it is returned even when the element's DataMember differs from
            // the mapping's.
            if (mapas.Count == 1)
            {
                return mapas[0];
            }

            // FirstOrDefault returns the first flagged mapping in list order, or null.
            return mapas.FirstOrDefault(mapa =>
                mapa.AceitarQualquerDataMember
            );
        }





        /// <summary>
        /// Exclui os dashboards temporários de snapshot pendentes do módulo e limpa as chaves de snapshot do contexto.
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IActionResult LimparSnapshotTemporarioPendente()
        {
            try
            {
                // The module from the context selects the folder; without it nothing is deleted
                // and the context keys stay untouched.
                string modulo = ContextManager.GetValue("modulo") ?? "";

                if (string.IsNullOrWhiteSpace(modulo))
                {
                    return Json(new
                    {
                        success = false,
                        message = "Módulo não identificado."
                    });
                }

                // Folder layout: <root>/intranet/<module>/DashboardWeb, the same folder
                // SalvarSnapshotDashboard reads dashboards from.
                string pastaDashboardWeb =
                    Path.Combine(
                        mpath(""),
                        "intranet",
                        modulo,
                        "DashboardWeb"
                    );

                // A missing folder counts as nothing to clean: success with zero removals, and the
                // context keys are not cleared.
                if (!Directory.Exists(pastaDashboardWeb))
                {
                    return Json(new
                    {
                        success = true,
                        removidos = 0
                    });
                }

                // Matches every top-level file whose name starts with "__snapshot__" and ends in
                // .xml, whichever session created it.
                string[] arquivos =
                    Directory.GetFiles(
                        pastaDashboardWeb,
                        "__snapshot__*.xml",
                        SearchOption.TopDirectoryOnly
                    );

                int removidos = 0;

                foreach (string arquivo in arquivos)
                {
                    // A file that cannot be deleted is logged and skipped so the rest are still
                    // attempted; removidos counts only successful deletions.
                    try
                    {
                        System.IO.File.Delete(arquivo);
                        removidos++;
                    }
                    catch (Exception exDelete)
                    {
                        grava_log(
                            "erro excluir snapshot temporario",
                            exDelete.ToString(),
                            arquivo,
                            1
                        );
                    }
                }

                // The three snapshot keys are cleared only after the deletion loop, so an
                // exception raised earlier leaves them as they were.
                ContextManager.SetValue(
                    "snapshot_dashboard_temporario",
                    ""
                );
                ContextManager.SetValue(
                    "snapshot_dashboard_original",
                    ""
                );

                ContextManager.SetValue(
                    "snapshot_key",
                    ""
                );


                return Json(new
                {
                    success = true,
                    removidos = removidos
                });
            }
            catch (Exception ex)
            {
                // Any unexpected error is logged and returned as success false with the exception
                // message.
                grava_log(
                    "erro LimparSnapshotsTemporarios",
                    ex.ToString(),
                    "",
                    1
                );

                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }




        /// <summary>
        /// Discards one temporary snapshot dashboard: deletes its XML from the module's
        /// DashboardWeb folder and clears the three snapshot context keys. Ids without the
        /// "__snapshot__" prefix or failing NomeSnapshotValido return success false with nothing
        /// deleted and the context unchanged.
        /// </summary>
        [HttpPost]
        public IActionResult FecharDashboardSnapshot(
            [FromBody] FecharSnapshotInput input
        )
        {
            try
            {
                // A null input or null id becomes an empty string, which fails the prefix test
                // below.
                string dashboardTemporarioId =
                    input?.DashboardTemporarioId?.Trim() ?? "";

                if (!dashboardTemporarioId.StartsWith(
                        "__snapshot__",
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Se não é snapshot → não faz nada
                    return Json(new
                    {
                        success = false
                    });
                }

                // Checked after the prefix test and before the id becomes part of a file path.
                if (!NomeSnapshotValido(dashboardTemporarioId))
                {
                    return Json(new
                    {
                        success = false
                    });
                }

                // The module from the context selects the DashboardWeb folder, as in the other
                // actions of this file.
                string modulo = ContextManager.GetValue("modulo") ?? "";

                string arquivoXmlTemporario =
                    Path.Combine(
                        mpath(""),
                        "intranet",
                        modulo,
                        "DashboardWeb",
                        dashboardTemporarioId + ".xml"
                    );

                // A file already gone is not an error; the context keys are cleared either way.
                if (System.IO.File.Exists(arquivoXmlTemporario))
                {
                    System.IO.File.Delete(arquivoXmlTemporario);
                }

                // With snapshot_dashboard_original cleared, NormalizarDashboardIdSnapshot stops
                // mapping "__snapshot__" ids back to the original dashboard.
                ContextManager.SetValue(
                    "snapshot_dashboard_original",
                    ""
                );

                ContextManager.SetValue(
                    "snapshot_dashboard_temporario",
                    ""
                );

                ContextManager.SetValue(
                    "snapshot_key",
                    ""
                );

                return Json(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                // Errors, including a failed delete, are logged and returned as success false; in
                // that case the context keys may not have been cleared.
                grava_log(
                    "erro FecharDashboardSnapshot",
                    ex.ToString(),
                    "",
                    1
                );

                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Deletes the temporary snapshot XML whose id is stored under
        /// snapshot_dashboard_temporario, looked up in the given folder. It does nothing when the
        /// stored id lacks the "__snapshot__" prefix, which also covers an empty or missing value,
        /// and it does not clear the context key.
        /// </summary>
        private void RemoverDashboardSnapshotTemporarioAnterior(
            string pastaDashboardWeb
        )
        {
            string dashboardTemporarioAnterior =
                ContextManager.GetValue(
                    "snapshot_dashboard_temporario"
                ) ?? "";

            if (!dashboardTemporarioAnterior.StartsWith(
                    "__snapshot__",
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The stored id plus ".xml" gives the file name, e.g. "__snapshot__abc" becomes
            // "__snapshot__abc.xml" inside pastaDashboardWeb.
            string arquivoTemporarioAnterior =
                Path.Combine(
                    pastaDashboardWeb,
                    dashboardTemporarioAnterior + ".xml"
                );

            // Exceptions from both the existence check and the delete are swallowed, so the caller
            // never sees this step fail.
            try
            {
                if (System.IO.File.Exists(arquivoTemporarioAnterior))
                {
                    System.IO.File.Delete(
                        arquivoTemporarioAnterior
                    );
                }
            }
            catch
            {
                // Se não conseguir apagar não impede o usuário de continuar
            }
        }

        /// <summary>
        /// Resolves the id a snapshot is filed under: an ordinary id is returned trimmed, while an
        /// id with the "__snapshot__" prefix is replaced by the original dashboard id stored in the
        /// context. E.g. "__snapshot__abc" with snapshot_dashboard_original = "vendas" gives
        /// "vendas"; with that key blank it returns "__snapshot__abc" unchanged.
        /// </summary>
        private string NormalizarDashboardIdSnapshot(
            string dashboardId
        )
        {
            // Null becomes an empty string, which has no prefix and is returned as is.
            dashboardId = Strings.Trim(dashboardId ?? "");

            if (!dashboardId.StartsWith(
                    "__snapshot__",
                    StringComparison.OrdinalIgnoreCase))
            {
                return dashboardId;
            }

            string dashboardOriginal =
                ContextManager.GetValue(
                    "snapshot_dashboard_original"
                ) ?? "";

            if (!string.IsNullOrWhiteSpace(dashboardOriginal))
            {
                return dashboardOriginal;
            }

            return dashboardId;
        }






        /// <summary>
        /// Gera um snapshot do dashboard: cópia do XML com o título datado, extracts das fontes e o manifest.
        /// </summary>
        [HttpPost]
        public IActionResult SalvarSnapshotDashboard(
    [FromBody] SnapshotDashboardInput input
)
        {
            // Declared outside the try so the catch block can find and remove the files written
            // for this suffix.
            string pastaSnapshot = "";
            string sufixoSnapshot = "";
            // Stage marker reported in the log and the response: 0 before any file is written, 1
            // from the XML copy on, 2 while extracts are generated and counted, 3 while the
            // manifest is written.
            int posicaoErro = 0;

            try
            {
                // Saving while a temporary snapshot dashboard is open files the new snapshot under
                // the original dashboard id.
                string dashboardId =
                    NormalizarDashboardIdSnapshot(
                        input?.DashboardId ?? ""
                    );

                // The id is validated before it becomes part of both the DashboardWeb file path
                // and the snapshot folder path.
                if (!NomePastaSnapshotValido(dashboardId))
                {
                    return Json(new
                    {
                        success = false,
                        message = "Dashboard inválido."
                    });
                }

                string modulo =
                    ContextManager.GetValue("modulo") ?? "";

                string pastaDashboardWeb =
                    Path.Combine(
                        mpath(""),
                        "intranet",
                        modulo,
                        "DashboardWeb"
                    );

                string arquivoDashboard =
                    Path.Combine(
                        pastaDashboardWeb,
                        dashboardId + ".xml"
                    );

                // This return happens before any folder or file is created.
                if (!System.IO.File.Exists(arquivoDashboard))
                {
                    return Json(new
                    {
                        success = false,
                        message = "Dashboard não encontrado."
                    });
                }

                // One clock reading feeds the suffix, the title text and the manifest's CriadoEm,
                // so all three agree.
                DateTime agora = DateTime.Now;

                // Twelve digits: day, month, four-digit year, hour in 24-hour form and minute.
                // Seconds are not included, so two saves of the same dashboard in the same minute
                // produce the same suffix and key.
                sufixoSnapshot =
                    agora.ToString("ddMMyyyyHHmm");

                // E.g. dashboard "vendas" gives the key "vendas_" followed by the twelve-digit
                // suffix; ExcluirSnapshotDashboard later recovers the suffix by stripping that
                // "vendas_" prefix.
                string snapshotKey =
                    dashboardId + "_" + sufixoSnapshot;

                // Snapshots live in <root>/intranet/<module>/snapshot/<dashboardId>, one folder
                // per dashboard shared by all its snapshots.
                pastaSnapshot =
                    Path.Combine(
                        mpath(""),
                        "intranet",
                        modulo,
                        "snapshot",
                        dashboardId
                    );

                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(pastaSnapshot);

                string arquivoXmlSnapshot =
                    Path.Combine(
                        pastaSnapshot,
                        snapshotKey + ".xml"
                    );

                string arquivoManifestSnapshot =
                    Path.Combine(
                        pastaSnapshot,
                        snapshotKey + ".snapshot"
                    );

                // An existing XML or manifest with this key means a snapshot was already made in
                // this minute; the request is refused before anything is written, so this path
                // never reaches the catch-block cleanup.
                if (
                    System.IO.File.Exists(arquivoXmlSnapshot) ||
                    System.IO.File.Exists(arquivoManifestSnapshot)
                )
                {
                    return Json(new
                    {
                        success = false,
                        message =
                            "Já existe um snapshot deste dashboard neste minuto. Aguarde o próximo minuto para gerar outro."
                    });
                }

                // From here on files may exist, so errors below are reported with position 1 or
                // higher.
                posicaoErro = 1;

                // With overwrite false, Copy throws if the target appeared after the check above
                // instead of replacing it. All further edits go to this copy; the dashboard file
                // in DashboardWeb is only read.
                System.IO.File.Copy(
                    arquivoDashboard,
                    arquivoXmlSnapshot,
                    false
                );

                // Disposed in the finally block below, which runs before the outer catch cleanup.
                Dashboard dash = new Dashboard();

                try
                {
                    // Loaded from the copy so the retitled version is saved to the snapshot file
                    // and not to the live dashboard.
                    dash.LoadFromXml(arquivoXmlSnapshot);

                    // Invariant culture keeps the slashes and colon of "dd/MM/yyyy HH:mm" fixed
                    // whatever the server culture.
                    string dataGeracaoSnapshot =
                        agora.ToString(
                            "dd/MM/yyyy HH:mm",
                            CultureInfo.InvariantCulture
                        );

                    string tituloOriginal =
                        dash.Title.Text?.Trim() ?? "";

                    string tituloSnapshot =
                        "Snapshot gerado em: " +
                        dataGeracaoSnapshot;






                    // A blank original title is replaced by the snapshot text alone; otherwise the
                    // snapshot text follows an em dash, e.g. "Vendas — Snapshot gerado em: " plus
                    // the timestamp.
                    if (string.IsNullOrWhiteSpace(tituloOriginal))
                    {
                        dash.Title.Text = tituloSnapshot;
                    }
                    else
                    {
                        dash.Title.Text =
                            tituloOriginal +
                            " — " +
                            tituloSnapshot;
                    }


                    // Persists the new title into the snapshot copy before the data sources are
                    // processed.
                    dash.SaveToXml(arquivoXmlSnapshot);

                    // Starts empty, so when no state is sent an empty DashboardState is what the
                    // SQL generator receives.
                    DashboardState dashboardState = new DashboardState();

                    if (
                        !string.IsNullOrWhiteSpace(
                            input?.DashboardState
                        )
                    )
                    {
                        // The state arrives URL-encoded and is decoded before being parsed as
                        // JSON; the manifest below stores the raw, still-encoded string.
                        dashboardState.LoadFromJson(
                            System.Web.HttpUtility.UrlDecode(
                                input.DashboardState
                            )
                        );
                    }

                    // Shared accumulator: each generator appends its entries to manifest.Fontes,
                    // and the count after the loop decides whether the snapshot succeeds.
                    SnapshotManifest manifest =
                        new SnapshotManifest
                        {
                            DashboardId =
                                dashboardId,

                            SnapshotKey =
                                snapshotKey,

                            Sufixo =
                                sufixoSnapshot,

                            CriadoEm =
                                agora,

                            DashboardState =
                                input?.DashboardState ?? ""
                        };

                    posicaoErro = 2;

                    // Dispatch by concrete source type. SQL, object and Excel sources go to their
                    // generators; extract sources already in the dashboard are skipped, and any
                    // other type aborts the whole snapshot through the catch below.
                    foreach (IDashboardDataSource dataSource in dash.DataSources)
                    {
                        switch (dataSource)
                        {
                            case DashboardSqlDataSource sqlSource:

                                GerarSnapshotSql(
                                    dash,
                                    sqlSource,
                                    dashboardState,
                                    dashboardId,
                                    sufixoSnapshot,
                                    pastaSnapshot,
                                    manifest
                                );

                                break;
                            case DashboardObjectDataSource objectSource:

                                GerarSnapshotObject(
                                    objectSource,
                                    dashboardId,
                                    sufixoSnapshot,
                                    pastaSnapshot,
                                    manifest
                                );

                                break;

                            case DashboardExcelDataSource excelSource:

                                GerarSnapshotExcel(
                                    excelSource,
                                    dashboardId,
                                    sufixoSnapshot,
                                    pastaSnapshot,
                                    manifest
                                );

                                break;

                            case DashboardExtractDataSource:

                                // continue moves to the next data source of the foreach, adding
                                // nothing to the manifest.
                                continue;

                            default:

                                // An unknown source type ends in the catch block, which removes
                                // everything written for this suffix.
                                throw new NotSupportedException(
                                    "Tipo de fonte não tratado: " +
                                    dataSource.GetType().Name
                                );
                        }
                    }

                    // A failure inside the SQL step is logged there and then propagates. If no
                    // source was saved at all, this check turns it into an error.
                    if (
                        manifest.Fontes.Count == 0
                    )
                    {
                        throw new InvalidOperationException(
                            "Nenhuma fonte foi salva no snapshot."
                        );
                    }

                    // Writing the manifest is the last step, so a manifest file only exists once
                    // the loop finished without an exception and at least one entry was added.
                    posicaoErro = 3;

                    // Stored as indented UTF-8 JSON next to the XML, named <snapshotKey>.snapshot.
                    System.IO.File.WriteAllText(
                        arquivoManifestSnapshot,
                        Newtonsoft.Json.JsonConvert.SerializeObject(
                            manifest,
                            Newtonsoft.Json.Formatting.Indented
                        ),
                        Encoding.UTF8
                    );

                    // Returns the key and suffix the client needs to address this snapshot later,
                    // plus the number of manifest entries, which for SQL sources is one per query.
                    return Json(new
                    {
                        success = true,
                        message =
                            "Snapshot salvo com sucesso.",
                        snapshotKey =
                            snapshotKey,
                        sufixo =
                            sufixoSnapshot,
                        quantidadeFontes =
                            manifest.Fontes.Count
                    });
                }
                finally
                {
                    // Releases the dashboard whether the body returned or threw.
                    dash?.Dispose();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Cleanup runs only once the suffix and folder path were computed and the
                    // folder exists; failures before that point have written nothing to remove.
                    if (
                        !string.IsNullOrWhiteSpace(pastaSnapshot) &&
                        Directory.Exists(pastaSnapshot) &&
                        !string.IsNullOrWhiteSpace(sufixoSnapshot)
                    )
                    {
                        // The pattern "*_" + suffix + ".*" matches the snapshot XML and manifest
                        // (<dashboardId>_<suffix>.xml and .snapshot) and any file in this
                        // dashboard's folder whose name ends in "_<suffix>" before its extension.
                        string[] arquivosSnapshot =
                            Directory.GetFiles(
                                pastaSnapshot,
                                "*_" + sufixoSnapshot + ".*"
                            );

                        foreach (string arquivoSnapshot in arquivosSnapshot)
                        {
                            // Each deletion, and the cleanup as a whole, swallows its own errors
                            // so the original exception is the one logged and returned.
                            try
                            {
                                System.IO.File.Delete(
                                    arquivoSnapshot
                                );
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }

                // The position shows which stage failed: 1 copying or retitling, 2 generating
                // extracts, 3 writing the manifest.
                grava_log(
                    "erro SalvarSnapshotDashboard",
                    ex.ToString(),
                    "posição: " + posicaoErro,
                    1
                );

                return Json(new
                {
                    success = false,
                    message = ex.Message,
                    posicao = posicaoErro
                });
            }
        }


        /// <summary>
        /// Deletes one saved snapshot: its XML, its manifest, the extract files listed in the
        /// manifest and the .dat files matching the key's suffix, then removes the dashboard's
        /// snapshot folder if it ends up empty. Partial failures return success false together with
        /// how many files were removed.
        /// </summary>
        [HttpPost]
        public IActionResult ExcluirSnapshotDashboard(
    [FromBody] ExcluirSnapshotInput input
)
        {
            try
            {
                // Both values are trimmed and null becomes empty before the validators see them.
                string dashboardId =
                    input?.DashboardId?.Trim() ?? "";

                string snapshotKey =
                    input?.SnapshotKey?.Trim() ?? "";

                // ChaveSnapshotValida receives the dashboard id as well as the key, so the pair is
                // checked together before either reaches a path.
                if (
                    !NomeSnapshotValido(dashboardId) ||
                    !ChaveSnapshotValida(dashboardId, snapshotKey)
                )
                {
                    return Json(new
                    {
                        success = false,
                        message = "Snapshot inválido."
                    });
                }

                string modulo =
                    ContextManager.GetValue("modulo") ?? "";

                string pastaSnapshot =
                    Path.Combine(
                        mpath(""),
                        "intranet",
                        modulo,
                        "snapshot",
                        dashboardId
                    );

                // Nothing is deleted when the dashboard has no snapshot folder.
                if (!Directory.Exists(pastaSnapshot))
                {
                    return Json(new
                    {
                        success = false,
                        message =
                            "A pasta do snapshot não foi encontrada."
                    });
                }

                string arquivoManifest =
                    Path.Combine(
                        pastaSnapshot,
                        snapshotKey + ".snapshot"
                    );

                string arquivoXml =
                    Path.Combine(
                        pastaSnapshot,
                        snapshotKey + ".xml"
                    );

                // Case-insensitive set, so a file named both in the manifest and by the suffix
                // pattern, even with different casing, is deleted and counted once.
                HashSet<string> arquivosParaExcluir =
                    new HashSet<string>(
                        StringComparer.OrdinalIgnoreCase
                    );

                // The XML and manifest paths are queued unconditionally; missing ones are skipped
                // in the deletion loop.
                arquivosParaExcluir.Add(arquivoManifest);
                arquivosParaExcluir.Add(arquivoXml);

                // ------------------------------------------------------------
                // 1. Se o manifest existir, remove também todos os .dat listados nele
                // ------------------------------------------------------------
                if (System.IO.File.Exists(arquivoManifest))
                {
                    try
                    {
                        // Read or JSON errors are logged and ignored here; the suffix pattern
                        // below still finds the .dat files.
                        string conteudoManifest =
                            System.IO.File.ReadAllText(
                                arquivoManifest,
                                Encoding.UTF8
                            );

                        SnapshotManifest manifest =
                            Newtonsoft.Json
                                .JsonConvert
                                .DeserializeObject<SnapshotManifest>(
                                    conteudoManifest
                                );

                        if (
                            manifest?.Fontes != null
                        )
                        {
                            foreach (SnapshotFonteManifest fonte in manifest.Fontes)
                            {
                                // Entries with a blank file name are skipped; the others are
                                // resolved relative to the snapshot folder.
                                if (
                                    !string.IsNullOrWhiteSpace(
                                        fonte.ArquivoDat
                                    )
                                )
                                {
                                    arquivosParaExcluir.Add(
                                        Path.Combine(
                                            pastaSnapshot,
                                            fonte.ArquivoDat
                                        )
                                    );
                                }
                            }
                        }
                    }
                    catch (Exception exManifest)
                    {
                        grava_log(
                            "erro ler manifest para exclusao",
                            exManifest.ToString(),
                            arquivoManifest,
                            1
                        );
                    }
                }

                // ------------------------------------------------------------
                // 2. Fallback:
                // caso o manifest esteja corrompido,
                // remove os .dat pelo sufixo da snapshotKey.
                // ------------------------------------------------------------
                string prefixo =
                    dashboardId + "_";

                // The suffix is whatever follows "<dashboardId>_" in the key, matched ignoring
                // case; e.g. id "vendas" and key "vendas_" plus twelve digits give those twelve
                // digits (prefix length 7). A key without that prefix yields an empty suffix and
                // the pattern search is skipped.
                string sufixo =
                    snapshotKey.StartsWith(
                             prefixo,
                             StringComparison.OrdinalIgnoreCase
                         )
                         ? snapshotKey.Substring(prefixo.Length)
                        : "";

                if (!String.IsNullOrWhiteSpace(sufixo))
                {
                    // Matches .dat files ending in "_<suffix>.dat"; the extract generators below
                    // build their .dat names ending in "_" + suffix + ".dat" before passing them
                    // to NomeArquivoSeguro.
                    string[] arquivosDatCompativeis =
                        Directory.GetFiles(
                            pastaSnapshot,
                            "*_" + sufixo + ".dat"
                        );

                    foreach (string arquivoDat in arquivosDatCompativeis)
                    {
                        arquivosParaExcluir.Add(arquivoDat);
                    }
                }



                int removidos = 0;
                List<string> erros = new List<string>();

                // Files already gone are skipped without counting; each failed delete is logged
                // and collected so the remaining files are still attempted.
                foreach (string arquivoParaExcluir in arquivosParaExcluir)
                {
                    try
                    {
                        if (
                            !System.IO.File.Exists(
                                arquivoParaExcluir
                            )
                        )
                        {
                            continue;
                        }

                        System.IO.File.Delete(
                            arquivoParaExcluir
                        );

                        removidos++;
                    }
                    catch (Exception exFile)
                    {
                        erros.Add(
                            Path.GetFileName(
                                arquivoParaExcluir
                            ) + ": " + exFile.Message
                        );

                        grava_log(
                            "erro excluir arquivo snapshot",
                            exFile.ToString(),
                            arquivoParaExcluir,
                            1
                        );
                    }
                }

                // ------------------------------------------------------------
                // 3. Se algum arquivo não pôde ser excluído, informa.
                // ------------------------------------------------------------

                if (erros.Count > 0)
                {
                    // Returning here skips the folder removal, so the folder stays while any file
                    // remains.
                    return Json(new
                    {
                        success = false,
                        message =
                            "Alguns arquivos não puderam ser excluídos: " +
                            string.Join(" | ", erros),
                        removidos =
                            removidos
                    });
                }

                // Only an empty folder is removed; one still holding other snapshots of the same
                // dashboard is left, and a non-recursive Directory.Delete would refuse it anyway.
                try
                {
                    if (
                        Directory.Exists(pastaSnapshot) &&
                        !Directory.EnumerateFileSystemEntries(
                            pastaSnapshot
                        ).Any()
                    )
                    {
                        Directory.Delete(pastaSnapshot);
                    }
                }
                catch
                {
                    // Falha ao remover a pasta vazia não impede o sucesso da exclusão.
                }

                return Json(new
                {
                    success = true,
                    removidos = removidos
                });
            }
            catch (Exception ex)
            {
                // Unexpected errors, such as a failed pattern search, are logged and returned with
                // the exception message.
                grava_log(
                    "erro ExcluirSnapshotDashboard",
                    ex.ToString(),
                    "",
                    1
                );

                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }


        /// <summary>
        /// Creates one extract file per query of the SQL source and adds one manifest entry per
        /// query. Any exception is logged at level 0 and rethrown, so a failing source aborts the
        /// snapshot.
        /// </summary>
        private void GerarSnapshotSql(
            Dashboard dash,
            DashboardSqlDataSource sqlSource,
            DashboardState dashboardState,
            string dashboardId,
            string sufixoSnapshot,
            string pastaSnapshot,
            SnapshotManifest manifest
        )
        {
            try
            {
                // Validation failures throw inside the try, so the catch below logs them and
                // rethrows them to SalvarSnapshotDashboard like any other failed source.
                if (sqlSource == null)
                    throw new ArgumentNullException(nameof(sqlSource));

                if (sqlSource.Connection == null)
                    throw new InvalidOperationException(
                        "A fonte SQL '" + sqlSource.Name + "' não possui conexão."
                    );

                // A source without queries would add no manifest entry, so it is rejected.
                if (sqlSource.Queries == null || sqlSource.Queries.Count == 0)
                    throw new InvalidOperationException(
                        "A fonte SQL '" + sqlSource.Name + "' não possui queries."
                    );

                // Overwrites the source's connection string with a pipe-separated string of
                // mpath(""), the lempresa context value and seven Session values, in that order,
                // before any extract is built.
                sqlSource.Connection.ConnectionString =
                    mpath("") + "|" +
                    ContextManager.GetValue("lempresa") + "|" +
                    Session("login") + "|" + Session("uustring") + "|" + Session("ttustring") + "|" +
                    Session("empstring") + "|" + Session("emptipostring") + "|" + Session("ustring") + "|" + Session("tustring");



                // Removing before adding keeps a single subscription of
                // SQLDataSource_ConfigureDataConnection on this source even when the method runs
                // for the same source more than once; removing a handler that was never added has
                // no effect.
                sqlSource.ConfigureDataConnection -=
                   new DevExpress.DataAccess.Sql.ConfigureDataConnectionEventHandler(
                       SQLDataSource_ConfigureDataConnection
                   );

                sqlSource.ConfigureDataConnection +=
                    new DevExpress.DataAccess.Sql.ConfigureDataConnectionEventHandler(
                        SQLDataSource_ConfigureDataConnection
                    );


                // One extract file and one manifest entry per query, with the trimmed query name
                // as DataMember.
                foreach (SqlQuery queryLoop in sqlSource.Queries)
                {
                    string dataMember = Strings.Trim(queryLoop.Name);

                    // A nameless query cannot be told apart in the file names or the manifest, so
                    // it aborts the snapshot.
                    if (string.IsNullOrWhiteSpace(dataMember))
                        throw new InvalidOperationException(
                            "A fonte SQL '" + sqlSource.Name + "' possui uma query sem nome."
                        );



                    // The extr value from temustring is inserted into the .dat file name only; the
                    // extract component name below does not include it.
                    var extras =
                        temustring(dataMember);

                    string extracomplemento =
                        extras.extr;

                    // Layout <source>_<query><extr>_<dashboardId>_<suffix>.dat, passed through
                    // NomeArquivoSeguro; the trailing "_<suffix>.dat" is what the deletion
                    // fallback pattern searches for.
                    string nomeArquivoDat =
                        NomeArquivoSeguro(
                            sqlSource.Name + "_" + dataMember + extracomplemento + "_" + dashboardId + "_" +
                            sufixoSnapshot + ".dat"
                        );

                    string arquivoDatAtual =
                        Path.Combine(pastaSnapshot, nomeArquivoDat);




                    // Component name <source>_<query>_snapshot_<suffix>, distinct per query and
                    // per snapshot minute.
                    string extractComponentName =
                        NomeArquivoSeguro(
                            sqlSource.Name + "_" + dataMember + "_snapshot_" + sufixoSnapshot
                        );

                    using DashboardExtractDataSource extractSource =
    new DashboardExtractDataSource(extractComponentName);

                    // Name and ComponentName are both set to the value passed to the constructor.
                    extractSource.Name = extractComponentName;

                    extractSource.ComponentName = extractComponentName;

                    // Built from the source's ConnectionName, or its Name when that is null, plus
                    // the suffix.
                    extractSource.ConnectionName =
                        "snapshot_file_" +
                        NomeArquivoSeguro(
                            sqlSource.ConnectionName ?? sqlSource.Name
                        ) +
                        "_" +
                        sufixoSnapshot;

                    // The extract reads from the live SQL source.
                    extractSource.ExtractSourceOptions.DataSource =
                        sqlSource;

                    // Limits the extract to the query named by this DataMember.
                    extractSource.ExtractSourceOptions.DataMember =
                        dataMember;

                    extractSource.FileName =
                        arquivoDatAtual;


                    // Called with the dashboard, the decoded state and this extract before
                    // UpdateExtractFile, so whatever it sets on the extract is in effect when the
                    // file is written.
                    AplicarParametrosSnapshot(
                        dash,
                        dashboardState,
                        extractSource
                    );

                    // Builds the .dat file at FileName; the existence check afterwards turns a
                    // missing file into an IOException.
                    extractSource.UpdateExtractFile();

                    if (!System.IO.File.Exists(arquivoDatAtual))
                        throw new IOException(
                            "O extract SQL não foi criado: " + arquivoDatAtual
                        );


                    // Records the original source name and component name, the query and the .dat
                    // file name relative to the snapshot folder; ExcluirSnapshotDashboard combines
                    // ArquivoDat with that folder to delete it.
                    manifest.Fontes.Add(
                        new SnapshotFonteManifest
                        {
                            Tipo = "Sql",

                            FonteNome =
                                sqlSource.Name ?? "",

                            ComponentName =
                                ObterComponentNameFonte(
                                    sqlSource.ComponentName,
                                    sqlSource.Name
                                ),

                            DataMember =
                                dataMember,

                            ArquivoDat =
                                nomeArquivoDat
                        }
                    );
                }
            }
            catch (Exception ex)
            {
                grava_log("Erro ao gerar snapshot:", ex.ToString(), "", 0);
                // The bare throw keeps the original exception and stack trace, so
                // SalvarSnapshotDashboard logs it again with position 2 and runs its cleanup.
                throw;
            }
        }



        /// <summary>
        /// Copies calculated fields from an original source of any of the four handled types onto
        /// an extract, skipping fields the extract already has with the same Name and DataMember,
        /// ignoring case. A null argument returns at once, and a source of another type contributes
        /// nothing.
        /// </summary>
        private static void CopiarCamposCalculadosSnapshot(
     object fonteOriginal,
     DashboardExtractDataSource extract
 )
        {
            if (
                fonteOriginal == null ||
                extract == null
            )
                return;

            // Starts empty so a source type without a case below yields no fields.
            IEnumerable<CalculatedField> camposCalculados =
                Enumerable.Empty<CalculatedField>();

            switch (fonteOriginal)
            {
                case DashboardSqlDataSource sqlSource:
                    camposCalculados =
                        sqlSource.CalculatedFields
                                 .Cast<CalculatedField>();
                    break;

                case DashboardObjectDataSource objectSource:
                    camposCalculados =
                        objectSource.CalculatedFields
                                    .Cast<CalculatedField>();
                    break;

                case DashboardExcelDataSource excelSource:
                    camposCalculados =
                        excelSource.CalculatedFields
                                   .Cast<CalculatedField>();
                    break;

                case DashboardExtractDataSource extractOriginal:
                    camposCalculados =
                        extractOriginal.CalculatedFields
                                       .Cast<CalculatedField>();
                    break;
            }

            foreach (CalculatedField campoOriginal in camposCalculados)
            {
                // Null fields and fields without a name are skipped.
                if (
                    campoOriginal == null ||
                    string.IsNullOrWhiteSpace(campoOriginal.Name)
                )
                    continue;

                // Existence is judged by the Name plus DataMember pair, so the same field name
                // under a different DataMember is still copied.
                bool existeNoExtract =
                    extract.CalculatedFields
                           .Cast<CalculatedField>()
                           .Any(campo =>
                               string.Equals(
                                   campo.Name,
                                   campoOriginal.Name,
                                   StringComparison.OrdinalIgnoreCase
                               )
                               &&
                               string.Equals(
                                   campo.DataMember,
                                   campoOriginal.DataMember,
                                   StringComparison.OrdinalIgnoreCase
                               )
                           );

                if (!existeNoExtract)
                {
                    // Only Name, DataMember and Expression are set on the copy; every other
                    // property of the new field keeps its default.
                    CalculatedField novoCampo =
                        new CalculatedField
                        {
                            Name =
                                campoOriginal.Name,

                            DataMember =
                                campoOriginal.DataMember,

                            Expression =
                                campoOriginal.Expression
                        };

                    extract.CalculatedFields.Add(novoCampo);
                }
            }
        }




        /// <summary>
        /// Writes a single extract for an object source from a DataTable cached in the context,
        /// then adds one manifest entry with an empty DataMember. The table must already be cached
        /// under the expected key, otherwise the snapshot aborts with a message asking for a
        /// dashboard refresh. It has no try/catch of its own, so exceptions go straight to
        /// SalvarSnapshotDashboard.
        /// </summary>
        private void GerarSnapshotObject(
            DashboardObjectDataSource objectSource,
            string dashboardId,
            string sufixoSnapshot,
            string pastaSnapshot,
            SnapshotManifest manifest
        )
        {
            if (objectSource == null)
                throw new ArgumentNullException(nameof(objectSource));

            // Layout <source>_<dashboardId>_<suffix>.dat, without a DataMember part because the
            // source yields one table.
            string nomeArquivoDat =
                NomeArquivoSeguro(
                    objectSource.Name + "_" +
                    dashboardId + "_" +
                    sufixoSnapshot + ".dat"
                );

            string arquivoDatAtual =
                Path.Combine(
                    pastaSnapshot,
                    nomeArquivoDat
                );





            // Cache key "snapshot_object_" + current context id + "_" + dashboardId + "_" + source
            // name, using the dashboardId already normalized by SalvarSnapshotDashboard.
            DataTable dadosAtuais =
                ContextManager.GetValue<DataTable>(
                    "snapshot_object_" +
                    ContextManager.GetCurrentCtx() + "_" +
                    dashboardId + "_" +
                    objectSource.Name
                );

            if (dadosAtuais == null)
                throw new InvalidOperationException(
                    "Os dados atuais da fonte '" +
                    objectSource.Name + "' não foram encontrados. Atualize o dashboard antes de gerar o snapshot."
                );

            // DataTable.Copy duplicates structure and rows, so the extract is built from a
            // detached copy and the cached table is not modified.
            DataTable dadosSnapshot =
                dadosAtuais.Copy();

            // A blank table name takes the source name.
            if (
                string.IsNullOrWhiteSpace(
                    dadosSnapshot.TableName
                )
            )
            {
                dadosSnapshot.TableName =
                    objectSource.Name;
            }

            // A new object source with the original's name wraps the copy, so the dashboard's own
            // object source is not rebound.
            DashboardObjectDataSource objectDataSourceSnapshot =
                new DashboardObjectDataSource(
                    objectSource.Name
                );

            objectDataSourceSnapshot
                .DataSource = dadosSnapshot;





            // Component name <source>_snapshot_<suffix>.
            string extractComponentName =
                NomeArquivoSeguro(
                    objectSource.Name + "_snapshot_" +
                    sufixoSnapshot
                );

            using DashboardExtractDataSource extractSource =
                new DashboardExtractDataSource(
                    extractComponentName
                );

            extractSource.Name =
                extractComponentName;

            extractSource.ComponentName =
                extractComponentName;

            extractSource.ConnectionName =
                "snapshot_file_" +
                NomeArquivoSeguro(
                    objectSource.Name
                ) +
                "_" +
                sufixoSnapshot;

            extractSource.ExtractSourceOptions.DataSource =
                objectDataSourceSnapshot;

            // Every column of the copied table becomes an extract field, in column order.
            extractSource.ExtractSourceOptions.DataFields =
                dadosSnapshot.Columns
                             .Cast<DataColumn>()
                             .Select(coluna => coluna.ColumnName)
                             .ToArray();

            extractSource.FileName =
                arquivoDatAtual;




            // Builds the .dat file; the check afterwards converts a missing file into an
            // IOException.
            extractSource.UpdateExtractFile();

            if (!System.IO.File.Exists(arquivoDatAtual))
                throw new IOException(
                    "O extract ObjectDataSource não foi criado: " +
                    arquivoDatAtual
                );


            // Tipo "Object" and an empty DataMember set this entry apart from the per-query SQL
            // entries.
            manifest.Fontes.Add(
                new SnapshotFonteManifest
                {
                    Tipo = "Object",

                    FonteNome =
                        objectSource.Name ?? "",

                    ComponentName =
                        ObterComponentNameFonte(
                            objectSource.ComponentName,
                            objectSource.Name
                        ),

                    DataMember =
                        "",

                    ArquivoDat =
                         nomeArquivoDat
                }
            );
        }
    }
}
