/*
 * Gestao-area controller that renders the calendar view and offers a helper for single-value SQL
 * lookups. The constructor reads the connection string whose name
 * ConnectionStringModel.conntgosext() returns, and getDaoSql passes that string to
 * AlbumTable.GetDataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DevExpress.DataProcessing;
using DevExpress.DataAccess.Sql;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IA.Models.TablesModel;
using DrasaTix.Areas.Gestao.Models;

namespace VelleMex.Areas.Gestao.Controllers
{
    [Area("Gestao")]

    public class CalendarioController : Controller
    {
        string connection;

        public CalendarioController(IConfiguration Configuration)
        {

            connection = Configuration.GetConnectionString(ConnectionStringModel.conntgosext());

        }


        [HttpGet]
        public IActionResult ChamaCalendarioID()
        {

            CalendarioViewModel Calendario = new CalendarioViewModel();

            return View("Calendario", Calendario);

        }


        #region SETUP

        /// <summary>
        /// NonAction keeps MVC routing from exposing this public helper.
        /// </summary>
        [NonAction]
        public string getDaoSql(string DaoQry)
        {

            List<object> iLista = new List<object>();

            using (SqlConnection sqlCon = new SqlConnection(connection))
            {

                try
                {

                    AlbumTable sqlComando = new AlbumTable();

                    DataTable dt = new DataTable();

                    dt = sqlComando.GetDataTable(DaoQry, connection);

                    // Only the first column of each row is kept, and only the first row's value is
                    // returned.
                    foreach (DataRow row in dt.Rows)
                        iLista.Add(row[0]);

                    return iLista[0].ToString();

                }
                catch (Exception e)
                {

                    // An empty result makes iLista[0] throw, so the caller gets the exception
                    // message in place of a value.
                    return e.Message;

                }

            }

        }


        #endregion



    }
}
