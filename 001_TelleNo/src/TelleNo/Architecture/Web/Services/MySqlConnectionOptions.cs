/*
 * Helpers for MySQL connection settings. They read an SSL-off flag from a DataRow, build a
 * connection string with MySqlConnectionStringBuilder, and strip a leading XpoProvider segment
 * from an existing string.
 */
using System;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace TelleNo.Architecture.Web.Services {
    public static class MySqlConnectionOptions {
        public const string SslNoneColumn = "mysql_ssl_none";

        /// <summary>
        /// Returns false for a null row or a missing column. It returns true only for "true", "1"
        /// or "on", ignoring case and surrounding spaces, so DBNull gives false.
        /// </summary>
        public static bool DisableSsl(DataRow row) {
            if (row?.Table.Columns.Contains(SslNoneColumn) != true)
                return false;
            var value = Convert.ToString(row[SslNoneColumn])?.Trim() ?? string.Empty;
            return value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("on", StringComparison.OrdinalIgnoreCase);
        }

        public static string CreateConnectorString(string server, string database, string user, string password, string port, bool disableSsl) {
            var builder = new MySqlConnectionStringBuilder {
                Server = server,
                Database = database,
                UserID = user,
                Password = password
            };
            // An empty, non-numeric or negative port leaves the builder's default port.
            if (uint.TryParse(port, out uint parsedPort))
                builder.Port = parsedPort;
            if (disableSsl)
                builder.SslMode = MySqlSslMode.None;
            return builder.ConnectionString;
        }

        public static string StripXpoProvider(string connectionString) {
            string value = connectionString.Trim().TrimStart('@');
            if (!value.StartsWith("XpoProvider=", StringComparison.OrdinalIgnoreCase))
                return value;

            int marker = value.IndexOf(';');
            return marker >= 0 ? value[(marker + 1)..] : string.Empty;
        }
    }
}
