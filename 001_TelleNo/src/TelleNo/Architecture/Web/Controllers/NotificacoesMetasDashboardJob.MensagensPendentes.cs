/*
 * Runs a background job that asks an internal web endpoint to send pending dashboard messages and
 * records each outcome in the operations log. EnviarMensagensMetasDashboard is the entry point: it
 * logs a start marker, calls processarMetaDashboard, then logs an end marker.
 * processarMetaDashboard fills in a log object and path when none was given and hands on to
 * EnviarMensagensPendentes, which makes the HTTP call and logs the reply. Each method wraps its
 * work in a try/catch that turns exceptions into log entries.
 */
using System.Runtime.CompilerServices;
using System;
using System.Net;
using System.Web;
using System.IO;
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.Security.Cryptography;
using Hangfire.Storage;
using TelleNo.Architecture.Web.Controllers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.Common;

using DevExpress.Xpo.DB;
using DevExpress.DataAccess.ConnectionParameters;
using TelleNo.Services;

using System.Net.Http;
using System.Net.Mail;

using RestSharp;
using System.Text.Json;

using GoogleApi;
using ExcelDataReader;
using System.Linq.Expressions;
using System.Security.Policy;
using System.Runtime.Versioning;

using System.Net.NetworkInformation;
using System.Diagnostics.Metrics;

using BIWebIA.Models; // << para acessar log_gravacoes
using Hangfire;

namespace TelleNo.Architecture.Web.Controllers;

public partial class NotificacoesMetasDashboardJob : BaseController
{
    /// <summary>
    /// Hangfire holds a lock for this job, so a second run waits for it, up to 2800 seconds,
    /// instead of running alongside the first.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 2800)]
    public static void EnviarMensagensMetasDashboard(String caminho)
    {
        try
        {
            BaseController init_base = new BaseController();
            // Of this object, only log_id is read later, when processarMetaDashboard has to report
            // an error.
            BIWebIA.Models.log_gravacoes objlog_captura = new BIWebIA.Models.log_gravacoes();
            objlog_captura.setlog_id();
            objlog_captura.log_texto = "[6 | INICIANDO ITEGRA] - Disparando processarMetaDashboard()...";
            objlog_captura.urlportal = caminho;

            init_base.grava_log_operacoes("[6 | INICIANDO ITEGRA] - Disparando processarMetaDashboard()!", "", "", "", caminho);
            processarMetaDashboard(objlog_captura, caminho);
            init_base.grava_log_operacoes("[7 | FINALIZANDO ITEGRA] - Disparando processarMetaDashboard()!", "", "", "", caminho);
        }
        catch (Exception ex)
        {
            BaseController init_base = new BaseController();
            BIWebIA.Models.log_gravacoes objlog_captura = new BIWebIA.Models.log_gravacoes();
            objlog_captura.setlog_id();
            // Single quotes are removed from the exception message so it cannot end the quoted
            // text that follows sp_grava_log.
            objlog_captura.log_texto = "EXEC sp_grava_log  'Erro ao executar processarMetaDashboard(): " + ex.Message.Replace("'", "") + "'";
            objlog_captura.urlportal = caminho;
            init_base.grava_log_operacoes(objlog_captura, "");
        }
    }

    public static void processarMetaDashboard(BIWebIA.Models.log_gravacoes objlog_captura, String caminho)
    {
        try
        {
            // When called without a log object, one is built here, and an empty caminho is
            // replaced by the path returned from getWebPathFenraVelJob.
            if (objlog_captura == null)
            {
                BaseController cwr = new BaseController();
                objlog_captura = new BIWebIA.Models.log_gravacoes();
                objlog_captura.setlog_id();
                objlog_captura.log_texto = "FenraVel: colher_dados();";

                if (string.IsNullOrEmpty(caminho))
                {
                    caminho = cwr.getWebPathFenraVelJob(caminho);
                }
                objlog_captura.urlportal = caminho;
            }

            // EnviarMensagensPendentes catches its own exceptions, so the catch below only sees
            // failures from the set-up steps above.
            EnviarMensagensPendentes(caminho);
        }
        catch (Exception ex)
        {
            BIWebIA.Models.log_gravacoes log_captura = new BIWebIA.Models.log_gravacoes();
            log_captura.log_id = objlog_captura.log_id;
            log_captura.urlportal = caminho;
            log_captura.log_texto = "[MENSAGERIA ERRO]: " + ex.Message;
            GravarLog(log_captura);
        }
    }
    /// <summary>
    /// Passes on only log_texto and urlportal; log_id is not used. Any exception from logging is
    /// swallowed so a failed log write cannot stop the caller.
    /// </summary>
    public static void GravarLog(BIWebIA.Models.log_gravacoes log_captura)
    {
        try
        {

            BaseController init_base = new BaseController();
            init_base.grava_log_operacoes(log_captura.log_texto, "", "", "", log_captura.urlportal);


        }
        catch (Exception)
        {
            // Silenciar erros de log para não impactar o fluxo principal
        }
    }

    public static void EnviarMensagensPendentes(String caminho)
    {
        try
        {
            BaseController init_base = new BaseController();
            string urlEnfileirarMensagens = "http://bi-interno.example/ia/TelleNo/Mensagens/EnviarMensagensDashboardBot";

            System.Net.WebRequest webRequestCredenciais = System.Net.HttpWebRequest.Create(urlEnfileirarMensagens);
            webRequestCredenciais.Timeout = 30000; // 30 segundos

            using (var response = webRequestCredenciais.GetResponse())
            using (var stream = new System.IO.StreamReader(response.GetResponseStream()))
            {
                string responseContent = stream.ReadToEnd();
                // Parse JSON direto para evitar validação de modelo
                var jsonResponse = JsonConvert.DeserializeObject<dynamic>(responseContent);
                // The reply is read as dynamic JSON; a missing success key gives null, which is
                // not equal to true, so such a reply lands in the else branch.
                if (jsonResponse != null && jsonResponse.success == true)
                {
                    init_base.grava_log_operacoes("[ITGR-INFO]: Processamento das mensagens concluído com sucesso", "", "", "", caminho);
                }
                else
                {
                    // If the reply or its message is null, the literal "Valor nulo" is logged
                    // instead.
                    init_base.grava_log_operacoes("[ITGR-INFO]: Processamento das mensagens: " + (jsonResponse?.message ?? "Valor nulo"), "", "", "", caminho);
                }
            }
        }
        catch (Exception ex)
        {
            // Network errors, the 30-second timeout and bodies that are not JSON all end here as
            // one log line.
            BIWebIA.Models.log_gravacoes log_captura = new BIWebIA.Models.log_gravacoes();
            log_captura.urlportal = caminho;
            log_captura.log_texto = "Erro ao processar mensagens: " + ex.Message;
            GravarLog(log_captura);
        }
    }
}
