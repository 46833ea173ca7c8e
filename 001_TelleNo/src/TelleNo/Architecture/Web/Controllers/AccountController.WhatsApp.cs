/*
 * Posts a message to each comma-separated phone number through an HTTP API whose base URL is read
 * from config.ini, logs each send answered with OK, and logs any exception instead of rethrowing
 * it.
 */
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using RestSharp;
using System;
using System.Data.OleDb;
using System.DirectoryServices;
using System.Security.Cryptography;
using System.Xml.XPath;

namespace TelleNo.Architecture.Web.Controllers;

public partial class AccountController : BaseController
{
    void SendAnyMessage(string whatsapp, string message, string login, string empresa)
    {
        try
        {
            string whatsappapiurl = Strings.Trim(decifrar(cread(mpathr() + "/config.ini", "whatsappapiurl", "", 0)));
            // Nothing is sent if the number list or the configured URL is empty.
            if (!string.IsNullOrEmpty(whatsapp)
                && !string.IsNullOrEmpty(whatsappapiurl))
            {
                string[] whatsapps = whatsapp.Split(",");
                for (int i = 0; i < whatsapps.Length; i++)
                {
                    whatsapp = whatsapps[i];
                    // For example, "(11) 9876-5432" becomes "1198765432".
                    whatsapp = whatsapp.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "");
                    var client = new RestClient(new Uri(whatsappapiurl + "/send-message"));
                    var request = new RestRequest();
                    request.Method = Method.Post;
                    request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                    // Every number gets the "55" prefix, so "1198765432" is sent as
                    // "551198765432".
                    request.AddParameter("number", "55" + whatsapp);
                    request.AddParameter("message", message);
                    RestResponse<string> response = client.Execute<string>(request);
                    // Sends with any other status description are not logged.
                    if (response.StatusDescription == "OK")
                    {
                        grava_logw(login, empresa, whatsapp, message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The loop reassigns whatsapp, so this logs the number whose send failed. The error
            // text takes the login's place, and later numbers are not tried.
            grava_logw("Erro ao enviar whats: " + ex.Message, empresa, whatsapp, message);
        }

    }
}
