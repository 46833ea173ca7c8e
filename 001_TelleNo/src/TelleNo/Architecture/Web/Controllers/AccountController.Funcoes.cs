/*
 * Holds helper routines for the account controller. They read a date string in several formats and
 * cultures, and build a random token of 6 to 16 characters. They also look up a user in the SQLite
 * users table to see whether a non-empty email is stored for them. The last one sets logo size
 * values in ViewBag from config.ini.
 */
using TelleNo.Architecture.Web.Controllers;
using DevExpress.DataAccess.ConnectionParameters;
using Hangfire.Common;
using Hangfire;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class AccountController : BaseController
    {
        #region function

        private static bool TryLerDataValida(string? valor, out DateTime data)
        {
            // The out value is set at the start so that every false return leaves data as default.
            data = default;
            valor = Strings.Trim(valor ?? "");

            if (string.IsNullOrWhiteSpace(valor))
                return false;

            // These exact formats are tried before any culture-based parse, so a day-first string
            // such as dd/MM/yyyy is never read month-first.
            string[] formatosExatos =
            {
                "yyyy-MM-dd",
                "yyyy/MM/dd",
                "dd/MM/yyyy",
                "d/M/yyyy",
                "dd-MM-yyyy",
                "d-M-yyyy"
            };

            if (DateTime.TryParseExact(
                    valor,
                    formatosExatos,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out data))
            {
                // Only the calendar date is kept, and any time part is dropped.
                data = data.Date;
                return true;
            }

            // The cultures are tried in this order and the first one that parses wins, so pt-BR
            // rules come before en-US rules.
            CultureInfo[] culturas =
            {
                new CultureInfo("pt-BR"),
                new CultureInfo("en-US"),
                new CultureInfo("en-GB"),
                new CultureInfo("es-ES"),
                CultureInfo.CurrentCulture,
                CultureInfo.InvariantCulture
            };

            foreach (var cultura in culturas)
            {
                if (DateTime.TryParse(
                        valor,
                        cultura,
                        DateTimeStyles.None,
                        out data))
                {
                    data = data.Date;
                    return true;
                }
            }

            return false;
        }

        public string GenerateToken()
        {
            // The upper bound is exclusive, so the length is from 6 to 16.
            int length = RandomNumberGenerator.GetInt32(6, 17);

            if (length < 6 || length > 16)
                throw new ArgumentOutOfRangeException(nameof(length),
                    "Length must be between 6 and 16.");

            char[] chaux = new char[length];
            for (int i = 0; i < chaux.Length; i++)
            {
                // Each character is picked on its own from the chars array, using the
                // cryptographic generator.
                chaux[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }

            return new string(chaux);
        }

        bool vemail(string login)
        {
            var email = "";
            // Single quotes in the login are doubled, so O'Neil becomes O''Neil inside the SQL
            // literal.
            var esql = "Select * from usuarios where usuario='" + (login ?? "").Replace("'", "''") + "'";
            var tabemail = ExecutaSQLDataTable(esql, fconexaou(), "sqlite", "", "", 0, null);

            if (tabemail != null && tabemail.Rows.Count > 0)
            {
                email = decifrar(snull(tabemail.Rows[0]["email"]));
            }
            // Returns false when no row is found or when the stored email comes out empty.
            if (email == "") return false;
            else return true;
        }
        [NonAction]
        public void setaimagem()
        {
            string lx = Strings.Trim(cread(mpathr() + @"//config.ini", "wlogo"));
            string hx = Strings.Trim(cread(mpathr() + @"//config.ini", "hlogo"));
            // A numeric width takes priority and leaves the height unset. A numeric height is used
            // next, and "75" is the fallback.
            if (Information.IsNumeric(lx)) ViewBag.ilogoWidth = lx; else if (Information.IsNumeric(hx)) ViewBag.ilogoHeight = hx; else ViewBag.ilogoHeight = "75";
            // Any error raised by this comparison is ignored, and the stored value stays as it
            // was.
            try { if (ViewBag.ilogoHeight < 50) ViewBag.ilogoHeight = 50; } catch { }
        }
        #endregion
    }
}
