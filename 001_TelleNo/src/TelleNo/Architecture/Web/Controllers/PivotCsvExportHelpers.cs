/*
 * Supports a pivot-style CSV export. A record describes a field: its area, position, summary type
 * and filter. A group accumulates sums, counts, minimums and maximums for each measure slot under
 * one set of dimension values, then reports one summary per slot.
 */
using Newtonsoft.Json.Linq;
using System;

namespace TelleNo.Architecture.Web.Controllers
{
    internal sealed record PivotCsvField(
        string? DataField,
        string? Caption,
        string Area,
        int AreaIndex,
        string SummaryType,
        string? VirtualSource,
        string? VirtualPeriod,
        JArray FilterValues,
        string FilterType);

    internal sealed class PivotCsvGroup
    {
        private readonly decimal[] _sums;
        private readonly decimal[] _minimums;
        private readonly decimal[] _maximums;
        private readonly long[] _counts;
        private readonly bool[] _hasValues;

        public string[] Dimensoes { get; }

        /// <summary>
        /// measureCount fixes the number of slots, so every index passed later must be below it or
        /// the array access throws.
        /// </summary>
        public PivotCsvGroup(string[] dimensoes, int measureCount)
        {
            Dimensoes = dimensoes;
            _sums = new decimal[measureCount];
            _minimums = new decimal[measureCount];
            _maximums = new decimal[measureCount];
            _counts = new long[measureCount];
            _hasValues = new bool[measureCount];
        }

        /// <summary>
        /// Null values are ignored and change neither the sum nor the count. The first non-null
        /// value seeds both minimum and maximum. For example, adding 5 and then 2 gives sum 7,
        /// count 2, min 2 and max 5.
        /// </summary>
        public void Adicionar(int index, decimal? value)
        {
            if (!value.HasValue)
                return;

            var valor = value.Value;
            _sums[index] += valor;
            _counts[index]++;

            if (!_hasValues[index])
            {
                _minimums[index] = valor;
                _maximums[index] = valor;
                _hasValues[index] = true;
                return;
            }

            if (valor < _minimums[index])
                _minimums[index] = valor;

            if (valor > _maximums[index])
                _maximums[index] = valor;
        }

        /// <summary>
        /// Count is answered even when no value arrived, giving 0, while the other types give null
        /// in that case. A null or unrecognized type falls back to sum. For example, avg with sum 7
        /// and count 2 gives 3.5.
        /// </summary>
        public decimal? Resultado(int index, string summaryType)
        {
            var tipo = (summaryType ?? "sum").Trim().ToLowerInvariant();
            if (tipo == "count")
                return _counts[index];

            if (!_hasValues[index])
                return null;

            return tipo switch
            {
                "avg" or "average" => _counts[index] > 0 ? _sums[index] / _counts[index] : null,
                "min" => _minimums[index],
                "max" => _maximums[index],
                _ => _sums[index]
            };
        }
    }
}
