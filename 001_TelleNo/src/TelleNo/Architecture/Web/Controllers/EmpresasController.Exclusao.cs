/*
 * Deletes a company for admin logins. It checks the login and validates the name as a single
 * folder name. It then copies the company's folder into a timestamped backup, deletes the
 * company's rows from favoritos, aplicativos and empresas over the company connection, and finally
 * empties and removes the folder. ListaEmpresa reads the empresas table into a name-and-group
 * table, and Gerenciar redirects to the Empresas action.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SQLite;
using Microsoft.AspNetCore.Mvc;


namespace TelleNo.Architecture.Web.Controllers
{
    public partial class EmpresasController : BaseController
    {

        /// <summary>
        /// Builds a new two-column table, copying the empresa and lstgrupoe values of each queried
        /// row into Empresa and Grupo.
        /// </summary>
        public DataTable ListaEmpresa()
        {
            DataTable t = new DataTable();
            t.Columns.Add("Empresa");
            t.Columns.Add("Grupo");
            string ssql = "Select * from empresas";
            DataTable dist = ExecutaSQLDataTable(ssql, fconexaoemp(), "sqlite");
            // If dist is null, the lifted bound is null, the comparison is false and an empty
            // table is returned; with 3 rows, i runs 0, 1, 2.
            for (int i = 0; i <= dist?.Rows.Count - 1; i++)
            {
                var row = t.NewRow();
                row[0] = dist?.Rows[i]["empresa"].ToString() ?? "";
                row[1] = dist?.Rows[i]["lstgrupoe"].ToString() ?? "";
                t.Rows.Add(row);
            }
            return t;

        }

        [HttpPost]
        public ActionResult fexcluir([FromBody] NomeDashboardInput fexcluir)
        {
            string nome = fexcluir.Nome ?? string.Empty;

            // Only the logins adm and master continue; any other gets a failure response before
            // any disk or data change. Responses in this action use the key Sucess.
            if (ContextManager.GetValue("login") != "adm"
                && ContextManager.GetValue("login") != "master")
            {
                return Json(new { Sucess = false, Message = "Somente usuário ADM pode excluir empresa!" });
            }

            try
            {
                if (!string.IsNullOrEmpty(nome.Trim()))
                {
                    if (!NomePastaValido(nome))
                    {
                        return Json(new { Sucess = false, Message = "Nome de empresa inválido!" });
                    }

                    // The timestamp format day_month_year_hour_minute_second gives each deletion
                    // its own backup folder unless two happen in the same second.
                    string pathbkp = this.mpathr() + "/BackupGeral/" + nome + "/" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss");

                    if (!Directory.Exists(pathbkp)) Directory.CreateDirectory(pathbkp);

                    string origem = this.mpathr() + "\\" + nome;

                    // The backup runs before any delete, so if copying throws, the outer catch
                    // reports the error and no rows are removed.
                    CopyDirectory(origem, pathbkp, 0);

                    // Doubling single quotes keeps the name inside the quoted literal: A'B becomes
                    // A''B.
                    string nomeSql = nome.Replace("'", "''");
                    string sqlc;

                    sqlc = "Delete from favoritos where empresa='" + nomeSql + "'";
                    this.rodascalar(sqlc, this.fconexaoemp(), "sqlite");

                    sqlc = "Delete from aplicativos where empresa='" + nomeSql + "'";
                    this.rodascalar(sqlc, this.fconexaoemp(), "sqlite");

                    sqlc = "Delete from empresas where empresa='" + nomeSql + "'";
                    this.rodascalar(sqlc, this.fconexaoemp(), "sqlite");

                    // Errors while removing the folder are swallowed, so success is reported once
                    // the rows are deleted even if files remain.
                    try
                    {
                        if (Directory.Exists(this.mpathr() + "/" + nome))
                        {
                            this.clearFolder(this.mpathr() + "/" + nome);
                            Directory.Delete(this.mpathr() + "/" + nome);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    return Json(new { Sucess = true});

                        
                }
                else
                {

                    return Json(new { Sucess = false, Message = "Selecione uma empresa!" });
                }
            }
            catch (Exception e)
            {
                return Json(new { Sucess = false, Message = "Erro ao excluir: " + e.Message });
            }

        }

        /// <summary>
        /// Rejects names that are blank or only dots once trimmed, such as ".." or " . ", and any
        /// containing invalid file-name characters or either slash, so the name stays a single
        /// folder segment.
        /// </summary>
        private static bool NomePastaValido(string nome)
        {
            return nome.Trim().Trim('.').Trim().Length > 0
                && nome.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && nome.IndexOf('/') < 0
                && nome.IndexOf('\\') < 0;
        }

        /// <summary>
        /// Deletes files first, then clears and deletes each subfolder recursively; per-item
        /// failures are ignored, so a locked file leaves its folders behind.
        /// </summary>
        private void clearFolder(string FolderName)
        {
            DirectoryInfo dir = new DirectoryInfo(FolderName);
        
            foreach (FileInfo fi in dir.GetFiles())
            {
                try
                {
                    fi.Delete();
                }
                catch
                {
                }
             }
        
            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                this.clearFolder(di.FullName);
                try
                {
                    di.Delete();
                }
                catch
                {
                }
            }
        }


        [HttpPost]
        public ActionResult Gerenciar([FromBody] NomeDashboardInput Gerenciar)
        {
            return RedirectToAction("Empresas", new { nome = Gerenciar.Nome });
        }
    }

    

}
