/*
 * Builds the stored-procedure call text for a given control name.
 */
using System;
using System.Data.SqlClient;

namespace DrasaTix.Areas.Gestao.Models
{
    public class ConfigurarAgendamentoModel
    {
        public ConfigurarAgendamentoModel()
        {
        }
        public string gtcUsuarioAcessoPlataformaGeral(string control)
        {
            // Null becomes empty, and each single quote is doubled so the name stays inside the
            // literal.
            return "call sp_usuarioacessoplataformageral('" + (control ?? "").Replace("'", "''") + "');";
        }
    }
}
