/*
 * Builds the WhatsApp chat texts for the agent-creation flow: numbered menus of suggested
 * segments, subgroups and preset rules, the list of fields per data source, the re-prompt for the
 * current step, and the data-source choice. Suggestions come from two JavaScript files under
 * wwwroot/js, found by ObterCaminhoJs and parsed with regular expressions rather than a JS parser;
 * any exception while reading them yields an empty list. Segment and source lists are narrowed by
 * the segments authorized on the user's sources from ListarFontesWhats. Menus are numbered from 1
 * so that ObterOpcao can map a typed reply back to an item.
 */
using DevExpress.Data.Filtering;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace TelleNo.Architecture.Web.Controllers;
public sealed partial class EnvioWhatsAgentes : BaseController
{
    /// <summary>
    /// Tries the reply as a 1-based index first, then as a case-insensitive title. With three
    /// options, "2" returns opcoes[1], while "0" or "4" fall through to the title match. Returns
    /// null when neither matches.
    /// </summary>
    static T ObterOpcao<T>(string resposta, List<T> opcoes, Func<T, string> titulo) where T : class
    {
        if (int.TryParse(resposta.Trim(), out var n) && n > 0 && n <= opcoes.Count) return opcoes[n - 1];
        return opcoes.FirstOrDefault(x => titulo(x).Equals(resposta.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    string MontarSegmentosSugeridos(string empresa, string login)
    {
        var itens = FiltrarSegmentosSugeridos(ListarSegmentosIASugeridos(), ListarSegmentosPermitidos(empresa, login));
        var txt = new StringBuilder("🧭 *Agentes sugeridos disponíveis para ativação*\n\nEscolha o grupo:\n");
        for (var i = 0; i < itens.Count; i++) txt.AppendLine((i + 1) + ". " + itens[i].Nome);
        txt.Append("\nDigite o número, *voltar* para o menu ou *fim* para encerrar.");
        return txt.ToString();
    }
    /// <summary>
    /// An empty permitted set means no restriction, so the list is returned unchanged. A segment
    /// whose own name is permitted is kept whole. Otherwise it is rebuilt with only the subgroups
    /// whose Tipo is permitted. Segments left with no subgroups are dropped.
    /// </summary>
    static List<SegmentoIASugerido> FiltrarSegmentosSugeridos(List<SegmentoIASugerido> segmentos, HashSet<string> permitidos)
    {
        if(permitidos.Count==0) return segmentos;
        return segmentos.Select(x => permitidos.Contains(x.Nome) ? x : new SegmentoIASugerido(x.Nome, x.Subgrupos.Where(s => permitidos.Contains(s.Tipo)).ToList()))
        .Where(x => x.Subgrupos.Count > 0).ToList();
    }
    HashSet<string> ListarSegmentosPermitidos(string empresa, string login)
    {
        var fontes=ListarFontesWhats(empresa, login);
        // If any single source has no authorized segments, the user is unrestricted, and the empty
        // set returned signals "no filter" to FiltrarSegmentosSugeridos. Otherwise the result is
        // the case-insensitive union of every source's authorized segments.
        bool semFiltro=fontes.Any(x => x.SegmentosAutorizados.Count == 0);
        return semFiltro ? new(StringComparer.OrdinalIgnoreCase) : fontes.SelectMany(x => x.SegmentosAutorizados).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    string MontarCamposDisponiveis(string empresa, string login)
    {
        // Only sources that allow free questions are listed here.
        var fontes = ListarFontesWhats(empresa, login).Where(x => !x.BloquearPerguntaLivre).ToList();
        if(fontes.Count==0) return "Nenhuma fonte de dados esta disponivel para o seu usuario.";
        var txt = new StringBuilder("*Campos disponiveis*\n");
        foreach(var fonte in fontes){ txt.AppendLine(); txt.AppendLine("*" + fonte.Nome + "*"); txt.AppendLine(fonte.Campos.Count == 0 ? "Campos ainda nao detectados." : string.Join(", ", fonte.Campos.Select(campo => RotuloCampo(fonte.CamposAmigaveis, campo)))); }
        return txt.Append("\nDigite *voltar* para retornar.").ToString();
    }
    /// <summary>
    /// Rebuilds the pending question for the step stored in estado.Etapa, so the conversation
    /// resumes after the field list is shown. Any unlisted step falls back to the inference
    /// confirmation.
    /// </summary>
    string MontarRetomadaAposCampos(CriacaoAgenteWhatsEstado estado, string empresa, string login)
    {
        switch(estado.Etapa)
        {
            case "objetivo": return "Diga por texto ou audio o que deseja consultar.";
            case "fonte": return MontarEscolhaFonte(empresa,login,estado);
            case "campo_principal": return MontarPerguntaCampo("Qual e o *campo principal* que deseja analisar?", estado.Campos, false, estado.CamposAmigaveis);
            case "operacao_principal": return MontarPerguntaOperacao("Como deseja calcular o campo principal?");
            case "campo_data_generico": return MontarPerguntaCampo("Qual campo representa a data ou periodo?", estado.Campos, true, estado.CamposAmigaveis);
            case "granularidade_data": return MontarPerguntaGranularidade();
            case "campo_comparacao": return MontarPerguntaComparacao(estado);
            case "operacao_comparacao": return MontarPerguntaOperacao("Como deseja calcular o campo de comparacao?");
            case "campo_grupo": return MontarPerguntaCampo("Deseja agrupar o resultado por algum campo?", estado.Campos, true, estado.CamposAmigaveis);
            case "condicoes": return MontarPerguntaCondicoes(estado);
            default: return MontarConfirmacaoInferencia(estado);
        }
    }
    /// <summary>
    /// Every key written as 'name': [ in agentes-preconfigurados.js becomes a group. Repeated keys
    /// are skipped case-insensitively, groups without readable rules are skipped, and the rule
    /// count is stored. The file is read again by LerRegrasSugeridas for each key.
    /// </summary>
    static List<GrupoAgenteSugerido> ListarGruposAgentesSugeridos()
    {
        var itens=new List<GrupoAgenteSugerido>();
        try
        {
            var caminho=ObterCaminhoJs("agentes-preconfigurados.js");
            if(string.IsNullOrWhiteSpace(caminho)) return itens;
            var js=System.IO.File.ReadAllText(caminho);
            foreach(Match m in Regex.Matches(js,@"'(?<tipo>[^']+)'\s*:\s*\[",RegexOptions.IgnoreCase))
            {
                var tipo=m.Groups["tipo"].Value; if(itens.Any(x=>x.Tipo.Equals(tipo,StringComparison.OrdinalIgnoreCase))) continue;
                var regras=LerRegrasSugeridas(tipo); if(regras.Count==0) continue;
                // Converte o identificador técnico em um texto amigável para o usuário.
                var nome=Regex.Replace(tipo,"([a-z0-9])([A-Z])","$1 $2").Replace("_"," ").Replace("-"," ");
                // "AnaliseEstoque" becomes "Analise Estoque". "a__b" first becomes "a  b" and is
                // then collapsed to "a b".
                nome=Regex.Replace(nome,@"\s+"," ").Trim();
                itens.Add(new GrupoAgenteSugerido(nome,tipo,regras.Count));
            }
        }
        catch{}
        return itens.OrderBy(x=>x.Nome,StringComparer.CurrentCultureIgnoreCase).ToList();
    }
    static string MontarSubgruposSugeridos(SegmentoIASugerido segmento)
    {
        // Same 1-based numbering as the segment menu, matching ObterOpcao.
        var txt=new StringBuilder("📂 *"+segmento.Nome+"*\n\nEscolha o subgrupo:\n");
        for(var i=0;i<segmento.Subgrupos.Count;i++) txt.AppendLine((i+1)+". "+segmento.Subgrupos[i].Nome);
        txt.Append("\nDigite o número, *voltar* para o menu ou *fim* para encerrar."); return txt.ToString();
    }
    static string MontarRegrasSugeridas(string titulo,List<RegraAgenteSugerido> regras)
    {
        var txt=new StringBuilder("🤖 *"+titulo+"*\n\nEscolha o agente para ativar:\n");
        for(var i=0;i<regras.Count;i++) txt.AppendLine((i+1)+". "+regras[i].Titulo);
        txt.Append("\nDigite o número, *voltar* para o menu ou *fim* para encerrar."); return txt.ToString();
    }
    static List<RegraAgenteSugerido> LerRegrasSugeridas(string grupo)
    {
        var itens=new List<RegraAgenteSugerido>(); if(string.IsNullOrWhiteSpace(grupo)) return itens;
        try
        {
            var caminho=ObterCaminhoJs("agentes-preconfigurados.js"); if(string.IsNullOrWhiteSpace(caminho)) return itens;
            var js=System.IO.File.ReadAllText(caminho);
            // The group key may be wrapped in single or double quotes. Regex.Escape keeps
            // characters in the group name literal.
            var grupoMatch=Regex.Match(js,@"['""]"+Regex.Escape(grupo)+@"['""]\s*:\s*\[");
            if(!grupoMatch.Success) return itens;
            // The group's block is taken to end at the first "]," after the key, and the substring
            // keeps the closing bracket.
            var fim=js.IndexOf("],",grupoMatch.Index,StringComparison.Ordinal);
            if(fim<0) return itens;
            var bloco=js.Substring(grupoMatch.Index,fim - grupoMatch.Index + 1);
            // Each brace pair without nested braces inside the block is read as one rule object.
            foreach(Match it in Regex.Matches(bloco,@"\{(?<dados>[^{}]+)\}"))
            {
                var dados=it.Groups["dados"].Value;
                // Reads a single-quoted property value, allowing \' inside it, and returns an
                // empty string when the property is missing.
                string Valor(string nome){ var m=Regex.Match(dados,@"\b"+nome+@"\s*:\s*'(?<v>(?:\\'|[^'])*)'"); return m.Success ? m.Groups["v"].Value.Replace("\\'","'") : ""; }
                var tituloOriginal=Valor("titulo");
                // Leading symbols such as an emoji prefix are stripped only for the comparison
                // below. The stored title keeps its original text.
                var tituloNormalizado=Regex.Replace(tituloOriginal,@"^[^\p{L}\p{N}]+","").Trim();
                // In group AnaliseEstoque, the entry whose normalized title is "Sugestão de
                // Compras" is left out of the list.
                var ignorarInativo=grupo.Equals("AnaliseEstoque",StringComparison.OrdinalIgnoreCase)
                    && tituloNormalizado.Equals("Sugestão de Compras",StringComparison.OrdinalIgnoreCase);
                // Entries without a title are skipped. Missing campo1, op, val or msg become empty
                // strings.
                if(!string.IsNullOrWhiteSpace(tituloOriginal) && !ignorarInativo)
                    itens.Add(new RegraAgenteSugerido(tituloOriginal,Valor("campo1"),Valor("op"),Valor("val"),Valor("msg")));
            }
        }
        catch{}
        return itens;
    }
    static List<SegmentoIASugerido> ListarSegmentosIASugeridos()
    {
        var itens=new List<SegmentoIASugerido>();
        try
        {
            var caminho=ObterCaminhoJs("ia-templates.js");
            if(string.IsNullOrWhiteSpace(caminho)) return itens;
            var js=System.IO.File.ReadAllText(caminho);
            // Pairs each grupo:'...' with the next itens:[...] block. Lazy matching ends the items
            // at the first "]" that is followed by a "}".
            foreach(Match grupo in Regex.Matches(js,@"grupo\s*:\s*'(?<grupo>(?:\\'|[^'])*)'[\s\S]*?itens\s*:\s*\[(?<itens>[\s\S]*?)\]\s*\}",RegexOptions.IgnoreCase))
            {
                var segmento=grupo.Groups["grupo"].Value.Replace("\\'","'");
                var subs=new List<SubgrupoIASugerido>();
                foreach(Match it in Regex.Matches(grupo.Groups["itens"].Value,@"\{(?<dados>[^{}]+)\}"))
                {
                    var dados=it.Groups["dados"].Value;
                    string campo(string nome){ var m=Regex.Match(dados,@"\b"+nome+@"\s*:\s*'(?<v>(?:\\'|[^'])*)'"); return m.Success ? m.Groups["v"].Value.Replace("\\'","'") : ""; }
                    // An item is kept only when both its n and t properties are non-blank.
                    var nomeItem=campo("n"); var tipoItem=campo("t");
                    if(!string.IsNullOrWhiteSpace(nomeItem)&&!string.IsNullOrWhiteSpace(tipoItem)) subs.Add(new SubgrupoIASugerido(nomeItem,tipoItem));
                }
                // Segments with no valid items are not offered.
                if(subs.Count>0) itens.Add(new SegmentoIASugerido(segmento,subs));
            }
        }
        catch{}
        return itens;
    }
    static string ObterCaminhoJs(string arquivo)
    {
        // Searches for wwwroot/js/<arquivo> from the current directory first and then from the
        // application base directory. Each search checks the start directory and up to six
        // parents. An empty string means not found, which every caller treats as "no suggestions".
        foreach(var partida in new[]{Directory.GetCurrentDirectory(),AppContext.BaseDirectory})
        {
            var dir = new DirectoryInfo(partida);
            for (int i=0; dir != null && i<7; i++,dir=dir.Parent)
            {
                var caminho=Path.Combine(dir.FullName,"wwwroot","js",arquivo);
                if(System.IO.File.Exists(caminho)) return caminho;
            }
        }
        return "";
    }
    string MontarEscolhaFonte(string empresa, string login, CriacaoAgenteWhatsEstado estado)
    {
        var fontes=ListarFontesWhats(empresa, login);
        // In question-only mode, sources that block free questions are hidden. Otherwise, sources
        // that block agent creation are hidden.
        fontes= estado.SomentePergunta ? fontes.Where(x => !x.BloquearPerguntaLivre).ToList() : fontes.Where(x => !x.BloquearCriarAgente).ToList();
        if(!string.IsNullOrWhiteSpace(estado.GrupoSugestao))
            fontes=fontes.Where(x => x.SegmentosAutorizados.Count==0 || x.SegmentosAutorizados.Contains(estado.SegmentoSugerido,StringComparer.OrdinalIgnoreCase) || x.SegmentosAutorizados.Contains(estado.GrupoSugestao,StringComparer.OrdinalIgnoreCase)).ToList();
        var txt = new StringBuilder();
        txt.AppendLine("Entendi seu objetivo:");
        txt.AppendLine("_" + estado.Objetivo + "_");
        if(!string.IsNullOrWhiteSpace(estado.Horario)) txt.AppendLine("⏰ Horário identificado: " + estado.Horario);
        if(!string.IsNullOrWhiteSpace(estado.DiasSemana)) txt.AppendLine("📅 Frequência identificada: " + ExibirDias(estado.DiasSemana));
        txt.AppendLine();
        txt.AppendLine("Qual fonte de dados devo utilizar?");
        if (fontes.Count == 0)
        {
            txt.AppendLine("Nenhuma fonte de dados está disponível para o seu usuário.");
            txt.AppendLine("Solicite acesso aos dados ao administrador do sistema.");
        }
        else
        {
            for (int i = 0; i < fontes.Count; i++)
            {
                var descricao = fontes[i].Descricao;
                // Caps the shown description at 90 characters. A 100-character description becomes
                // its first 87 characters, trimmed, plus "...".
                if (descricao.Length > 90) descricao = descricao.Substring(0, 87).Trim() + "...";
                // A blank description shows just the source name. Otherwise the name follows in
                // italics.
                txt.AppendLine((i + 1) + ". " + (string.IsNullOrWhiteSpace(descricao) ? fontes[i].Nome : descricao + " _(" + fontes[i].Nome + ")_"));
            }
        }
        txt.AppendLine();
        txt.AppendLine("Digite o número da fonte, *voltar* para sair ou *cancelar*.");
        // Trim removes the trailing newline left by the final AppendLine.
        return txt.ToString().Trim();
    }
}
