/*
 * Runs two stored-procedure calls, each through a fresh DaoBasicsModel: it creates a command on
 * the model's conn, executes it, then closes the reader and the connection. Neither method reads
 * any returned rows.
 */
using IA.Models.Data;
using System.Data.SqlClient;

namespace DrasaTix.Areas.Gestao.Models
{
    public class GestaoModels
    {
        public void animarLogo()
        {
            DaoBasicsModel dao = new DaoBasicsModel();

            dao.cmd = dao.conn.CreateCommand();
            dao.cmd.CommandText = "call sp_animarlogo();";

            // ExecuteReader only runs the call, and the reader is closed without reading.
            dao.dr = dao.cmd.ExecuteReader();
            dao.dr.Close();
            dao.conn.Close();
        }

        public void gtcAlterarSenhaExpirada(string clogin, string csenha)
        {
            DaoBasicsModel dao = new DaoBasicsModel();

            dao.cmd = dao.conn.CreateCommand();
            dao.cmd.CommandText = "call sp_alterarsenhaexpirada(@clogin, @csenha);";

            var pLogin = dao.cmd.CreateParameter();
            pLogin.ParameterName = "@clogin";
            // A null login or password is sent as an empty string.
            pLogin.Value = clogin ?? "";
            dao.cmd.Parameters.Add(pLogin);

            var pSenha = dao.cmd.CreateParameter();
            pSenha.ParameterName = "@csenha";
            pSenha.Value = csenha ?? "";
            dao.cmd.Parameters.Add(pSenha);

            dao.dr = dao.cmd.ExecuteReader();
            dao.dr.Close();
            dao.conn.Close();
        }
    }
}
