/*
 * Loads data into DataTables and runs the dashboard delivery endpoints: it runs BigQuery queries,
 * flattens objects into one row through reflection, and reads spreadsheets and delimited text
 * files. Per-user state comes from ContextManager values for login, module and company. Scheduled
 * sends are Hangfire recurring jobs whose ids start with
 * "ExecuteSendIA_{login}_{empresa}_{modulo}_", and the listing and deletion endpoints filter on
 * that prefix. PdfRespostaew either schedules such a job or renders HTML to PDF and sends it at
 * once by e-mail and/or envioWhats. limpa_session and limpamemoria clear the session keys and
 * cache entries tied to the data sources of a dashboard XML file.
 */
using DevExpress.DashboardCommon;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using BIWebIA;
using Google.Apis.Bigquery.v2;
using Google.Apis.Bigquery.v2.Data;
using Hangfire;
using Hangfire.Storage;
using ExcelDataReader;
using iText.Html2pdf;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultDashboardController : DevExpress.DashboardAspNetCore.DashboardController
    {
        /// <summary>
        /// Runs a standard-SQL query and returns every result row in one DataTable. The first Query
        /// call may return before the job finishes. The loop then polls GetQueryResults until the
        /// job is complete and no page token remains. Column types come from the schema, and cells
        /// are matched to columns by position.
        /// </summary>
        public System.Data.DataTable ExecutaQueryBigQuery(BigqueryService service, string projectId, string sql)
        {
            // Monta a requisição de consulta
            var queryRequest = new QueryRequest
            {
                Query = sql,
                UseLegacySql = false
            };

            // The synchronous query call can come back with JobComplete false and no rows. In that
            // case nothing is added here, and the loop below keeps polling.
            var response = service.Jobs.Query(queryRequest, projectId).Execute();
            List<TableRow> rows = new List<TableRow>();
            TableSchema schema = response.Schema;
            // JobComplete is a nullable bool, so a null value counts as not complete.
            bool completo = response.JobComplete == true;
            string pageToken = response.PageToken;
            if (completo && response.Rows != null)
            {
                rows.AddRange(response.Rows);
            }
            // The page token only changes once a complete page has arrived, so an unfinished job
            // re-polls the same page. Example: a complete first response with token "t1" adds page
            // one, the loop fetches page two, the token comes back empty, and the loop ends.
            while (!completo || !string.IsNullOrEmpty(pageToken))
            {
                var getRequest = service.Jobs.GetQueryResults(projectId, response.JobReference.JobId);
                // The job's own location is passed so the results lookup targets the region where
                // the job ran.
                getRequest.Location = response.JobReference.Location;
                getRequest.PageToken = pageToken;
                var pagina = getRequest.Execute();
                completo = pagina.JobComplete == true;
                if (completo)
                {
                    // The schema is taken from the complete page, because an unfinished first
                    // response may not carry one.
                    schema = pagina.Schema;
                    if (pagina.Rows != null)
                    {
                        rows.AddRange(pagina.Rows);
                    }
                    pageToken = pagina.PageToken;
                }
            }
            System.Data.DataTable resultado = new System.Data.DataTable();

            // Criar colunas com tipos corretos
            foreach (var field in schema.Fields)
            {
                Type columnType;
                // Type names are compared in lower case, so both the legacy names (INTEGER, FLOAT,
                // BOOLEAN) and the standard ones (INT64, FLOAT64, BOOL) map to the same CLR types.
                // Any type not listed becomes a string column.
                switch (field.Type.ToLower())
                {
                    case "string":
                        columnType = typeof(string);
                        break;
                    case "integer":
                        columnType = typeof(long);
                        break;
                    case "int64":
                        columnType = typeof(long);
                        break;
                    case "float":
                        columnType = typeof(double);
                        break;
                    case "float64":
                        columnType = typeof(double);
                        break;
                    case "boolean":
                        columnType = typeof(bool);
                        break;
                    case "bool":
                        columnType = typeof(bool);
                        break;
                    case "timestamp":
                        columnType = typeof(DateTime);
                        break;
                    case "date":
                        columnType = typeof(DateTime);
                        break;
                    case "datetime":
                        columnType = typeof(DateTime);
                        break;
                    case "time":
                        columnType = typeof(TimeSpan);
                        break;
                    default:
                        columnType = typeof(string);
                        break;
                }

                resultado.Columns.Add(field.Name, columnType);
            }

            if (rows != null)
            {
                foreach (var row in rows)
                {
                    // Cells come in schema order, so index i addresses both the column and
                    // schema.Fields[i].
                    var cells = row.F.ToArray();
                    System.Data.DataRow dataRow = resultado.NewRow();
                    for (int i = 0; i < cells.Length; i++)
                    {
                        object value = cells[i].V;
                        // A BigQuery NULL arrives as a null V and is stored as DBNull, so typed
                        // columns accept it.
                        if (value == null)
                        {
                            dataRow[i] = DBNull.Value;
                        }
                        else
                        {
                            Type colType = resultado.Columns[i].DataType;
                            if (schema.Fields[i].Type.ToLower() == "timestamp")
                            {
                                // TIMESTAMP cells arrive as text seconds since the Unix epoch,
                                // possibly with a fraction or an exponent, which
                                // NumberStyles.Float accepts. The invariant culture keeps '.' as
                                // the decimal mark whatever the server culture. Example:
                                // "1700000000.5" gives 1700000000500 ms, which becomes a UTC
                                // DateTime; digits below one millisecond are cut off by the cast
                                // to long.
                                decimal segundos = decimal.Parse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
                                dataRow[i] = DateTimeOffset.FromUnixTimeMilliseconds((long)(segundos * 1000)).UtcDateTime;
                            }
                            else if (colType == typeof(TimeSpan))
                            {
                                // TIME cells are text such as "13:45:30" or "13:45:30.25", which
                                // TimeSpan.Parse reads directly.
                                dataRow[i] = TimeSpan.Parse(value.ToString(), CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                // All other cells are text converted to the column type with the
                                // current thread culture, for example "42" to long or "true" to
                                // bool. A value that does not convert throws out of the method.
                                dataRow[i] = Convert.ChangeType(value, colType);
                            }
                        }
                    }
                    resultado.Rows.Add(dataRow);
                }
            }

            return resultado;
        }



        /// <summary>
        /// Writes the public properties of obj into fieldsrow and adds any missing columns to
        /// fieldstable on the way. A property whose type name contains "MyBI" is treated as a
        /// collection: each item's properties go to addrowpoint under the item's type name. Every
        /// other property becomes a column named node + "/" + name, or "records/" + name when node
        /// is empty. An error on one property skips only that property.
        /// </summary>
        public static System.Data.DataRow adiciona_row_point(System.Data.DataRow fieldsrow, string node, object obj, System.Data.DataTable fieldstable, int tot)
        {

            Type t = obj.GetType();
            PropertyInfo[] props = t.GetProperties();


            foreach (var prop in props)
            {
                try
                {
                    if (prop.PropertyType.FullName.Contains("MyBI"))
                    {
                        object categories = prop.GetValue(obj);
                        if (categories != null)
                        {
                            // If the property value is not enumerable, this cast throws and the
                            // outer catch skips the property.
                            foreach (var item in (IEnumerable)categories)
                            {
                                Type tpcat = item.GetType();
                                PropertyInfo[] propscat = tpcat.GetProperties();
                                foreach (var propcat in propscat)
                                {
                                    //coloca campo
                                    string np = propcat.Name;
                                    Type tp = propcat.PropertyType;
                                    object vp = propcat.GetValue(item, null);
                                    addrowpoint(np, tp, vp, fieldsrow, fieldstable, tpcat.Name);
                                }
                            }
                        }
                        tot = tot + 1;
                    }
                    else
                    {

                        // Column names are prefixed by the node. Example: with node "" the
                        // property Id goes to "records/Id", and with node "pedido" it goes to
                        // "pedido/Id".
                        string barra = "";
                        if (!string.IsNullOrEmpty(node))
                        {
                            barra = "/";
                        }
                        else
                        {
                            barra = "records/";
                        }
                        // A column is added only the first time a name appears. Later calls with
                        // the same node and property reuse it and keep its first type.
                        if (!fieldstable.Columns.Contains(node + barra + prop.Name))
                        {
                            Type tp = prop.PropertyType;
                            Type t0 = typeof(string);

                            // Nullable types are recognised by text in the lowercased full name,
                            // and each later match overrides an earlier one. Nullable<Int32>
                            // contains "int" and gets int, and Nullable<DateTime> contains "date"
                            // and gets DateTime. Any other nullable, such as Nullable<decimal>,
                            // stays string. Non-nullable properties keep their own type.
                            if (Strings.InStr(Strings.LCase(tp.FullName), "nullable") > 0)
                            {
                                if (Strings.InStr(Strings.LCase(tp.FullName), "int") > 0)
                                {
                                    t0 = typeof(int);
                                }
                                if (Strings.InStr(Strings.LCase(tp.FullName), "date") > 0)
                                {
                                    t0 = typeof(DateTime);
                                }

                                if (Strings.InStr(Strings.LCase(tp.FullName), "double") > 0)
                                {
                                    t0 = typeof(double);
                                }

                            }
                            else
                            {
                                t0 = tp;
                            }
                            fieldstable.Columns.Add(node + barra + prop.Name, t0);
                        }
                        try
                        {
                            object resultado = prop.GetValue(obj);
                            // The value is written as its ToString text, and the column's DataType
                            // converts it. A failed conversion is swallowed and leaves the cell as
                            // it was.
                            if ((resultado != null) & (resultado != System.DBNull.Value))
                            {
                                fieldsrow[node + barra + prop.Name] = resultado.ToString();
                            }

                        }
                        catch (Exception)
                        {
                        }

                    }
                }
                catch (Exception)
                {


                }

            }

            return fieldsrow;
        }

        /// <summary>
        /// Adds or reuses the column node + "/" + np, choosing its type with the same nullable
        /// rules as adiciona_row_point, then stores vp without turning it into text. Errors from
        /// adding the column or from storing the value are swallowed, so a bad value leaves that
        /// cell unchanged. DBNull values are not written.
        /// </summary>
        public static void addrowpoint(string np, Type tp, object vp, System.Data.DataRow fieldsrow, System.Data.DataTable fieldstable, string node)
        {
            string barra = "/";

            if (!fieldstable.Columns.Contains(node + barra + np))
            {
                Type t0 = typeof(string);

                if (Strings.InStr(Strings.LCase(tp.FullName), "nullable") > 0)
                {

                    if (Strings.InStr(Strings.LCase(tp.FullName), "int") > 0)
                    {
                        t0 = typeof(int);
                    }
                    if (Strings.InStr(Strings.LCase(tp.FullName), "date") > 0)
                    {
                        t0 = typeof(DateTime);
                    }

                    if (Strings.InStr(Strings.LCase(tp.FullName), "double") > 0)
                    {
                        t0 = typeof(double);
                    }


                }
                else
                {
                    t0 = tp;
                }

                try
                {
                    fieldstable.Columns.Add(node + barra + np, t0);
                }
                catch (Exception)
                {

                }
            }

            try
            {
                if (!(vp is DBNull))
                {
                    fieldsrow[node + barra + np] = vp;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Reads a workbook and returns the sheet named plan, using the first row of each sheet as
        /// column names. Any exception is logged through grava_log and gives null. A sheet name
        /// that does not exist also gives null, from the DataTableCollection indexer.
        /// </summary>
        public System.Data.DataTable exceltodatatable(string filePath, string plan)
        {



            BaseController b = new BaseController();

            try
            {

                // Registering the code-pages provider lets ExcelDataReader decode the legacy
                // encodings used by older .xls files; it is called on every load.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                // The file is opened read-only with FileShare.ReadWrite, so a workbook still open
                // in another process can be read.
                using (var stream = System.IO.File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var reader = ExcelReaderFactory.CreateReader(stream))
                    {
                        // AsDataSet loads the whole workbook into memory, so the returned table
                        // stays valid after the reader and stream are disposed.
                        DataSet excelDataSet = reader.AsDataSet(new ExcelDataSetConfiguration()
                        {
                            ConfigureDataTable = _ => new ExcelDataTableConfiguration()
                            {
                                UseHeaderRow = true

                            }
                        });

                        System.Data.DataTable pagina = excelDataSet.Tables[plan];

                        return pagina;

                    }



                }



            }
            catch (Exception ex)
            {
                b.grava_log("erro exceltodatatable", ex.Message, "", 1);
            }
            return null;


        }


        /// <summary>
        /// Splits a text file into lines and each line into fields. linhainicial is the 1-based
        /// line that holds the header, or the first data row when header is false. A missing file
        /// throws FileNotFoundException.
        /// </summary>
        public System.Data.DataTable LoadTextFromFileToDataTable(string path, string delimitter, bool header, int linhainicial)
        {
            string text = string.Empty;
            System.Data.DataTable dataTable = new System.Data.DataTable();

            if (System.IO.File.Exists(path))
                text = System.IO.File.ReadAllText(path);
            else
                throw new FileNotFoundException("Could not find the file at " + path, path);

            // Lines are split on the server's Environment.NewLine, so rows only separate when the
            // file uses that line ending. A trailing newline leaves a final empty line, which
            // becomes a row with one empty field.
            var lines = text.Split(System.Environment.NewLine);

            // The column count is the number of fields on line linhainicial. With header false the
            // columns are named column1, column2 and so on. A linhainicial below 1 throws an index
            // error.
            for (int i = 0; i <= lines[linhainicial - 1].Split(delimitter).Length - 1; i++)
            {
                var columnName = lines[linhainicial - 1].Split(delimitter)[i];
                dataTable.Columns.Add(header ? columnName : $"column{i + 1}");
            }


            // Data starts on the line after the header, or on the header line itself when there is
            // none. Example: linhainicial 3 with header true uses lines[2] for names and reads
            // data from lines[3].
            for (int ii = (header ? linhainicial : linhainicial - 1); ii <= lines.Length - 1; ii++)
            {
                System.Data.DataRow row = dataTable.NewRow();
                // A row with fewer fields than columns leaves the rest empty, and a row with more
                // throws the exception below.
                for (int i = 0; i <= lines[ii].Split(delimitter).Length - 1; i++)
                {
                    if (i <= dataTable.Columns.Count - 1)
                    {
                        row[i] = lines[ii].Split(delimitter)[i];
                    }
                    else
                    {
                        throw new Exception($"The number of columns on row {ii + (!header ? 1 : 0)} is greater than the amount of columns in the {(header ? "header." : "first row.")}");
                    }
                }

                dataTable.Rows.Add(row);

            }
            return dataTable;
        }

        /// <summary>
        /// Loads the named object data through le_objetos using the session company, login and
        /// refresh flag. It then clears "atualizar", so a requested refresh applies to this one
        /// load.
        /// </summary>
        public System.Data.DataTable le_object(string nome, string templ, string dashid)
        {
            BaseController b = new BaseController();

            System.Data.DataTable ds = le_objetos(nome, templ, b.Session("lempresa"), this.modulo, b.Session("login"), dashid, b.Session("atualizar"));
            ContextManager.SetValue("atualizar", "");
            return ds;
        }

        /// <summary>
        /// Clears the per-user cache markers for the dashboard whose id is in the session. It loads
        /// that dashboard's XML from the working directory and, for each data source, blanks the
        /// session key "login_modulo_name" for SQL sources or removes the memory-cache entry with
        /// that key for object sources. Any exception is swallowed, so a missing or bad file just
        /// leaves the cache as it is.
        /// </summary>
        public void limpa_session(Microsoft.AspNetCore.Http.IHttpContextAccessor contextAccessorI)
        {
            try
            {
                ContextManager.SetValue("nn", "");
                ContextManager.SetValue("dsto", "");
                _cache.Remove("cacheKey");
                // The key has the form "login_modulo_lempresa_cache", so each user, module and
                // company combination has its own entry.
                string key = ContextManager.GetValue("login") + "_" + ContextManager.GetValue("modulo") + "_" + ContextManager.GetValue("lempresa") + "_" + "cache";
                ContextManager.SetValue(key, "");

                ContextManager.SetValue(ContextManager.GetValue("login") + "_" + ContextManager.GetValue("modulo") + "_" + ContextManager.GetValue("lempresa") + "_" + "entrou", "");
                string path = System.IO.Directory.GetCurrentDirectory() + "/" + ContextManager.GetValue("lempresa") + "/intranet/" + ContextManager.GetValue("modulo") + "/DashboardWeb/" + ContextManager.GetValue("dashboardid") + ".xml";
                if (System.IO.File.Exists(path))
                {
                    Dashboard d1 = new Dashboard();
                    d1.LoadFromXml(path);

                    foreach (var ds in d1.DataSources)
                    {
                        if (ds is DevExpress.DashboardCommon.DashboardSqlDataSource)
                        {
                            DevExpress.DashboardCommon.DashboardSqlDataSource pod_ = ds as DevExpress.DashboardCommon.DashboardSqlDataSource;
                            ContextManager.SetValue(ContextManager.GetValue("login") + "_" + ContextManager.GetValue("modulo") + "_" + pod_.Name, "");
                        }
                        else if (ds is DevExpress.DashboardCommon.DashboardObjectDataSource)
                        {
                            DevExpress.DashboardCommon.DashboardObjectDataSource ddo = ds as DevExpress.DashboardCommon.DashboardObjectDataSource;
                            string name = ContextManager.GetValue("login") + "_" + ContextManager.GetValue("modulo") + "_" + ddo.Name;
                            _cache.Remove(name);
                        }
                    }
                }

            }
            catch (Exception)
            {

            }
        }








        /// <summary>
        /// Deletes a recurring job only when its id starts with the current session's prefix, so a
        /// user cannot remove another user's schedule. An empty or foreign id returns success
        /// false.
        /// </summary>
        [HttpPost]
        public IActionResult ExcluirAgendamento(string jobId)
        {
            string empresa = ContextManager.GetValue("lempresa");
            string login = ContextManager.GetValue("login");
            string modulo = ContextManager.GetValue("modulo");
            var prefix = $"ExecuteSendIA_{login}_{empresa}_{modulo}_";
            if (string.IsNullOrEmpty(jobId) || !jobId.StartsWith(prefix, StringComparison.Ordinal))
            {
                return Json(new { success = false });
            }
            RecurringJob.RemoveIfExists(jobId);
            return Json(new { success = true });
        }

        /// <summary>
        /// The login, empresa and modulo arguments are overwritten with session values before
        /// filtering, so the result only holds jobs under the caller's own prefix.
        /// </summary>
        [HttpGet]
        public IActionResult ListarAgendamentos(string login, string empresa, string modulo, string tipo, string dashboardId)
        {
            empresa = ContextManager.GetValue("lempresa");
            login = ContextManager.GetValue("login");
            modulo = ContextManager.GetValue("modulo");
            using (var connection = JobStorage.Current.GetConnection())
            {
                var recurringJobs = connection.GetRecurringJobs();

                var prefix = $"ExecuteSendIA_{login}_{empresa}_{modulo}_";
                var relevantJobs = recurringJobs
                    .Where(j => j.Id.StartsWith(prefix))
                    .Select(j => new
                    {
                        jobId = j.Id,
                        cron = j.Cron,
                        nextExecution = j.NextExecution
                    })
                    .ToList();

                // Each entry carries the job id, its cron expression and the next run time
                // Hangfire has stored.
                return Json(relevantJobs);
            }
        }

        /// <summary>
        /// Handles a send request in one of three modes, checked in this order. If ewhorario is
        /// set, it schedules a daily job. If ewintervalo is set, it schedules a job every N hours.
        /// Otherwise it renders req.Html to PDF now and sends it by e-mail to ewemail and/or
        /// through envioWhats to ewwhats. The e-mail goes out first, and an e-mail failure returns
        /// before the messaging step.
        /// </summary>
        [HttpPost]
        public IActionResult PdfRespostaew([FromBody] HtmlPdfRequest req)
        {
            string empresa = ContextManager.GetValue("lempresa");
            string login = ContextManager.GetValue("login");
            string usuarios = req.ewemail;
            string whats = req.ewwhats;
            string superior = "";
            string corpo = req.body1;
            string subject1 = req.subject1;

            if (!string.IsNullOrEmpty(req.ewhorario))
            {
                // The id ends with tipo and dashboard id, so a new schedule for the same dashboard
                // and type replaces the previous one.
                string jobId = "ExecuteSendIA_" + login + "_" + empresa + "_" + this.modulo + "_" + req.tipo + "_" + req.dashboardcurrentid;
                RecurringJob.RemoveIfExists(jobId);
                // ewhorario must be "HH:mm". Example: "07:30" gives hora 7 and minuto 30, and
                // Cron.Daily(7, 30) runs at 07:30 server local time. Text without a colon or
                // digits throws here.
                int hora = int.Parse(req.ewhorario.ToString().Split(":")[0]);
                int minuto = int.Parse(req.ewhorario.ToString().Split(":")[1]);
                var emailDashboardJob = new EmailDashboardJob();
                // Hangfire stores the method and the current argument values, and builds its own
                // EmailDashboardJob instance when the job runs. Later changes to the session do
                // not affect the job.
                RecurringJob.AddOrUpdate(
                        jobId,
                         () => emailDashboardJob.ExecuteSendEmailDashboard(empresa, this.modulo, whats, "", req.tipo, subject1, corpo, usuarios, req.dashboardcurrentid, superior, req.pergunta, ""),
                        Cron.Daily(hora, minuto),
       new RecurringJobOptions
       {
           TimeZone = TimeZoneInfo.Local // Usa o fuso horário local do servidor
       }
                );
                return Json(new { success = true });
            }
            else
            if (!string.IsNullOrEmpty(req.ewintervalo))
            {
                string jobId = "ExecuteSendIA_" + login + "_" + empresa + "_" + this.modulo + "_" + req.tipo + "_" + req.dashboardcurrentid;
                var recurringJobOptions = new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local // Usa o fuso horário local do servidor
                };
                var emailDashboardJob = new EmailDashboardJob();

                RecurringJob.AddOrUpdate(
                     jobId,
                     () => emailDashboardJob.ExecuteSendEmailDashboard(empresa, this.modulo, whats, "", req.tipo, subject1, corpo, usuarios, req.dashboardcurrentid, superior, req.pergunta, ""),
                    $"0 */{int.Parse(req.ewintervalo)} * * *",   // Executa a cada X horas
                    recurringJobOptions
                );

                return Json(new { success = true });
            }
            else
            {
                using (var ms = new MemoryStream())
                {


                    // 1) Configurar writer e documento
                    var writer = new PdfWriter(ms);
                    var pdfDoc = new PdfDocument(writer);
                    // The page size must be set before conversion so every page is rendered on A4.
                    pdfDoc.SetDefaultPageSize(PageSize.A4);

                    // 2) Converter HTML para PDF no stream
                    HtmlConverter.ConvertToPdf(WrapHtml(req.Html), pdfDoc, new ConverterProperties());

                    // Closing the document writes the PDF trailer. ToArray still works on a
                    // MemoryStream after it is closed.
                    pdfDoc.Close();

                    // 3) Retornar arquivo
                    var bytes = ms.ToArray();




                    string fileName = "analise.pdf";


                    // The attachment reads from its own stream over the finished bytes, not from
                    // the closed ms.
                    System.Net.Mail.Attachment attachmentIA = new System.Net.Mail.Attachment(new MemoryStream(bytes), fileName, "application/pdf");

                    BaseController b = new BaseController();
                    if (usuarios != "")
                    {

                        // The SMTP login and port are read as plain text from config.ini, while
                        // the password and server are stored enciphered and go through decifrar.
                        string correiolocal = Strings.Trim(b.cread(b.mpathr() + "/config.ini", "elogin", "", 0));
                        string senhalocal = b.decifrar(Strings.Trim(b.cread(b.mpathr() + "/config.ini", "esenha", "", 0)), false, false, "");
                        string smtp = b.decifrar(b.cread(b.mpathr() + "/config.ini", "eservidor", "", 0), false, false, "");
                        string port = b.cread(b.mpathr() + "/config.ini", "eporta", "", 0);



                        // If any of login, server, port or subject is blank, the request fails
                        // before any message is built.
                        if ((string.IsNullOrEmpty(Strings.Trim(correiolocal))) | (string.IsNullOrEmpty(Strings.Trim(smtp))) | (string.IsNullOrEmpty(Strings.Trim(port))) | (string.IsNullOrEmpty(Strings.Trim(subject1))))
                        {
                            return Json(new { success = false, message = "E-mail, Servidor, Porta ou Assunto não foram informados. Verifique e tente novamente!" });
                        }

                        try
                        {
                            string remetente = correiolocal;
                            MailAddressCollection cc = new MailAddressCollection();
                            string titulo = subject1;

                            MailMessage message = new MailMessage();
                            message.From = new MailAddress(remetente);
                            foreach (string element in usuarios.Split(";"))
                            {
                                if (element != null)
                                {
                                    if (!(string.IsNullOrEmpty(element)))
                                    {
                                        message.To.Add(element);
                                    }

                                }

                            }

                            message.Body = corpo;
                            message.Subject = subject1;
                            message.IsBodyHtml = true;
                            message.Priority = MailPriority.Normal;
                            string resBody = @$"
<table width='100%' cellpadding='0' cellspacing='0' border='0'
       style='background-color:#f2f4f7; padding:24px;'>
  <tr>
    <td align='center'>

      <!-- CONTAINER PRINCIPAL -->
      <table width='960' cellpadding='0' cellspacing='0' border='0'
             style='background:#ffffff;
                    padding:32px;
                    font-family:Arial, Helvetica, sans-serif;
                    font-size:16px;
                    line-height:1.6;
                    color:#1f2937;'>

        <tr>
          <td>

            <!-- TEXTO PRINCIPAL -->
            <div style='margin-bottom:24px;'>
              {corpo}
            </div>

            <!-- IMAGEM (FIXA E CONSISTENTE NO GMAIL) -->
            <table align='center' width='900' cellpadding='0' cellspacing='0' border='0'
                   style='margin:0 auto 24px auto;'>
              <tr>
                <td align='center'>
                  <img src='cid:companylogo'
                       width='900'
                       style='display:block;
                              width:900px;
                              max-width:900px;
                              height:auto;
                              border:0;' />
                </td>
              </tr>
            </table>

            <!-- DIVISOR -->
            <hr style='border:none;
                       border-top:1px solid #e5e7eb;
                       margin:24px 0;' />

            <!-- TEXTO FINAL -->
            <p style='margin:0;'>
              Consulte o PDF em anexo.
            </p>

          </td>
        </tr>

      </table>

    </td>
  </tr>
</table>
";
                            AlternateView avBody = AlternateView.CreateAlternateViewFromString(resBody, null, "text/html");

                            message.Attachments.Add(attachmentIA);

                            string opcao = smtp;

                            if (!(string.IsNullOrEmpty(Strings.Trim(opcao))))
                            {
                                // Both settings are process-wide in ServicePointManager, so they
                                // also apply to other outgoing connections from this process.
                                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                System.Net.ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

                                System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(smtp);
                                System.Net.NetworkCredential SMTPUserInfo = new System.Net.NetworkCredential(correiolocal, senhalocal);

                                smtpClient.UseDefaultCredentials = false;

                                smtpClient.Port = int.Parse(port);

                                smtpClient.Credentials = SMTPUserInfo;

                                // SSL is enabled only when the config value is exactly "true"
                                // after trimming.
                                if (Strings.Trim(b.cread(b.mpathr() + "/config.ini", "ssl", "", 0)) == "true")
                                {
                                    smtpClient.EnableSsl = true;
                                }

                                smtpClient.Send(message);
                                smtpClient.Dispose();
                                smtpClient = null;
                            }


                        }
                        catch (Exception ex)
                        {
                            return Json(new { success = false, message = ex.Message });
                        }


                    }

                    // The PDF is sent as a base64 data URI. The token starts from config.ini
                    // "tokenfree" with owner "geral". A company row whose tokenfree deciphers to
                    // non-empty text replaces both the token and the owner, and the same row
                    // supplies the session id.
                    if (whats != "")
                    {
                        string base64String = Convert.ToBase64String(bytes);
                        string url_file = "data:application/pdf;base64," + base64String;
                        string url_imagem = Strings.Trim(b.decifrar(b.cread(b.mpathr() + "/config.ini", "whatsappapiurl", "", 0), false, false, ""));

                        envioWhats e = new envioWhats();
                        string owner = "geral";
                        string sessionId = ""; // Session Key AvisaApi
                        string token = snull(b.cread("config.ini", "tokenfree", "", 0), "");
                        // Single quotes in the company name are doubled so the value stays inside
                        // the SQL string literal.
                        System.Data.DataTable cliente_atual = b.ExecutaSQLDataTable("Select * from empresas where empresa='" + (empresa ?? "").Replace("'", "''") + "'", b.fconexaoemp(), "sqlite", "", "", 0, null, "", false);
                        if (cliente_atual != null)
                        {
                            if (cliente_atual.Rows.Count > 0)
                            {
                                var tmp = b.decifrar(snull(cliente_atual.Rows[0]["tokenfree"], ""), false, false, "");
                                if (!string.IsNullOrEmpty(tmp))
                                {
                                    token = tmp;
                                    owner = empresa;
                                }
                                sessionId = b.decifrar(snull(cliente_atual.Rows[0]["whatsappInstanciaKey"], ""), false, false, ""); // Session Key AvisaApi
                            }
                        }




                        if (url_imagem.IndexOf("z-api") >= 0)
                        {
                            url_imagem = url_imagem + "/token/" + sessionId;
                        }

                        // The async send is waited on synchronously. Any non-empty reply is
                        // returned to the client as the failure message.
                        string resposta = e.enviawhats(whats, corpo, url_imagem, false, sessionId, token, owner, empresa, url_file).GetAwaiter().GetResult();
                        if (resposta != "")
                        {
                            return Json(new { success = false, message = resposta });
                        }



                    }


                    return Json(new { success = true });

                }

            }
        }



        /// <summary>
        /// Renders the posted HTML to an A4 PDF in memory and returns it as the download
        /// "iaBI.pdf". Nothing is sent or scheduled.
        /// </summary>
        [HttpPost]
        public IActionResult PdfResposta([FromBody] HtmlPdfRequest req)
        {
            // 1) Prepare memory stream
            using (var ms = new MemoryStream())
            {
                // 2) Configurar writer e documento
                var writer = new PdfWriter(ms);
                var pdfDoc = new PdfDocument(writer);
                pdfDoc.SetDefaultPageSize(PageSize.A4);

                // 3) Converter HTML para PDF no stream
                HtmlConverter.ConvertToPdf(WrapHtml(req.Html), pdfDoc, new ConverterProperties());

                pdfDoc.Close();

                // 4) Retornar arquivo
                byte[] bytes = ms.ToArray();
                return this.File(bytes, "application/pdf", "iaBI.pdf");
            }
        }

        /// <summary>
        /// Puts the HTML fragment verbatim inside a full UTF-8 page with an 11px Arial body. Text
        /// in pre blocks wraps so long lines stay inside the page width.
        /// </summary>
        private string WrapHtml(string body)
        {
            // CSS compacto para tabelas
            return @"
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
    body {
        font-family: Arial, Helvetica, sans-serif;
        font-size: 11px;
    }
    pre {
        white-space: pre-wrap;
        word-wrap: break-word;
    }
</style>
</head>
<body>
" + body + @"
</body>
</html>";
        }


        /// <summary>
        /// Does the same clearing as limpa_session, but the dashboard folder comes from the request
        /// and the dashboard id is stored in the session as "dashid". Keys for SQL sources are set
        /// to null here, not blanked. Nothing is caught, so an error from LoadFromXml reaches the
        /// caller. The method returns null.
        /// </summary>
        [HttpPost]
        public string limpamemoria([FromBody] Prop dados)
        {
            ContextManager.SetValue("nn", "");
            ContextManager.SetValue("dsto", "");
            _cache.Remove("cacheKey");
            string key = ContextManager.GetValue("login") + "_" + ContextManager.GetValue("modulo") + "_" + ContextManager.GetValue("lempresa") + "_" + "cache";
            ContextManager.SetValue(key, "");
            ContextManager.SetValue(ContextManager.GetValue("login") + "_" + ContextManager.GetValue("modulo") + "_" + ContextManager.GetValue("lempresa") + "_" + "entrou", "");

            string path = dados.pathd + "/intranet/" + dados.modulo + "/DashboardWeb";
            string dashid = dados.dashboardcurrentid;
            ContextManager.SetValue("dashid", dashid);
            path = path + "/" + dashid + ".xml";

            Dashboard d1 = new Dashboard();

            if (System.IO.File.Exists(path))
            {
                d1.LoadFromXml(path);
                foreach (var ds in d1.DataSources)
                {
                    if (ds is DashboardSqlDataSource)
                    {
                        DashboardSqlDataSource pod_ = (DashboardSqlDataSource)ds;
                        ContextManager.SetValue(ContextManager.GetValue("login") + "_" + ContextManager.GetValue("modulo") + "_" + pod_.Name, null);
                    }
                    else if (ds is DashboardObjectDataSource)
                    {
                        DevExpress.DashboardCommon.DashboardObjectDataSource ddo = ds as DevExpress.DashboardCommon.DashboardObjectDataSource;
                        string name = ContextManager.GetValue("login") + "_" + ContextManager.GetValue("modulo") + "_" + ddo.Name;
                        _cache.Remove(name);
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// WriteTo copies the whole buffer whatever the stream's Position, and File.Create
        /// overwrites an existing file.
        /// </summary>
        private void SaveFile(MemoryStream stream, string path)
        {
            FileStream outStream = System.IO.File.Create(path);
            stream.WriteTo(outStream);
            outStream.Close();
        }

        /// <summary>
        /// Returns true only when the platform found no SSL policy errors, so a certificate is
        /// accepted exactly when the default check would accept it.
        /// </summary>
        public bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }




    }


}
