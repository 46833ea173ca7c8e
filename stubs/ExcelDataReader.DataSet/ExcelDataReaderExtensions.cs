// Stand-in for ExcelDataReader.ExcelDataReaderExtensions (ExcelDataReader.DataSet, not served here): only the members this program calls.
using System.Data;

namespace ExcelDataReader
{
    // System.Data.DataSet is written in full: inside this namespace, DataSet alone is the namespace ExcelDataReader.DataSet.
    /// <summary>Reads every sheet of an <see cref="IExcelDataReader"/> into a DataTable of a DataSet.</summary>
    public static class ExcelDataReaderExtensions
    {
        private const string ColumnPrefix = "Column";

        /// <summary>
        /// One table per sheet, named after the sheet, in workbook order. Empty cells are DBNull.
        /// A column whose non-empty cells all have the same type gets that type, otherwise object.
        /// </summary>
        public static System.Data.DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration configuration = null)
        {
            if (self == null)
            {
                throw new ArgumentNullException(nameof(self));
            }
            configuration ??= new ExcelDataSetConfiguration();

            self.Reset();
            var result = new System.Data.DataSet();
            do
            {
                ExcelDataTableConfiguration tableConfiguration =
                    configuration.ConfigureDataTable?.Invoke(self) ?? new ExcelDataTableConfiguration();
                result.Tables.Add(ReadSheet(self, tableConfiguration));
            }
            while (self.NextResult());

            result.AcceptChanges();
            return result;
        }

        private static DataTable ReadSheet(IExcelDataReader reader, ExcelDataTableConfiguration configuration)
        {
            string[] header = null;
            var rows = new List<object[]>();
            int columnCount = 0;

            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = reader.GetValue(i);
                }
                columnCount = Math.Max(columnCount, values.Length);

                if (configuration.UseHeaderRow && header == null)
                {
                    header = values.Select(v => v == null ? null : Convert.ToString(v)).ToArray();
                    continue;
                }
                rows.Add(values);
            }

            var table = new DataTable(reader.Name ?? string.Empty);
            for (int c = 0; c < columnCount; c++)
            {
                string name = header != null && c < header.Length && !string.IsNullOrWhiteSpace(header[c])
                    ? header[c]
                    : ColumnPrefix + c;
                table.Columns.Add(UniqueName(table, name), ColumnType(rows, c));
            }

            table.BeginLoadData();
            foreach (object[] values in rows)
            {
                var item = new object[columnCount];
                for (int c = 0; c < columnCount; c++)
                {
                    item[c] = c < values.Length && values[c] != null ? values[c] : DBNull.Value;
                }
                table.Rows.Add(item);
            }
            table.EndLoadData();
            return table;
        }

        private static Type ColumnType(List<object[]> rows, int column)
        {
            Type found = null;
            foreach (object[] values in rows)
            {
                object value = column < values.Length ? values[column] : null;
                if (value == null)
                {
                    continue;
                }
                if (found == null)
                {
                    found = value.GetType();
                }
                else if (found != value.GetType())
                {
                    return typeof(object);
                }
            }
            return found ?? typeof(object);
        }

        /// <summary>Header names repeat in real sheets; the second "X" becomes "X_1", and so on.</summary>
        private static string UniqueName(DataTable table, string name)
        {
            if (!table.Columns.Contains(name))
            {
                return name;
            }
            int n = 1;
            while (table.Columns.Contains(name + "_" + n))
            {
                n++;
            }
            return name + "_" + n;
        }
    }
}
