/*
 * Small context classes that hold captured state in public fields and expose predicates and
 * setters over it. They filter agents, sources and fields, and apply JSON edits to an
 * agent-creation state. Authorization for agents and sources is resolved in the same order: an
 * individual entry, then an inherited one, then a legacy flag. Callers must fill the fields before
 * calling any method, because a null dictionary, set or state throws on first use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DevExpress.DashboardCommon;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.XtraReports.UI;
using ExcelDataReader;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Diagnostics.CodeAnalysis;

namespace TelleNo.Architecture.Web.Controllers
{
    public sealed partial class EnvioWhatsAgentes : BaseController
    {
        private sealed partial class FiltroAgentePorId
        {
            public long exclusaoAgenteId;

            public long agenteDiretoId;

            public long agenteSelecionado;

            /// <summary>
            /// Exact id equality, so a field left at 0 matches only an agent whose Id is 0.
            /// </summary>
            internal bool EhAgenteExcluido(AgenteWhatsResumo x)
            {
                return x.Id == exclusaoAgenteId;
            }

            internal bool EhAgenteDireto(AgenteWhatsResumo x)
            {
                return x.Id == agenteDiretoId;
            }

            internal bool EhAgenteSelecionado(AgenteWhatsResumo item)
            {
                return item.Id == agenteSelecionado;
            }
        }

        private sealed class AutorizacaoAgenteContexto
        {
            public Dictionary<string, bool> individual;

            public Dictionary<string, bool> herdada;

            /// <summary>
            /// Agents created by the user always pass. Otherwise the first match wins among an
            /// individual entry, an inherited entry, then LegadoAutorizado. An explicit individual
            /// false therefore overrides an inherited true. Both dictionaries are keyed by the id's
            /// ToString() text.
            /// </summary>
            internal bool AgenteAutorizado(AgenteWhatsResumo a)
            {
                if (a.CriadoPeloUsuario)
                    return true;
                return individual.TryGetValue(a.Id.ToString(), out var valor)
                    ? valor
                    : herdada.TryGetValue(a.Id.ToString(), out var valor2) ? valor2 : a.LegadoAutorizado;
            }
        }

        private sealed class AssinaturaAgenteContexto
        {
            public AssinaturaWhatsEstado estado;

            internal bool EhAgenteDaAssinatura(AgenteWhatsResumo item)
            {
                return item.Id == estado.AgenteId;
            }
        }

        private sealed class CriacaoAgenteContexto
        {
            public CriacaoAgenteWhatsEstado estado;

            public string resposta;

            internal bool EhSegmentoSugerido(SegmentoIASugerido x)
            {
                return x.Nome.Equals(estado.SegmentoSugerido, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// A source with no listed segments is open to every segment. Otherwise it must list
            /// the suggested segment or the suggestion group, ignoring case.
            /// </summary>
            internal bool FonteAutorizadaParaSegmento(FonteWhatsResumo x)
            {
                return x.SegmentosAutorizados.Count == 0
                    || x.SegmentosAutorizados.Contains(estado.SegmentoSugerido, StringComparer.OrdinalIgnoreCase)
                    || x.SegmentosAutorizados.Contains(estado.GrupoSugestao, StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Accepts the user's reply when it equals the source's name or its description,
            /// ignoring case. Nome and Descricao must not be null.
            /// </summary>
            internal bool EhFonteRespondida(FonteWhatsResumo x)
            {
                return x.Nome.Equals(resposta, StringComparison.OrdinalIgnoreCase)
                    || x.Descricao.Equals(resposta, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Used per regex match: trims the named group "campo" and passes it, with the state's
            /// field list, to EncontrarCampoCompativel.
            /// </summary>
            internal string ResolverCampoDoMatch(Match m)
            {
                return EncontrarCampoCompativel(estado.Campos, m.Groups["campo"].Value.Trim());
            }

            /// <summary>
            /// A field counts here only if it is neither the value field nor the date field and its
            /// normalized text contains meta, refer, orc, prev or limite anywhere, since the
            /// pattern is unanchored.
            /// </summary>
            internal bool EhCampoDeMeta(string c)
            {
                return !c.Equals(estado.CampoValor, StringComparison.OrdinalIgnoreCase)
                    && !c.Equals(estado.CampoData, StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(NormalizarTexto(c), "meta|refer|orc|prev|limite");
            }
        }

        private sealed class AgenteEditadoContexto
        {
            public long agenteEditadoId;

            internal bool EhAgenteEditado(AgenteWhatsResumo x)
            {
                return x.Id == agenteEditadoId;
            }
        }

        private sealed class CamposNaoUsarContexto
        {
            public HashSet<string> camposNaoUsar;

            /// <summary>
            /// Trims the candidate before the lookup, so " Total " is rejected when "Total" is
            /// banned. Case sensitivity is left to the set's own comparer.
            /// </summary>
            internal bool CampoPermitido(string x)
            {
                return !camposNaoUsar.Contains(x.Trim());
            }

            internal bool ObjetoCampoPermitido(JObject x)
            {
                // Takes the field name from "campo" or "nome" through ObterValorPropriedade and
                // does not trim it, unlike CampoPermitido.
                return !camposNaoUsar.Contains(ObterValorPropriedade(x, "campo", "nome"));
            }
        }

        private sealed class NomesPropriedadeContexto
        {
            public string[] nomes;

            internal bool PropriedadeComNome(JProperty p)
            {
                // Matches the property name against any configured name, ignoring case. An empty
                // array matches nothing.
                return nomes.Any((string nome) => p.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
            }
        }

        private sealed class PermissoesFonteContexto
        {
            public Dictionary<string, (bool PermiteBase, bool PermitePerguntaLivre, bool PermiteCriarAgente)> individuais;

            public Dictionary<string, (bool PermiteBase, bool PermitePerguntaLivre, bool PermiteCriarAgente)> herdadas;

            /// <summary>
            /// Besides returning base access, a matching entry also sets the block flags on the
            /// passed source. For example, an individual entry (true, false, true) returns true and
            /// sets BloquearPerguntaLivre true and BloquearCriarAgente false. With no entry, the
            /// flags keep their prior values and LegadoAutorizado decides. Keys are
            /// invariant-culture id text.
            /// </summary>
            internal bool FonteAutorizada(FonteWhatsResumo f)
            {
                var chave = f.Id.ToString(CultureInfo.InvariantCulture);
                if (individuais.TryGetValue(chave, out var valor))
                {
                    f.BloquearPerguntaLivre = !valor.PermitePerguntaLivre;
                    f.BloquearCriarAgente = !valor.PermiteCriarAgente;
                    return valor.PermiteBase;
                }

                if (herdadas.TryGetValue(chave, out var valor2))
                {
                    f.BloquearPerguntaLivre = !valor2.PermitePerguntaLivre;
                    f.BloquearCriarAgente = !valor2.PermiteCriarAgente;
                    return valor2.PermiteBase;
                }

                return f.LegadoAutorizado;
            }
        }

        private sealed class AtualizacaoCriacaoContexto
        {
            public CriacaoAgenteWhatsEstado estado;

            public EnvioWhatsAgentes controller;

            public string empresa;

            public string login;

            internal string ResolverCampo(string valor)
            {
                // Tries the raw field name first, then each field's friendly label from
                // RotuloCampo, both ignoring case. Returns null when neither matches.
                var campo = estado.Campos.FirstOrDefault((string c) => c.Equals(valor, StringComparison.OrdinalIgnoreCase))
                    ?? estado.Campos.FirstOrDefault((string c) => RotuloCampo(estado.CamposAmigaveis, c).Equals(valor, StringComparison.OrdinalIgnoreCase));
                return campo;
            }

            /// <summary>
            /// Returns null when the property is absent or JSON null, and "" when it is blank.
            /// Otherwise it returns the resolved field, which is itself null for an unknown name.
            /// Callers can therefore tell an absent value from a cleared one.
            /// </summary>
            internal string LerCampoDelta(string propriedade, ref DeltaContexto a)
            {
                if (a.delta[propriedade] == null || a.delta[propriedade].Type == JTokenType.Null)
                    return null;
                var valorBruto = a.delta[propriedade].ToString().Trim();
                if (valorBruto == "")
                    return "";
                return this.ResolverCampo(valorBruto);
            }

            internal void DefinirOperacaoPrincipal(string x)
            {
                estado.OperacaoPrincipal = x;
            }

            internal void DefinirOperacaoComparacao(string x)
            {
                estado.OperacaoComparacao = x;
            }

            /// <summary>
            /// A non-blank suggested value clears CampoMeta and marks the comparison as confirmed.
            /// A blank value is stored without touching either.
            /// </summary>
            internal void DefinirValorSugerido(string x)
            {
                estado.ValorSugerido = x;
                if (!string.IsNullOrWhiteSpace(x))
                {
                    estado.CampoMeta = "";
                    estado.ValorComparacaoConfirmado = true;
                }
            }

            /// <summary>
            /// Persists the new format through the controller right away, using the captured
            /// empresa and login, so those fields must be set first.
            /// </summary>
            internal void DefinirFormatoValor(string x)
            {
                estado.FormatoValor = x;
                controller.SalvarPreferenciaFormatoCampo(estado, empresa, login);
            }

            internal void DefinirVisualizacao(string x)
            {
                var visual = NormalizarVisualizacao(x);
                // When NormalizarVisualizacao returns blank, the previous visualization is kept.
                if (!string.IsNullOrWhiteSpace(visual))
                    estado.Visualizacao = visual;
            }

            internal void DefinirOrdem(string x)
            {
                // Only the exact lowercase strings "asc" and "desc" are kept. Anything else,
                // including "ASC", becomes "".
                estado.Ordem = x is "asc" or "desc" ? x : "";
            }

            internal void DefinirGranularidade(string x)
            {
                // "none" is stored as ""; any other value passes through unchecked.
                estado.Granularidade = x == "none" ? "" : x;
            }

            internal void DefinirPeriodo(string x)
            {
                estado.Periodo = x;
            }

            internal void DefinirDataInicial(string x)
            {
                estado.DataInicial = x;
            }

            internal void DefinirDataFinal(string x)
            {
                estado.DataFinal = x;
            }

            internal void DefinirCondicoes(string x)
            {
                estado.Condicoes = x;
            }

            /// <summary>
            /// The field falls back to "" when unknown. The operator is lowercased and defaults to
            /// "eq" only when the key is missing; an empty operator stays empty. For example,
            /// {campo: "X", operador: "NE"} gives operator "ne" and value "".
            /// </summary>
            internal FiltroConsultaEstado CriarFiltro(JObject f)
            {
                return new FiltroConsultaEstado
                {
                    Campo = ResolverCampo(f["campo"]?.ToString()?.Trim() ?? "") ?? "",
                    Operador = f["operador"]?.ToString()?.Trim().ToLowerInvariant() ?? "eq",
                    Valor = f["valor"]?.ToString() ?? ""
                };
            }
        }

        private sealed class NomeColunaContexto
        {
            public string nome;

            internal bool EhColunaComNome(DataColumn x)
            {
                return x.ColumnName.Equals(this.nome, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class DestinosSelecionadosContexto
        {
            public CatalogoWhatsappDestino catalogo;

            public HashSet<string> selecionados;

            /// <summary>
            /// Looks up the login in the catalog ignoring case and adds that user's WhatsApp
            /// number. Unknown logins are skipped, and the set absorbs repeats.
            /// </summary>
            internal void AdicionarUsuario(string login)
            {
                var usuario = catalogo.Usuarios.FirstOrDefault((UsuarioWhatsappDestino x) => x.Login.Equals(login, StringComparison.OrdinalIgnoreCase));
                if (usuario != null)
                    selecionados.Add(usuario.Whatsapp);
            }
        }

        private sealed class EmpresaLoginContexto
        {
            public string empresa;

            public string login;
        }

        private sealed class FonteCriacaoContexto
        {
            public CriacaoAgenteWhatsEstado estado;

            internal bool EhFonteDoEstado(FonteWhatsResumo x)
            {
                return x.Id == this.estado.FonteId;
            }

            /// <summary>
            /// A blank field counts as valid. Any other field must be in the state's field list,
            /// ignoring case.
            /// </summary>
            internal bool CampoValido(string campo)
            {
                return string.IsNullOrWhiteSpace(campo) || estado.Campos.Contains(campo, StringComparer.OrdinalIgnoreCase);
            }

            internal bool FiltroValido(FiltroConsultaEstado x)
            {
                return this.CampoValido(x.Campo);
            }
        }

        /// <summary>
        /// Wraps the JSON delta so LerCampoDelta can take it by ref; it only reads from it.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct DeltaContexto
        {
            public JObject delta;
        }
    }

    /// <summary>
    /// Pairs an agent id with a name; Nome defaults to "" rather than null.
    /// </summary>
    public sealed class AtalhoAgenteWhats
    {
        public long Id { get; set; }
        public string Nome { get; set; } = "";
    }
}
