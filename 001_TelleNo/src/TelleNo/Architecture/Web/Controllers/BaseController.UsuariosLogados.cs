/*
 * Shared partial controller members for usage tracking, license lookup, theme selection, query
 * cancellation and chart rendering. estat writes one usage row into the statistics database. It
 * then calls ajusta_ativos, which rebuilds the ativos table from the static UsersLogged list under
 * a static lock, so the table mirrors the in-memory list after each recorded event.
 * ApplyColorSchema picks the view theme from the query string, then a per-user ini entry, then an
 * admin ini entry. GraficoService draws a bar chart to a PNG and returns it as Base64 text.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.CSharp.RuntimeBinder;

using System;
using System.Collections.Generic;

using System.Text;


using System.Data;
using System.Data.Common;

using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using Microsoft.AspNetCore.Hosting;
using System.Net.Http;
using System.Net.Mail;
using System.Net;
using Microsoft.VisualBasic;


namespace TelleNo.Architecture.Web.Controllers;


public partial class BaseController : Controller
{

    public static int andam = 0;
    public static int iteracoes = 0;
    public static string sb = "";

    /// <summary>
    /// Static, so one list is shared by every request and controller instance; ajusta_ativos copies
    /// it into the ativos table.
    /// </summary>
    public static List<Userr> UsersLogged = new List<Userr>();
    /// <summary>
    /// Held by ajusta_ativos so two requests cannot interleave their delete-and-reinsert passes.
    /// </summary>
    private static object padlock = new object();
    private static readonly MD5 _md5 = MD5.Create();
    /// <summary>
    /// One entry of UsersLogged; ajusta_ativos writes name, empresa and logado into the login,
    /// empresa and ip columns.
    /// </summary>
    public class Userr
    {
        public string logado = "";
        public string id = "";
        public string name = "";
        public string empresa = "";
        public string tabp = "";
        public string pagina = "";
        public string modulo = "";
    }

    private struct CallContext
    {
        public CancellationToken requestCancellation;
    }

    /// <summary>
    /// Returns "" unless a license file with more than four lines is found; with exactly four lines
    /// the second line is read but nothing is returned from it.
    /// </summary>
    public string pegalogincli()
    {

        string host = Dns.GetHostName().ToString();
        // The host-specific file takes precedence; license.dll is only tried when it is missing.
        string filepath = mpathr() + "//license_" + host + ".dll";
        if (!System.IO.File.Exists(filepath))
        {
            filepath = mpathr() + "//license.dll";
        }

        if (System.IO.File.Exists(filepath))
        {
            string ii = "";
            string rr = "";
            string[] arrLine = System.IO.File.ReadAllLines(filepath, System.Text.Encoding.UTF8);

            if (arrLine.Length >= 4)
            {
                ii = arrLine[1];
                if (arrLine.Length > 4)
                {
                    rr = arrLine[4];
                    // InStr and Mid are 1-based, so for "key = abc" InStr gives 5, Mid from 6
                    // yields " abc" and Trim leaves "abc"; without "=" InStr gives 0 and the whole
                    // line is kept.
                    int k = Strings.InStr(rr, "=");
                    rr = Encrypt(Strings.Trim(Strings.Mid(rr, k + 1)));
                    return rr;
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Records one usage event, storing the current date and time split into day, month, year, hour
    /// and minute, with qt fixed at 1.
    /// </summary>
    public void estat(string txt, string modulo, string login, string ip)
    {

        // Any exception is caught and discarded, so a failed statistics write never reaches the
        // caller.
        try
        {


            string txtcliente = Strings.Trim(ContextManager.GetValue("lempresa"));
            // The non-short-circuit | runs all three checks; any blank value ends the call without
            // writing.
            if (string.IsNullOrEmpty(txtcliente) | string.IsNullOrEmpty(Strings.Trim(modulo)) | string.IsNullOrEmpty(Strings.Trim(login)))
            {
                return;
            }

            string sql = "Insert into estats (empresa, login, modulo, produto, dia, mes, ano, hora, minuto, qt, ip) values ('" + EscaparSql(ContextManager.GetValue("lempresa")) + "','" + EscaparSql(login) + "','" + EscaparSql(modulo) + "','" + EscaparSql(txt) + "','" + System.DateTime.Now.Day.ToString() + "','" + System.DateTime.Now.Month.ToString() + "','" + System.DateTime.Now.Year.ToString() + "','" + System.DateTime.Now.Hour.ToString() + "','" + System.DateTime.Now.Minute.ToString() + "',1,'" + EscaparSql(ip) + "')";

            // A non-empty return is treated as error text and logged; the active list is still
            // rebuilt afterwards.
            string ret = ExecutaSQLScalar(sql, fconexaestat(), "sqlite");
            if (!string.IsNullOrEmpty(ret))
            {
                grava_log("Erro ao inserir estat: ", ret, "", 0);
            }

            ajusta_ativos();

        }
        catch (Exception e)
        {


        }
    }

    /// <summary>
    /// Replaces the whole ativos table with the current UsersLogged entries, one insert each; an
    /// empty list leaves the table empty.
    /// </summary>
    public void ajusta_ativos()
    {

        string txtcliente = Strings.Trim(ContextManager.GetValue("lempresa"));

        lock (padlock)
        {
            // Deleting first removes users no longer in the list; an error here is logged and the
            // inserts still proceed.
            string sql1 = "delete from ativos";
            string ret = ExecutaSQLScalar(sql1, fconexaestat(), "sqlite");
            if (!string.IsNullOrEmpty(ret))
            {
                grava_log("Erro ao inserir estat: ", ret, "", 0);
            }



            string sql = "Insert into ativos (login, empresa, ip) values(";
            foreach (Userr u in BaseController.UsersLogged)
            {

                string sql2 = sql + "'" + EscaparSql(u.name) + "','" + EscaparSql(u.empresa) + "','" + EscaparSql(u.logado) + "')";

                ret = ExecutaSQLScalar(sql2, fconexaestat(), "sqlite");
                if (!string.IsNullOrEmpty(ret))
                {
                    grava_log("Erro ao inserir estat: ", ret, "", 0);
                }

            }
        }

    }

    public void ApplyColorSchema()
    {
        try
        {

            string vcolorscheme = "light"; // tema de cores
            string appath = mpath("") + "/intranet/" + Session("modulo");

            // The per-user key joins module and login, so module m1 and login u1 give m1_u1_skin.
            string colorscheme = read(appath + "/configWeb.ini", Session("modulo") + "_" + Session("login") + "_skin");

            // A colorSchema query value wins over the stored one and is saved back, so it persists
            // for later requests.
            if (!string.IsNullOrEmpty(Request.Query["colorSchema"].ToString()))
            {
                vcolorscheme = Request.Query["colorSchema"].ToString();
                write(appath + "/configWeb.ini", Session("modulo") + "_" + Session("login") + "_skin", vcolorscheme, appath, Session("lempresa"));


                if (Session("adm") == "sim")
                {
                    write(appath + "/configWeb.ini", modulo + "_adm_skin", vcolorscheme, appath, Session("lempresa"));
                }
                colorscheme = vcolorscheme;
            }
            else if (colorscheme != "light" & string.IsNullOrEmpty(colorscheme))
            {
                // Reached only when nothing is stored for the user: admins get "light", others
                // fall back to the module's admin skin.
                if (Session("adm") == "sim")
                {
                    colorscheme = vcolorscheme;
                }
                if (string.IsNullOrEmpty(colorscheme))
                {
                    colorscheme = read(appath + "/configWeb.ini", Session("modulo") + "_adm_skin");
                }
            }

            // A still-empty result, such as a missing admin skin, falls back to "light".
            if (!string.IsNullOrEmpty(colorscheme))
            {
                ViewBag.colorscheme = colorscheme;
            }
            else
            {
                ViewBag.colorscheme = "light";
            }


        }
        catch (Exception e)
        {
            // Read or write failures are logged and the theme drops to "light" instead of failing
            // the view.
            grava_log("Erro thema: ", e.Message, "", 0);
            ViewBag.colorscheme = "light";
        }
    }

    private static readonly object InicializacaoBancosOpcionaisLock = new object();

    private static readonly object EstruturaDashboardWebLock = new object();

    private static readonly object _lock = new object();

    /// <summary>
    /// Ties a database command to the request token so that cancelling the request calls Cancel on
    /// the command; disposing the returned registration detaches the callback.
    /// </summary>
    private static CancellationTokenRegistration RegisterAbortHandler(DbCommand command, ref CallContext callContext)
    {
        // A token that can never be cancelled needs no callback, and the default registration does
        // nothing when disposed.
        if (!callContext.requestCancellation.CanBeCanceled)
            return default;

        return callContext.requestCancellation.Register(() =>
        {
            try
            {
                command.Cancel();
            }
            catch
            {
            }
        });
    }

    public static class GraficoService
    {
        public static string GerarGraficoBase64(Dictionary<string, double> dados, string vlargura)
        {
            if (vlargura == null || vlargura == "")
            {
                vlargura = "1200";
            }
            // Parsed with the invariant culture and truncated toward zero, so "1200.7" gives 1200;
            // the height is fixed at 400.
            int largura = (int)Convert.ToDouble(vlargura, CultureInfo.InvariantCulture);

            int altura = 400;

            using (var surface = new SkiaSharp.SKBitmap(largura, altura))
            using (var canvas = new SkiaSharp.SKCanvas(surface))
            {
                canvas.Clear(SkiaSharp.SKColors.White);

                var paintBarra = new SkiaSharp.SKPaint
                {
                    Color = SkiaSharp.SKColors.SteelBlue,
                    Style = SkiaSharp.SKPaintStyle.Fill
                };

                var paintTexto = new SkiaSharp.SKPaint
                {
                    Color = SkiaSharp.SKColors.Black,
                    TextSize = 24,
                    IsAntialias = true
                };

                // An empty dictionary makes Max throw InvalidOperationException before the
                // division below is reached.
                double maxValor = dados.Values.Max();
                // Each bar takes half a slot: with width 1200 and 3 items, barWidth is 200 and the
                // bars start at x 60, 460 and 860.
                int barWidth = largura / (dados.Count * 2);
                int x = 0;

                foreach (var item in dados)
                {
                    // Heights are relative to the largest value, which fills the 320 pixels left
                    // after 80 are reserved for text; half the maximum gives 160.
                    float barHeight = (float)item.Value / (float)maxValor;
                    float alturaMaxima = altura - 80; // espaço para texto
                    float barHeightScaled = barHeight * alturaMaxima;

                    float xPosition = 60 + x * barWidth * 2; // margem + espaçamento
                    // Bars stand on a baseline 40 pixels above the bottom (y 360), and labels are
                    // drawn at y 390 beneath them.
                    float yPosition = altura - barHeightScaled - 40;

                    canvas.DrawRect(xPosition, yPosition, barWidth, barHeightScaled, paintBarra);
                    canvas.DrawText(item.Key, xPosition, altura - 10, paintTexto);
                    x++;
                }

                using (var image = SkiaSharp.SKImage.FromBitmap(surface))
                using (var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                {
                    return Convert.ToBase64String(encoded.ToArray());
                }
            }
        }
    }
    private string ObterPerfil(System.Data.DataRow row)
    {
        // Reads the perfil column through snull with "" as the fallback and trims surrounding
        // spaces.
        return snull(row["perfil"], "").Trim();
    }
}
