/*
 * Checks a client's licence status against a new contract server and, when that gives no usable
 * answer, against an older server, then stores the status encrypted with Cifra in the client's
 * config.ini under status_con and logs the check.
 */
using System;
using System.Net.Http;
using Hangfire;
using TelleNo.Architecture.Web.Controllers;
namespace TelleNo.Architecture.Web.Jobs
{
    public class valida_contrato
    {
        [DisableConcurrentExecution(timeoutInSeconds: 1000)]
        public static void valida2(String logincli, String senhacli, String caminho)
        {
            bool sucesso = false;
            BaseController init = new BaseController();
            
            // Primeira chamada: tenta o servidor novo (timeout 4s)
            try
            {
                string URL1 = "https://contratos-novo.example/ContratosRecorrentes/api/contrato?";
                // If logincli is null, EscapeDataString throws, the catch below swallows it, and
                // the fallback runs with an empty login instead.
                string param1 = "param1=" + Uri.EscapeDataString(logincli) + "&param4=valida";
                string underlyingBool = DownloadString(URL1 + param1, 4000, acceptAnyCertificate: false).Trim();
                
                // Only these four trimmed replies count; any other body, an HTTP error or a
                // timeout after 4 seconds leaves sucesso false and sends the check to the
                // fallback.
                if (underlyingBool == "sim" || underlyingBool == "nao" || underlyingBool == "F" || underlyingBool == "U")
                {
                    init.cwrite(caminho + "/config.ini", "status_con", init.Cifra(underlyingBool, ""), caminho);
                    init.grava_log_operacoes("Licenciamento verificado no Portal!", logincli, "", "", "");
                    sucesso = true;
                }
            }
            catch
            {
                // Falha silenciosa — segue para o servidor antigo
            }
            
            // Segunda chamada: fallback para o servidor antigo (timeout 7.5s, aceita qualquer certificado)
            if (!sucesso)
            {
                string URL2 = "https://licencas-antigo.example/biweb/serial.aspx?";
                string param2 = "param1=" + Uri.EscapeDataString(logincli ?? "") + "&param2=" + Uri.EscapeDataString(senhacli ?? "") + "&param3=&param4=valida";
                // This call has no try/catch, so a failure here propagates out of valida2 to the
                // job runner, and whatever body comes back is stored untrimmed and unchecked.
                string underlyingBool2 = DownloadString(URL2 + param2, 7500, acceptAnyCertificate: true);
                init.cwrite(caminho + "/config.ini", "status_con", init.Cifra(underlyingBool2, ""), caminho);
                init.grava_log_operacoes("Licenciamento verificado!", logincli, "", "", "");
            }
        }
        
        /// <summary>
        /// Builds a fresh handler and client per call, both disposed on return, and blocks until
        /// the request ends; GetStringAsync throws for non-success status codes, and the timeout
        /// surfaces as a cancellation exception.
        /// </summary>
        private static string DownloadString(string url, int timeoutMilliseconds, bool acceptAnyCertificate = false)   
        {
            using (var handler = new HttpClientHandler())
            {
                if (acceptAnyCertificate)
                {
                    // ⚠️ ATENÇÃO: Isso aceita QUALQUER certificado HTTPS, incluindo autoassinados
                    // Use apenas quando realmente necessário (ex: servidor antigo com certificado inválido)
                    handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                }
                
                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    return client.GetStringAsync(url).GetAwaiter().GetResult();
                }
            }
        }
    }
}
