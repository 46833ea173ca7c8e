using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelleNo.Architecture.Web.Services
{
    /// <summary>
    /// Suporte do Portal de Integração: formatação do Log da execução.
    /// Helper puro (sem SqlCommand/conexão), testável isoladamente.
    /// </summary>
    public static class JsonSyncRunLog
    {
        // Datas em dd/MM/yyyy HH:mm:ss + deslocamento de fuso, no idioma invariante (texto estável do Log).
        private static string Stamp(DateTimeOffset date) =>
            date.ToString("dd/MM/yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture);

        /// <summary>
        /// Monta o conteúdo do Log da execução (texto multilinha) a partir do estado da run.
        /// "Entrada na fila" é omitida quando queued for null; "Início efetivo" nunca é omitido
        /// (exibe "não iniciou" quando started for null); "Término" é omitido quando finished for null.
        ///
        /// Duração, quando há início e término: diferença entre os instantes (nunca negativa),
        /// formatada como HH:mm:ss, em linha própria logo após "Término".
        /// Função pura: o mesmo input sempre produz a mesma string.
        /// </summary>
        /// <param name="execution">Identificador da execução interna (ex.: "Worker-01").</param>
        public static string Format(
            string company,
            string name,
            string execution,
            DateTimeOffset? queued,
            DateTimeOffset? started,
            DateTimeOffset? finished,
            string result)
        {
            // Company, connection and execution are always the first three lines, even when a
            // value is null or empty.
            var parts = new List<string>
            {
                "Empresa: " + company,
                "Conexão: " + name,
                "Execução: " + execution
            };

            if (queued != null)
                parts.Add("Entrada na fila: " + Stamp(queued.Value));

            // Início efetivo nunca é omitido: sem início, a própria linha indica a lacuna.
            parts.Add("Início efetivo: " + (started != null ? Stamp(started.Value) : "não iniciou"));

            // Término é omitido quando não há término; Duração só aparece com início + término.
            if (finished != null)
            {
                if (started != null)
                {
                    var diff = finished.Value - started.Value;
                    // Clamped to zero, so a finish stamped before the start (clock skew or
                    // reversed data) shows "00:00:00" and never a negative duration.
                    if (diff < TimeSpan.Zero) diff = TimeSpan.Zero;
                    // Hours come from TotalHours, so they can pass 24 rather than wrapping: 26h 5m
                    // 3s prints "26:05:03".
                    var durationText = $"{(int)diff.TotalHours:00}:{diff.Minutes:00}:{diff.Seconds:00}";
                    // Término is written before Duração so the duration line always sits directly
                    // below it.
                    parts.Add("Término: " + Stamp(finished.Value));
                    parts.Add("Duração: " + durationText);
                }
                else
                {
                    // A finish with no start still logs Término, but without Duração, since there
                    // is no start to measure from.
                    parts.Add("Término: " + Stamp(finished.Value));
                }
            }

            parts.Add("Resultado: " + result);

            // Lines use the platform newline, so the same input gives different separators on
            // Windows and Linux.
            return string.Join(Environment.NewLine, parts);
        }
    }
}
