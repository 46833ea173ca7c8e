/*
 * Data shapes for the ETL screens and their requests. ETLDados carries one job's full settings:
 * source and destination types with their connection strings, the target table, extraction,
 * creation and delete queries, date-format options, e-mail logging and scheduling. Checkbox
 * options are stored as "True"/"False" strings, not bools. The smaller classes wrap a single name,
 * id, schedule or connection-test payload.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Npgsql;
using Hangfire;
using TelleNo.Architecture.Web.Controllers;
using ExcelDataReader;

namespace TelleNo.Architecture.Web.Controllers
{
    public class ETLDados
    {
        public string Nome { get; set; } = "";
        public string TipoOrigem { get; set; } = "SQL"; // SQL, MYSQL, ORACLE, FIREBIRD, ACCESS
        public string StrOrigem { get; set; } = "";

        public string TipoDestino { get; set; } = "SQL"; // SQL, MYSQL, ORACLE
        public string StrDestino { get; set; } = "";

        public string NomeTabela { get; set; } = "";
        public string QueryDeletar { get; set; } = "";

        // Checkboxes
        public string NaoGerarBD { get; set; } = "False";
        public string ManterDados { get; set; } = "False";
        public string Lotes { get; set; } = "False";


        public string Oracle { get; set; } = "False";

        public string FormatoData { get; set; } = "";   // Ex: dd/MM/yyyy
        public string CamposData { get; set; } = "";    // Ex: "nascimento,inscricao"
        /// <summary>
        /// Comma-separated list of type-name fragments, with decimal, numeric, int and double as
        /// the defaults.
        /// </summary>
        public string NomesNumericos { get; set; } = "decimal,numeric,int,double";

        // Logs
        public string EmailLog { get; set; } = "";
        public string TituloEmail { get; set; } = "";

        public string QueryExtracao { get; set; } = "";
        public string QueryCreate { get; set; } = "";

        public string Cron { get; set; } = "";
        /// <summary>
        /// These fields hold numbers as strings; HoraExecucao and IntervaloMin default to 02:00 and
        /// 30.
        /// </summary>
        public string TipoRecorrencia { get; set; } = "manual";  // manual | minutos | horaria | diaria | semanal | mensal | customizada
        public string HoraExecucao { get; set; } = "02:00";
        public string IntervaloMin { get; set; } = "30";
        public string DiaSemana { get; set; } = "1";      // 1=Seg … 7=Dom (usado na semanal)
        public string DiaMes { get; set; } = "1";       // 1-28 (usado na mensal)

    }

    /// <summary>
    /// Pairs a job name with a cron expression for scheduling.
    /// </summary>
    public class AgendamentoRequest
    {
        public string Nome { get; set; } = "";
        public string Cron { get; set; } = "";
    }

    public class NomeRequest
    {
        public string Nome { get; set; } = "";
    }

    public class IdRequest
    {
        public string Id { get; set; } = "";
    }

    /// <summary>
    /// Carries a connection type and a string to test.
    /// </summary>
    public class TesteConexaoRequest
    {
        public string Tipo { get; set; } = "";
        public string StringConexao { get; set; } = "";
    }

}
