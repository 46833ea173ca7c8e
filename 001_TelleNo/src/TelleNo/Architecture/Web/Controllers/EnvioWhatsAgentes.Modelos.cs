/*
 * Declares private nested data types for the EnvioWhatsAgentes controller: three positional
 * records holding suggested values, and several mutable classes whose properties start with
 * non-null defaults. A newly created instance therefore has empty strings, empty collections or
 * fresh nested objects instead of nulls. DashboardConversaEstado keeps a list of
 * CriacaoAgenteWhatsEstado entries. HistoricoPerguntaResumo and DashboardAssistenteResumo each
 * wrap one state object that is built when they are constructed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.DirectoryServices;
using System.Net.Http;
using System.Security.Claims;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Formatting = Newtonsoft.Json.Formatting;

namespace TelleNo.Architecture.Web.Controllers
{
    public sealed partial class EnvioWhatsAgentes : BaseController
    {
        /// <summary>
        /// Positional records compare by value, so two suggestions with identical fields are equal
        /// and can be detected as duplicates in sets or dictionaries.
        /// </summary>
        private sealed record SubgrupoIASugerido(string Nome, string Tipo);
        private sealed record RegraAgenteSugerido(string Titulo, string Campo1, string Operador, string Valor, string Mensagem);
        private sealed record GrupoAgenteSugerido(string Nome, string Tipo, int Quantidade);

        private sealed class FonteWhatsResumo
        {
            public long Id { get; set; }
            public string Nome { get; set; } = "";
            public string Descricao { get; set; } = "";
            public string Conexao { get; set; } = "";
            public string Query { get; set; } = "";
            public List<string> Campos { get; set; } = new List<string>();
            /// <summary>
            /// Key lookups ignore case, so "Cliente" and "cliente" resolve to the same entry;
            /// assigning a different dictionary through the setter drops this comparer for whatever
            /// comparer that dictionary uses.
            /// </summary>
            public Dictionary<string, string> CamposAmigaveis { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public bool BloquearPerguntaLivre { get; set; }
            public bool BloquearCriarAgente { get; set; }
            public bool LegadoAutorizado { get; set; }
            public List<string> SegmentosAutorizados { get; set; } = new List<string>();
        }

        private sealed class FiltroConsultaEstado
        {
            public string Campo { get; set; } = "";
            /// <summary>
            /// A filter created without an explicit operator keeps "eq" as its Operador value.
            /// </summary>
            public string Operador { get; set; } = "eq";
            public string Valor { get; set; } = "";
        }

        private sealed class HistoricoPerguntaResumo
        {
            public string Chave { get; set; } = "";
            public string Data { get; set; } = "";
            /// <summary>
            /// Estado is never null on a new instance because it is built at construction.
            /// </summary>
            public CriacaoAgenteWhatsEstado Estado { get; set; } = new CriacaoAgenteWhatsEstado();
        }

        private sealed class PropostaInsightDashboard
        {
            public string Titulo { get; set; } = "";
            public string Objetivo { get; set; } = "";
            public string Visualizacao { get; set; } = "cartao";
            public string Operacao { get; set; } = "sum";
        }

        private sealed class DashboardConversaEstado
        {
            public long DashboardId { get; set; } = 0;
            /// <summary>
            /// A new conversation state begins with Etapa set to "menu" and PeriodoInsights set to
            /// "mes_atual", with both numeric ids at zero until assigned.
            /// </summary>
            public string Etapa { get; set; } = "menu";
            public string Nome { get; set; } = "";
            public long FonteId { get; set; } = 0;
            public string FonteNome { get; set; } = "";
            public int Quantidade { get; set; } = 0;
            public int IndicadorEdicao { get; set; } = 0;
            public string PeriodoInsights { get; set; } = "mes_atual";
            /// <summary>
            /// Starts empty, so a new state can be iterated or counted (Count is 0) without a null
            /// check.
            /// </summary>
            public List<CriacaoAgenteWhatsEstado> Indicadores { get; set; } = new List<CriacaoAgenteWhatsEstado>();
        }

        private sealed class DashboardAssistenteResumo
        {
            public long Id { get; set; }
            public string Nome { get; set; } = "";
            public bool CriadoPeloUsuario { get; set; }
            public string Criador { get; set; } = "";
            /// <summary>
            /// Definicao gets its own DashboardConversaEstado with the defaults above, so reading
            /// Definicao.Etapa on a new summary yields "menu".
            /// </summary>
            public DashboardConversaEstado Definicao { get; set; } = new DashboardConversaEstado();
        }
    }
}
