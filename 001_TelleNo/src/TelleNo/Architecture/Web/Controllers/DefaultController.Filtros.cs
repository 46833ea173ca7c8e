using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultController : BaseController
    {
        /// <summary>
        /// dt1bi supplies the label texts from its first row, while formd and tpconex are passed
        /// unchanged to every rodafiltro call.
        /// </summary>
        public void addfiltros(DataTable dt1bi, string formd, string tpconex)
        {
            // All four visibility flags start false, so the view shows only the filters whose
            // query returns at least one row.
            ViewBag.ifiltrol = false;
            ViewBag.ifiltrol2 = false;
            ViewBag.ifiltrol3 = false;
            ViewBag.ifiltrol4 = false;

            // A SelectList over an empty string has no items, so the list starts empty.
            var values = new List<SelectListItem>(new SelectList(""));

            // dt is reused for each of the four queries.
            DataTable dt = rodafiltro("", formd, tpconex);
            var mensagemf = "";




            // A null or empty table leaves the list empty, the label unset and the stored default
            // as "".
            if (dt != null) if (dt.Rows.Count > 0)
            {
                // "Filtro:" is used only when dt1bi is null or has no rows; otherwise the label
                // comes from its nomefiltro column.
                ViewBag.tfiltrolText = dt1bi != null ? (dt1bi.Rows.Count > 0 ? snull(dt1bi.Rows[0]["nomefiltro"], "") : "Filtro:") : "Filtro:";
                ViewBag.ifiltrol = true;
                if ((ViewBag.ttfiltro) == true)
                {
                    values.Insert(values.Count(), new SelectListItem { Value = "Todos", Text = "Todos" });
                    mensagemf = "Todos";

                }
                for (var i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    // The single & evaluates both sides but gives the same result as &&.
                    if (i == 0 & mensagemf == "")
                    {
                        mensagemf = dt.Rows[i][0].ToString();
                    }
                    var isselected = (i == 0) && (ViewBag.ttfiltrop == true);
                    // With one column, the value doubles as the text. Otherwise column 0 is the
                    // value and column 1 the text, so the row ("01","North") gives Value "01" and
                    // Text "North".
                    if (dt.Columns.Count == 1)
                    {
                        values.Insert(values.Count(), new SelectListItem { Value = dt.Rows[i][0].ToString(), Text = dt.Rows[i][0].ToString(), Selected = isselected });
                    }
                    else
                    {
                        values.Insert(values.Count(), new SelectListItem { Value = dt.Rows[i][0].ToString(), Text = dt.Rows[i][1].ToString(), Selected = isselected });
                    }
                }
            }
            ViewBag.tfiltrofil = values;
            ContextManager.SetValue("tfiltro", mensagemf);


            // Clearing this keeps the first filter's default from blocking the first-row default
            // of the next filter.
            mensagemf = "";


            var values2 = new List<SelectListItem>(new SelectList(""));

            // The second filter repeats the same steps with the "2" suffix and its own flags,
            // ttfiltro2 and ttfiltro2p.
            dt = rodafiltro("2", formd, tpconex);

            if (dt != null) if (dt.Rows.Count > 0)
            {
                ViewBag.tfiltrol2Text = dt1bi != null ? (dt1bi.Rows.Count > 0 ? snull(dt1bi.Rows[0]["nomefiltro2"], "") : "Filtro:") : "Filtro:";
                ViewBag.ifiltrol2 = true;

                if ((ViewBag.ttfiltro2) == true)
                {
                    values2.Insert(values2.Count(), new SelectListItem { Value = "Todos", Text = "Todos", Selected = false });
                    mensagemf = "Todos";

                }
                for (var i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    if (i == 0 & mensagemf == "")
                    {
                        mensagemf = dt.Rows[i][0].ToString();
                    }
                    var isselected = (i == 0) && (ViewBag.ttfiltro2p == true);
                    if (dt.Columns.Count == 1)
                    {
                        values2.Insert(values2.Count(), new SelectListItem { Value = dt.Rows[i][0].ToString(), Text = dt.Rows[i][0].ToString(), Selected = isselected });
                    }
                    else
                    {
                        values2.Insert(values2.Count(), new SelectListItem { Value = dt.Rows[i][0].ToString(), Text = dt.Rows[i][1].ToString(), Selected = isselected });
                    }



                }
            }
            ViewBag.tfiltro2fil = values2;
            // Stored under its own key, so each filter's default can be read separately.
            ContextManager.SetValue("tfiltro2", mensagemf);

            mensagemf = "";



            var values3 = new List<SelectListItem>(new SelectList(""));

            // The third filter uses the "3" suffix and the nomefiltro3 label column.
            dt = rodafiltro("3", formd, tpconex);

            if (dt != null) if (dt.Rows.Count > 0)
            {
                ViewBag.tfiltrol3Text = dt1bi != null ? (dt1bi.Rows.Count > 0 ? snull(dt1bi.Rows[0]["nomefiltro3"], "") : "Filtro:") : "Filtro:";
                ViewBag.ifiltrol3 = true;
                if ((ViewBag.ttfiltro3) == true)
                {
                    values3.Insert(values3.Count(), new SelectListItem { Value = "Todos", Text = "Todos" });
                    mensagemf = "Todos";

                }
                for (var i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    if (i == 0 & mensagemf == "")
                    {
                        mensagemf = dt.Rows[i][0].ToString();
                    }
                    var isselected = (i == 0) && (ViewBag.ttfiltro3p == true);
                    if (dt.Columns.Count == 1)
                    {
                        values3.Insert(values3.Count(), new SelectListItem { Value = dt.Rows[i][0].ToString(), Text = dt.Rows[i][0].ToString(), Selected = isselected });
                    }
                    else
                    {
                        values3.Insert(values3.Count(), new SelectListItem { Value = dt.Rows[i][0].ToString(), Text = dt.Rows[i][1].ToString(), Selected = isselected });
                    }
                }
            }
            ViewBag.tfiltro3fil = values3;

            ContextManager.SetValue("tfiltro3", mensagemf);

            mensagemf = "";



            var values4 = new List<SelectListItem>(new SelectList(""));

            // The fourth and last filter uses the "4" suffix and the ttfiltro4 and ttfiltro4p
            // flags.
            dt = rodafiltro("4", formd, tpconex);

            if (dt != null) if (dt.Rows.Count > 0)
            {
                ViewBag.tfiltrol4Text = dt1bi != null ? (dt1bi.Rows.Count > 0 ? snull(dt1bi.Rows[0]["nomefiltro4"], "") : "Filtro:") : "Filtro:";
                ViewBag.ifiltrol4 = true;
                if ((ViewBag.ttfiltro4) == true)
                {
                    values4.Insert(values4.Count(), new SelectListItem { Value = "Todos", Text = "Todos" });
                    mensagemf = "Todos";

                }
                for (var i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    if (i == 0 & mensagemf == "")
                    {
                        mensagemf = dt.Rows[i][0].ToString();
                    }
                    var isselected = (i == 0) && (ViewBag.ttfiltro4p == true);
                    if (dt.Columns.Count == 1)
                    {
                        values4.Insert(values4.Count(), new SelectListItem { Value = dt.Rows[i][0].ToString(), Text = dt.Rows[i][0].ToString(), Selected = isselected });
                    }
                    else
                    {
                        values4.Insert(values4.Count(), new SelectListItem { Value = dt.Rows[i][0].ToString(), Text = dt.Rows[i][1].ToString(), Selected = isselected });
                    }



                }
            }
            ViewBag.tfiltro4fil = values4;
            // This overwrites any earlier tfiltro4 value, even with "" when the query returned
            // nothing.
            ContextManager.SetValue("tfiltro4", mensagemf);
        }
    }
}
