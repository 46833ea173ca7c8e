/*
 * Small nested helper classes that bundle a few values, such as a component name, a source mapping
 * or a file key, with a method whose signature fits as a predicate. They test dashboard data
 * sources, XML elements, parameter states and name-to-text dictionary entries. Each holder's
 * fields are public and must be set before its method runs. The scope classes only carry state,
 * and StartupTraceScope also writes trace entries for the current request.
 */
using TelleNo.Architecture.Web.Controllers;
using DevExpress.DashboardCommon;
using DevExpress.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TelleNo.Architecture.Web.Controllers
{

    public partial class DefaultWebController : BaseController
    {

        private sealed partial class SnapshotSourceMatcher
        {
            /// <summary>
            /// Reads ComponentName and Name from the four handled source kinds, with null treated
            /// as empty. Any other object keeps both values empty and so never matches. For
            /// example, a source whose ComponentName is "dsVendas" matches a mapping value of
            /// "DSVENDAS".
            /// </summary>
            internal bool Matches(object fonte)
            {
                var name = "";
                var comp = "";

                if (fonte is DashboardSqlDataSource s)
                {
                    name = s.ComponentName ?? "";
                    comp = ((DataComponentBase)s).Name ?? "";
                }
                else if (fonte is DashboardObjectDataSource o)
                {
                    name = o.ComponentName ?? "";
                    comp = ((DataComponentBase)o).Name ?? "";
                }
                else if (fonte is DashboardExcelDataSource e)
                {
                    name = e.ComponentName ?? "";
                    comp = ((DataComponentBase)e).Name ?? "";
                }
                else if (fonte is DashboardExtractDataSource x)
                {
                    // The extract source's Name is read directly, without the DataComponentBase
                    // cast used in the other branches.
                    name = x.ComponentName ?? "";
                    comp = x.Name ?? "";
                }

                // A blank or whitespace mapping value turns this test off, so an empty name never
                // matches an empty mapping value.
                var porComponente = !string.IsNullOrWhiteSpace(mapa.FonteOriginalComponentName) &&
                                    string.Equals(name, mapa.FonteOriginalComponentName, StringComparison.OrdinalIgnoreCase);

                var porNome = !string.IsNullOrWhiteSpace(mapa.FonteOriginalNome) &&
                              string.Equals(comp, mapa.FonteOriginalNome, StringComparison.OrdinalIgnoreCase);

                // Either the component name or the data component name is enough to match.
                return porComponente || porNome;
            }
        }


        private sealed class OriginalComponentFilter
        {
            /// <summary>
            /// This set must be assigned before Matches runs. An element without a ComponentName
            /// attribute is looked up as the empty string.
            /// </summary>
            public HashSet<string> componentesOriginais;

            internal bool Matches(XElement elemento)
            {
                return componentesOriginais.Contains(elemento.Attribute("ComponentName")?.Value ?? "");
            }
        }
        private sealed class DataSourceReferenceFilter
        {
            public string componenteOriginal;
                        
            /// <summary>
            /// Elements nested anywhere under a DataSources element are rejected, so only
            /// references from outside the data source definitions count. A missing attribute
            /// yields null, which matches only a null componenteOriginal.
            /// </summary>
            internal bool MatchesDataSource(XElement elemento)
            {
                if (!elemento.Ancestors("DataSources").Any())
                {
                    return string.Equals(elemento.Attribute("DataSource")?.Value,
                                                componenteOriginal, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }

            /// <summary>
            /// This is the same ancestor rule as MatchesDataSource, but it tests the DataSourceName
            /// attribute instead.
            /// </summary>
            internal bool MatchesDataSourceName(XElement elemento)
            {
                if (!elemento.Ancestors("DataSources").Any())
                {
                    return string.Equals(elemento.Attribute("DataSourceName")?.Value,
                                                componenteOriginal, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }
        private sealed class AnyDataSourceReferenceFilter
        {
            public string componenteOriginal;

            /// <summary>
            /// Unlike DataSourceReferenceFilter, there is no check on DataSources ancestors. Either
            /// attribute matching, ignoring case, is enough.
            /// </summary>
            internal bool Matches(XElement elemento)
            {
                return string.Equals(elemento.Attribute("DataSource")?.Value, componenteOriginal, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(elemento.Attribute("DataSourceName")?.Value, componenteOriginal, StringComparison.OrdinalIgnoreCase);
            }
        }
        private sealed class ParameterNameFilter
        {
            public DashboardParameter parametro;

            internal bool Matches(DashboardParameterState item)
            {
                // Compares the state's name with the parameter's name, ignoring case.
                return string.Equals(item.Name, parametro.Name, StringComparison.OrdinalIgnoreCase);
            }
        }
        private sealed class SectionFileFilter
        {
            public string sectionName;
            public Func<KeyValuePair<string, string>, bool> predicate;
            internal bool Matches(KeyValuePair<string, string> x)
            {
                // The key must equal the section name plus ".xml" exactly, and the comparison is
                // case-sensitive. For example, "Vendas" matches "Vendas.xml" but not "vendas.xml".
                return x.Key == $"{sectionName}.xml";
            }
        }
        private sealed class DashNameFileFilter
        {
            public string dashName;

            internal bool Matches(KeyValuePair<string, string> x)
            {
                // This uses the same exact, case-sensitive key rule as the section filter, applied
                // to a dashboard name.
                return x.Key == $"{dashName}.xml";
            }
        }
        private sealed class DashIdFileFilter
        {
            public string dashId;

            internal bool Matches(KeyValuePair<string, string> x)
            {
                // The key is built from the dashboard id instead of its name, using the same exact
                // comparison.
                return x.Key == $"{dashId}.xml";
            }
        }
        private sealed class SectionFileLookup
        {
            public string sectionName;
            public Func<KeyValuePair<string, string>, bool> predicate;
            internal bool Matches(KeyValuePair<string, string> x)
            {
                return x.Key == $"{sectionName}.xml";
            }
        }
        private sealed class DashNameFileLookup
        {
            public string dashName;

            internal bool Matches(KeyValuePair<string, string> x)
            {
                return x.Key == $"{dashName}.xml";
            }
        }
        private sealed class ComponentIdFilter
        {
            public string componenteId;

            internal bool Matches(XElement x)
            {
                // The explicit string cast gives null when the attribute is missing. The ==
                // operator compares ordinally and is case-sensitive, unlike the other element
                // filters.
                return (string)x.Attribute("ComponentName") == componenteId;
            }
        }
        /// <summary>
        /// These values travel together as one object, with the controller kept alongside the job
        /// and its identifiers.
        /// </summary>
        private sealed class GoalNotificationScope
        {
            public NotificacoesMetasDashboardJob notificacoesMetasDashboardJob;
            public string dashboard;
            public DefaultWebController controller;
            public string projeto;
            public string componenteId;
            public string login;
        }

        private sealed class StartupTraceScope
        {
            public DefaultWebController controller;
            public int posic;

            /// <summary>
            /// Each stage is recorded under the request's TraceIdentifier, so all entries from one
            /// request can be grouped. Trace reads controller.HttpContext, so controller must be
            /// set first.
            /// </summary>
            internal void Trace(string stage)
            {
                DefaultWebStartupTrace.Write(controller.HttpContext.TraceIdentifier, stage, null, null);
            }
        }
        private sealed partial class DashboardLoadScope
        {
            public string vpathx;
            public Dashboard dashboard;
            public string dashboardCurrentId;
            public string vempresa;
            public List<ItemCus> itemsList;
            public List<Itemdepara> itemsListd;
            /// <summary>
            /// Holds a trace scope so stages passed to it are recorded under the same request.
            /// </summary>
            public DefaultWebController.StartupTraceScope traceScope;
        }
    
        // The source mapping a snapshot matcher compares against.
        private sealed partial class SnapshotSourceMatcher
        {
            /// <summary>
            /// Matches dereferences this field, so it must be assigned before any call.
            /// </summary>
            public SnapshotFonteMapeamento mapa;
        }
}
}
