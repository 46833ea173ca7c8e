/*
 * Deletes one alert for the current company's dashboard component from the SQLite alert store,
 * removes the Hangfire recurring jobs tied to it, and returns the alerts still stored for that
 * component. Both SQL statements filter on the same four scope values, so the list returned
 * matches the scope of the delete. Failures are logged rather than thrown, so the caller always
 * receives a configuration object. A second action clears a map component's zoom, latitude and
 * longitude entries in a module ini file.
 */
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using File = System.IO.File;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Excluir UM alerta específico na tabela Alertas.
        /// Espera dados.id (INTEGER), dados.projeto, dados.dashboard, dados.componenteId.
        /// </summary>
        [HttpPost]
        public Configuracao excluirConfiguracaoMetaNotificacao([FromBody] ConfiguracaoMetaNotiticacao dados)
        {
            string projeto = dados.projeto;
            string dashboard = dados.dashboard;
            string componenteId = dados.componenteId;
            // The company comes from the server context, not the request body, so it scopes both
            // the delete and the reload.
            string empresa = ContextManager.GetValue("lempresa");

            try
            {
                string connStr = fconexaoalertas();

                using (var conn = new SQLiteConnection(connStr))
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        // The id alone is not enough to delete a row. A matching id under another
                        // company, project, dashboard or component deletes nothing, and the
                        // affected-row count is not checked.
                        cmd.CommandText = "DELETE FROM Alertas WHERE id = @id AND Empresa = @Empresa AND Projeto = @Projeto AND Dashboard = @Dashboard AND ComponenteId = @ComponenteId;";
                        cmd.Parameters.AddWithValue("@id", dados.id);
                        // Null values become empty strings, which never match rows whose column is
                        // NULL.
                        cmd.Parameters.AddWithValue("@Empresa", empresa ?? "");
                        cmd.Parameters.AddWithValue("@Projeto", projeto ?? "");
                        cmd.Parameters.AddWithValue("@Dashboard", dashboard ?? "");
                        cmd.Parameters.AddWithValue("@ComponenteId", componenteId ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex2)
            {
                // A failed delete is only logged, so the job removal and the reload below still
                // run.
                grava_log("excluir alerta", ex2.Message, "", 0);
            }
            //REMOVER JOBS POR ID AMIGAVEL
            RecurringJob.RemoveIfExists($"ExecuteSendGoalNotification_{empresa}_{projeto}_{componenteId}_{dados.id.ToString()}");
            // Remove antigos
            if (!string.IsNullOrEmpty(dados.metaOld))
            {
                // The key has the same shape as the one built from the id, but ends with metaOld.
                // Company "A", project "P", component "C" and id 7 give
                // ExecuteSendGoalNotification_A_P_C_7. The dashboard is not part of either key.
                RecurringJob.RemoveIfExists($"ExecuteSendGoalNotification_{empresa}_{projeto}_{componenteId}_{dados.metaOld}");
            }


            //Devolve a lista se ficou no SQLite
            Configuracao configuracao = new Configuracao();
            // The list is created before the reload, so an empty list comes back when the query
            // fails or finds no rows.
            configuracao.ConfiguracaoMetaNotificacaolist = new List<ConfiguracaoMetaNotiticacao>();

            // 3) Recarrega lista atualizada
            try
            {
                using var conn = new SQLiteConnection(fconexaoalertas());
                conn.Open();

                // The reader below reads columns by position, so the column order here must match
                // those indices.
                const string sqlSelect = @"
            SELECT id, ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
                   Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
                   IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,
                   IntervaloVerificacaoMinutos, Emails, Opcoes,
                   IntervaloVerificacaoFixo, CampoWhats, PerfisPara
            FROM Alertas
            WHERE Empresa = @Empresa
              AND Projeto = @Projeto
              AND Dashboard = @Dashboard
              AND ComponenteId = @ComponenteId
            ORDER BY id;";

                using var selCmd = conn.CreateCommand();
                selCmd.CommandText = sqlSelect;
                selCmd.Parameters.AddWithValue("@Empresa", empresa ?? "");
                selCmd.Parameters.AddWithValue("@Projeto", projeto ?? "");
                selCmd.Parameters.AddWithValue("@Dashboard", dashboard ?? "");
                selCmd.Parameters.AddWithValue("@ComponenteId", componenteId ?? "");

                using var reader = selCmd.ExecuteReader();
                while (reader.Read())
                {
                    // DiasSemana holds a comma-separated string. "1,3,5" becomes three entries,
                    // and StringSplitOptions.None keeps empty entries. An empty or NULL value
                    // yields a null array.
                    string dias = reader.IsDBNull(10) ? "" : reader.GetString(10);

                    // Nullable columns fall back to "", except Ativo, which defaults to "true". A
                    // NULL id makes GetInt64 throw, which ends the loop in the catch below.
                    var item = new ConfiguracaoMetaNotiticacao
                    {
                        id = reader.GetInt64(0),
                        valorCampo1 = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        valorCampoOperador = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        valorCampo2 = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        valorCampo2Manual = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        ativo = reader.IsDBNull(5) ? "true" : reader.GetString(5),
                        metaNotificacaoWhatsApp = reader.IsDBNull(6) ? "" : reader.GetString(6),
                        metaNotificacaoMensagem = reader.IsDBNull(7) ? "" : reader.GetString(7),
                        metaIntervaloVerificacaoHoras = reader.IsDBNull(8) ? "" : reader.GetString(8),
                        usuariosPara = reader.IsDBNull(9) ? "" : reader.GetString(9),

                        // Desserializa dias
                        diasSemana = string.IsNullOrEmpty(dias)
                                        ? null
                                        : dias.Split(",", StringSplitOptions.None),

                        metaIntervaloVerificacaoMinutos = reader.IsDBNull(11) ? "" : reader.GetString(11),
                        metaemails = reader.IsDBNull(12) ? "" : reader.GetString(12),
                        metaopcoes = reader.IsDBNull(13) ? "" : reader.GetString(13),
                        metaIntervaloVerificacaoFixo = reader.IsDBNull(14) ? "" : reader.GetString(14),
                        campowhats = reader.IsDBNull(15) ? "" : reader.GetString(15),
                        perfisPara = reader.IsDBNull(16) ? "" : reader.GetString(16),
                    };

                    // Items read before an exception stay in the list, so a failure partway
                    // through returns a partial list.
                    configuracao.ConfiguracaoMetaNotificacaolist.Add(item);
                }



            }
            catch (Exception ex)
            {
                // desserialização falhou? usa lista vazia
                // mas ainda assim grava log
                System.IO.File.AppendAllText(
                    mpathr() + "/../BIWebIAdb/erro_alertas.log",
                    DateTime.Now + " - listar - " + ex.Message + Environment.NewLine
                );
            }


            // The return value is never null, even when both the delete and the reload fail.
            return (configuracao);
        }
        [HttpPost]
        public string RemoverPosicaoComponenteMapa([FromBody] Prop dados)
        {
            // The base path comes from the request body. The session module folder and the ini
            // file name are appended below.
            string path = dados.path;
            string componenteId = dados.componenteId;
            string nomeDashboard = dados.dashboard;

            try
            {
            

                // When componenteId is empty, nothing is written.
                if (!string.IsNullOrEmpty(componenteId))
                {
                    path = path + "/intranet/" + Session("modulo");
                    path = path.Replace("/", "/");
                    // If CaminhoDentroDe rejects the ini path against mpath(""), the method
                    // returns before any write.
                    if (!CaminhoDentroDe(mpath(""), path + "/formatacao.ini"))
                    {
                        return (null);
                    }

                    // The section name joins dashboard and component, so dashboard "Vendas" and
                    // component "12" give section "Vendas_12". Each of the three keys is passed an
                    // empty value.
                    wwrite(path + "/formatacao.ini", nomeDashboard + "_" + componenteId, "zoom", string.Empty, path);
                    wwrite(path + "/formatacao.ini", nomeDashboard + "_" + componenteId, "latitude", string.Empty, path);
                    wwrite(path + "/formatacao.ini", nomeDashboard + "_" + componenteId, "longitude", string.Empty, path);
                }
            }
            catch (Exception e)
            {
                // A failed write is logged, and the method still returns null.
                grava_log("Erro ao salvar", e.Message, "", 0);
            }

            // The method returns null on every path, so the response carries no result.
            return (null);
        }





    }
}
