/*
 * Copies a database folder and each company's data folder into a backup folder for the current
 * week of the month under the given path. It logs each failure, and records one operation entry
 * per company. A config.ini "backup" value of "true" skips the run. Later runs in the same week
 * reuse that week's folder and replace each company's copy.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Controllers;
using Hangfire;

public class BackupGeral
{

    /// <summary>
    /// Hangfire holds a lock on this job so runs do not overlap; a run that cannot get the lock
    /// within 1000 seconds fails.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 1000)]
    public static string executa(string logincli, string senhacli, string caminho, string vempresa)
    {
        BaseController bc = new BaseController();
        string vparam = bc.cread(bc.mpathr() + "/config.ini", "backup", "", 0).Trim();
        // With the flag set, nothing is copied and the empty string is returned.
        if (vparam == "true") return "";
        string voriginal = "";
        try
        {
            DateTime now = DateTime.Now;
            DateTime start = new DateTime(now.Year, now.Month, 1);
            // Days since the 1st, divided by 7, plus one: day 1 gives week 1, day 8 gives week 2,
            // and days 29 to 31 give week 5.
            int weekInMonth = ((int)(now - start).TotalDays / 7) + 1;
            voriginal = caminho + "/BackupGeral/Semanal/Semana" + weekInMonth.ToString();
            Directory.CreateDirectory(voriginal); 
            string destination = caminho + "/BackupGeral/Semanal/Semana" + weekInMonth.ToString()+"/BIWebIAdb";
            Directory.CreateDirectory(destination);
            string source = Directory.GetCurrentDirectory().Replace("\\", "/") + "/../BIWebIAdb";
            IActionResult rout = bc.CopyDirectory(source, destination, 0);
            // A copy counts as successful only when it is an OkObjectResult whose value is a
            // CopyResult.
            var result = rout as OkObjectResult;
            if (result != null)
            {
                var copyResult = result.Value as CopyResult;
                if (copyResult == null)
                {
                    bc.grava_log("Erro ao fazer backup bancoDB","","",0);
                }
            }
            else
            {
                bc.grava_log("Erro ao fazer backup bancoDB: ", "", "",0);
            }

            string vsnempresa="";
            try
            {
                if (!string.IsNullOrEmpty(vempresa))
                    vsnempresa = " where empresa='" + vempresa.Replace("'", "''") + "'";
            }
            catch { }
            var dtemp = bc.ExecutaSQLDataTable("Select * from empresas"+ vsnempresa, bc.fconexaoemp(), "sqlite");
            if (dtemp != null && dtemp.Rows.Count > 0)
            {
                for (int i = 0; i <= dtemp?.Rows.Count - 1; i++)
                {
                    string vempresaatu = dtemp?.Rows[i]["empresa"].ToString() ?? "";
                    if(vempresaatu !="" ){
                        try{
                          string vorigem = voriginal+"/"+vempresaatu;
                          try
                          {
                              if(Directory.Exists(vorigem)){
                                  // Deleting first leaves only current company files, with nothing
                                  // left from an earlier run that week; a failure here is ignored
                                  // and the copy still runs.
                                  Directory.Delete(vorigem,true);
                              }
                              Directory.CreateDirectory(vorigem);
                          }catch(Exception) {

                          }
                          int vqte=0;
                          // This is the copy source, the company folder under mpathr().
                          string destination2 = bc.mpathr().Replace("\\", "/")+"/"+vempresaatu;
                          IActionResult rout2 = bc.CopyDirectory(destination2, vorigem, 0);
                          var result2 = rout2 as OkObjectResult;
                          if (result2 != null)
                          {
                              var copyResult = result2.Value as CopyResult;
                              if (copyResult != null)
                              {
                                  vqte = copyResult.Total;
                              }
                              else
                              {
                                  bc.grava_log("Erro ao fazer backup empresa: ", vempresaatu, "",0);
                              }
                          }
                          else
                          {
                              bc.grava_log("Erro ao fazer backup empresa: ", vempresaatu, "",0);
                          }
                          // Written even when the copy failed, in which case the count is 0.
                          bc.grava_log_operacoes(bc.pegalogincli(), "", vempresaatu, "Backup Semanal", vqte.ToString() + " arquivos, pasta: " + vorigem);
                        }catch(Exception e){
                            bc.grava_log("Erro ao fazer backup empresa: ", vempresaatu, e.Message,0);
                        }
                    }

                }
            }
        }
        catch (Exception e)
        {
            bc.grava_log("Erro ao fazer backup geral: ", vempresa ?? "", e.Message, 0);
            // Logged, then rethrown so the job itself ends as failed.
            throw;
        }
        return voriginal;
    }

}
