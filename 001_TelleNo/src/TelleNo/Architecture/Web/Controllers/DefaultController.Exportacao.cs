/*
 * Serves a controller's scenario, export and spreadsheet-rendering endpoints, plus static helpers
 * that clean up summary formulas and find field definitions in JSON arrays. Most endpoints read
 * the company, module and login from ContextManager or Session, and work under the temp folder
 * below mpathr(). btnexportar stages a project under temp/<name>, writes a zip to temp/<name>.zip
 * and returns its absolute path. GetFile later serves temp/<session module>.zip, so it only finds
 * the archive after an export whose project name equals the session's module. The xlsx, HTML, PDF
 * and PNG endpoints each read the first sheet of an uploaded workbook; the PDF path uses OpenXml
 * with its own column-width and cell-text helpers, while the others use NPOI.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Http;
using System.Text.Unicode;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using iText.Layout.Borders;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultController : BaseController
    {
        /// <summary>
        /// Saves the client's scenario state only when the module's "automatico" setting is not
        /// "true", the session flag cenarionovo is "sim", or the request sets salvar to "sim"; in
        /// every other case it answers Retorno false without writing anything.
        /// </summary>
        [HttpPost]
        public ActionResult custom_save([FromBody] ICustom Salvar)
        {
            string login = ContextManager.GetValue("login") ?? String.Empty;
            string modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            string cenario = ContextManager.GetValue("cenario") ?? String.Empty;
            string lempresa = ContextManager.GetValue("lempresa") ?? String.Empty;
            string cenarionovo = ContextManager.GetValue("cenarionovo") ?? String.Empty;
            string adm = ContextManager.GetValue("adm") ?? String.Empty;
            string automatico = readap("automatico", modulo, lempresa);
            if (automatico != "true" || cenarionovo == "sim" || Salvar.salvar == "sim")
            {
                // Clears the one-shot flag so that a later automatic call does not pass the gate
                // again on this flag alone.
                ContextManager.SetValue("cenarionovo", "");
                string publico = ContextManager.GetValue("publico") ?? String.Empty;
                // For public scenarios the login must equal the creator sent in the request body;
                // the stored creator is checked separately below.
                if (publico == "true" && Salvar.criador != login)
                {
                    return Ok(new { Retorno = false });
                }

                // The scenario named "padrao" can only be saved by a session whose adm value is
                // "sim".
                if (cenario == "padrao" && adm != "sim")
                {
                    return Ok(new { Retorno = false });
                }

                var logincriador = login;
                var logincriadorcenario = "";
                // Reads the scenario's stored creator; single quotes in each value are doubled so
                // they stay inside the SQL literals.
                DataTable tabela1 = ExecutaSQLDataTable("Select * from cenarios where empresa='" + lempresa.Replace("'", "''") + "' and modulo='" + modulo.Replace("'", "''") + "' and cenario='" + cenario.Replace("'", "''") + "'", fconexaocen(), "sqlite", "", "", 0, null, "", false);
                if (tabela1 != null && tabela1.Rows.Count > 0)
                {
                    logincriadorcenario = snull(tabela1.Rows[0]["criador"], "");
                }

                // Saving is allowed for the stored creator, or by anyone while no creator is
                // recorded. In that second case the current login becomes the creator, so the
                // first saver claims the scenario: with no creator, "ana" saves and is recorded,
                // and a later save by "bruno" gets the refusal message.
                if ((logincriador == logincriadorcenario) || String.IsNullOrEmpty(logincriadorcenario))
                {
                    var state = Salvar.state;
                    // Key example: company "E1", login "ana", module "vendas", scenario "s2" gives
                    // "E1_ana_vendas_s2_state", so each user keeps a separate state per scenario.
                    cwrite("config.ini", lempresa + "_" + login + "_" + modulo + "_" + cenario + "_state", state.ToString(), "");
                    if (String.IsNullOrEmpty(logincriadorcenario))
                    {
                        // If no matching scenario row exists, this update changes nothing and the
                        // state written above still stands.
                        ExecutaSQLDataTable("Update cenarios set criador='" + login.Replace("'", "''") + "' where empresa='" + lempresa.Replace("'", "''") + "' and modulo='" + modulo.Replace("'", "''") + "' and cenario='" + cenario.Replace("'", "''") + "'", fconexaocen(), "sqlite", "", "", 0, null, "", false);
                    }
                    return Ok(new { Retorno = true });
                }
                else
                {
                    return Ok(new { Retorno = false, Mensagem = "Somente usuário que criou pode salvar o cenário!" });
                }

            }
            return Ok(new { Retorno = false });
             
            
        }
        /// <summary>
        /// Builds temp/&lt;project&gt;/ with a copy of the project's intranet folder, the module's
        /// dicionario rows as XML, the company files whose names contain the module, and the
        /// module's aplicativos row as config.ini, then zips it. The module is taken from the
        /// request's project name, not from the session.
        /// </summary>
        [HttpPost]
        public ActionResult btnexportar([FromBody] SalvarInput Salvar)
        {
            string lempresa = ContextManager.GetValue("lempresa") ?? String.Empty;
            string txtnomeprojeto = Salvar.txtnomeprojeto;
            string modulo = Salvar.txtnomeprojeto;
            string zipPath = mpathr() + "/temp/" + modulo + ".zip";
            string caminho_completo = "./temp/" + modulo + ".zip"; 

            // Each candidate path is resolved and must stay inside its base folder, so names such
            // as "../x" or an empty name are rejected before anything is deleted or written.
            if (!CaminhoDentroDaPasta(mpathr() + "/temp", zipPath) ||
                !CaminhoDentroDaPasta(mpathr() + "/temp", mpathr() + "/temp/" + txtnomeprojeto) ||
                !CaminhoDentroDaPasta(mpathr() + "/" + lempresa + "/intranet", mpathr() + "/" + lempresa + "/intranet/" + txtnomeprojeto))
            {
                return Ok(new { Retorno = false, Mensagem = "Nome de projeto inválido!" });
            }

            // Verifica se o arquivo ZIP ja existe e exclui
            if (System.IO.File.Exists(zipPath))
            {
                System.IO.File.Delete(zipPath);
            }


            // Verifica se a pasta já existe e exclui 
            if (System.IO.Directory.Exists(mpathr() + "/temp/" + txtnomeprojeto))
            {
                // Removes a previous staging folder recursively, so files left by an earlier
                // export cannot end up in this archive.
                System.IO.Directory.Delete(mpathr() + "/temp/" + txtnomeprojeto, true);
            }
            
            // Copia a pasta para a pasta temporaria
            int totalArqCopiados = 0;
            // The copy reports success only as an OkObjectResult carrying a CopyResult; any other
            // result ends the request with "Erro ao copiar pasta!".
            var copyResult = CopyDirectory(mpathr() + "/" + lempresa + "/intranet/" + txtnomeprojeto, mpathr() + "/temp/" + txtnomeprojeto + "/intranet/" + txtnomeprojeto, 0);
            if (copyResult is OkObjectResult okResult && okResult.Value is CopyResult cr)
            {
                totalArqCopiados = cr.Total;
                // Criação dos diretórios
                if (!System.IO.Directory.Exists(mpathr() + "/temp/" + txtnomeprojeto + @"/files"))
                    CreateDirectory1(mpathr() + "/temp/" + txtnomeprojeto + @"/files");

                // Obtenção e escrita de dados do dicionario                    
                DataTable tabela1 = ExecutaSQLDataTable("Select * from dicionario where modulo='" + modulo.Replace("'", "''") + "' and empresa='" + lempresa.Replace("'", "''") + "'", fconexaodic(), "sqlite", "", "", 0, null, "", false);
                // WriteSchema embeds the table's XSD in dicionario.xml, so the file can be read
                // back into a DataTable with its column types.
                if (tabela1 is not null)
                {
                    string file = Path.Combine(mpathr() + "/temp/" + txtnomeprojeto, "dicionario.xml");
                    tabela1.WriteXml(file, XmlWriteMode.WriteSchema);
                }

                //Copia arquivos da pasta files para a pasta temporaria
                String[] files = System.IO.Directory.GetFiles(mpathr() + "/" + lempresa + @"/files/", "*.*");
                // A file is taken when its lowercased full path contains "_" + module + "_"; for
                // module "vendas", ".../files/rel_Vendas_01.pdf" matches. An exception on one file
                // is swallowed, so the remaining files are still copied.
                for (int i = 0, loopTo = files.Length - 1; i <= loopTo; i++ ) {
                    try { // trata possivel erro de arquivo não encontrado, problema com diretorio, etc...
                        if (Strings.InStr(Strings.LCase(files[i]), "_" + Strings.LCase(modulo) + "_", CompareMethod.Binary) > 0) {
                            string destinoarq = "";
                            // Walks the path backwards (Mid is 1-based) to the last "/" and keeps
                            // what follows it; "/x/files/a_vendas_1.txt" gives "a_vendas_1.txt".
                            for (int j = Strings.Len(files[i]); j >= 1; j -= 1 ) {
                                if (Strings.Mid(files[i], j, 1) == "/") {
                                    destinoarq = Strings.Mid(files[i], j + 1);
                                    // Overwrite is on, so a name that repeats replaces the earlier
                                    // copy.
                                    System.IO.File.Copy(files[i], mpathr() + "/temp/" + txtnomeprojeto + @"/files/" + destinoarq, true);
                                    break;
                                }
                            }
                        }
                    } catch (System.Exception ex) {}
                }

                //Copia os dados do Aplicativos para o arquivo config.ini
                DataTable tapli = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + modulo.Replace("'", "''") + "' and empresa='" + lempresa.Replace("'", "''") + "'", fconexaoap(), "sqlite", "", "", 0, null, "", false);
                // Only the first row is exported. Each column becomes a "column = value" line
                // appended through ewrite; because the staging folder was removed earlier, those
                // appends start from a new file.
                if ((tapli != null) && (tapli.Rows.Count > 0)) {
                    for (int i = 0; i < tapli.Columns.Count; i++) {
                        // DBNull values turn into empty strings through ToString before reaching
                        // snull.
                        string s1 = snull(tapli.Rows[0][i].ToString(), "");
                        string s2 = tapli.Columns[i].ColumnName;
                        ewrite(mpathr() + "/temp/" + txtnomeprojeto + @"/config.ini", s2, s1);
                    }
                }

                // Compacta arquivo de saida
                using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())  {
                    // Entries are added at the archive root, so the zip holds intranet/, files/,
                    // dicionario.xml and config.ini at its top level. It zips the staging folder
                    // built above only because the module and the project name hold the same
                    // value.
                    zip.AddDirectory(mpathr() + "/temp/" + modulo, "");  // Aqui a pasta de partida e ajustada
                    zip.Save(zipPath);
                }
            }
            else {
                return Ok(new { Retorno = false, Mensagem = "Erro ao copiar pasta!" });
            }
            // Endereco is the absolute server path of the archive, not a URL.
            return Ok(new { Retorno = true, Endereco = zipPath });
        }
        /// <summary>
        /// Both paths go through GetFullPath, which collapses "." and "..", and the base gets
        /// exactly one trailing separator. With base "/app/temp", "/app/temp/p" passes, while
        /// "/app/temp/../etc", "/app/tempX" and "/app/temp" itself fail, the last because the
        /// resolved path lacks that trailing separator. The comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        private static bool CaminhoDentroDaPasta(string pastaBase, string caminho)
        {
            char[] separadores = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string baseCompleta = Path.GetFullPath(pastaBase).TrimEnd(separadores) + Path.DirectorySeparatorChar;
            string caminhoCompleto = Path.GetFullPath(caminho).TrimEnd(separadores);
            return caminhoCompleto.StartsWith(baseCompleta, StringComparison.Ordinal);
        }
        /// <summary>
        /// The route's filename is not used; the archive is chosen by the session's module and read
        /// fully into memory. A missing archive surfaces as the exception thrown by
        /// File.ReadAllBytes.
        /// </summary>
        [HttpGet]
        public FileStreamResult GetFile([FromRoute] string filename) {
            string modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            var package = System.IO.File.ReadAllBytes(mpathr() + "/temp/" + modulo + ".zip");
            MemoryStream stream = new MemoryStream(package);
            return new FileStreamResult(stream, "application/zip");
        }
        /// <summary>
        /// Appends one "key = value" line, creating the file if needed, and reopens and closes the
        /// file on every call, so calls can be interleaved with other writers of the same file.
        /// </summary>
        public void ewrite(string inifile, string writekey, string writevalue) {
            string[] exportinfo = { writekey + " = " + writevalue };
            StreamWriter sw = new StreamWriter(inifile, true, Encoding.Default);
            sw.WriteLine(exportinfo[0]);
            sw.Close();
        }

        /// <summary>
        /// MemoryStream.WriteTo writes the whole buffer whatever its Position, and File.Create
        /// replaces any existing file at the path.
        /// </summary>
        private void SaveFile(MemoryStream stream, string path)
        {
            FileStream fileStream = System.IO.File.Create(path);
            stream.WriteTo(fileStream);
            fileStream.Close();
        }

        /// <summary>
        /// Stores the first uploaded file as temp/&lt;login&gt;_&lt;module&gt;.xlsx, so each user
        /// and module keeps a single latest upload, and then records a
        /// "&lt;login&gt;_&lt;module&gt;.xlsx_fileid" key with an empty value.
        /// </summary>
        [HttpPost]
        public IActionResult export_xlsx()
        {
            var file = Request.Form.Files[0];

            if (file.Length > 0)
            {
                using (var stream = new MemoryStream())
                {
                    file.CopyTo(stream);
                    stream.Position = 0;

                    var filePath = mpathr() + "/temp/" + Session("login") + "_" + Session("modulo") + ".xlsx";

                    SaveFile(stream, filePath);
                    cwrite(mpathr() + @"\config.ini", Session("login") + "_" + Session("modulo") + ".xlsx_fileid", "", "");
                }
            }

            return Ok(new { Retorno = true });
        }

        /// <summary>
        /// Writes the first sheet as CSV with every present cell quoted and inner quotes doubled,
        /// while a missing cell adds only a separator. Cells "a", missing, b"c give: "a",,"b""c".
        /// Rows that do not exist produce no output line.
        /// </summary>
        private void ConvertXlsxToCsv(string xlsxFilePath, string csvFilePath)
        {
            using (var filestream = new FileStream(xlsxFilePath, FileMode.Open, FileAccess.Read))
            {
                var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(filestream);
                var sheet = (NPOI.XSSF.UserModel.XSSFSheet)workbook.GetSheetAt(0);

                using (var writer = new StreamWriter(csvFilePath))
                {
                    // NPOI's LastRowNum is the zero-based index of the last row, hence <=;
                    // LastCellNum is one past the last cell index, hence <.
                    for (int rowIdx = 0; rowIdx <= sheet.LastRowNum; rowIdx++)
                    {
                        var row = (NPOI.XSSF.UserModel.XSSFRow)sheet.GetRow(rowIdx);
                        if (row != null)
                        { 
                            var csvRow = "";
                            for (int cellIdx = 0; cellIdx < row.LastCellNum; cellIdx++)
                            {
                                var cell = (NPOI.XSSF.UserModel.XSSFCell)row.GetCell(cellIdx);
                                if (cell != null)
                                {
                                    csvRow += (string.IsNullOrEmpty(csvRow) ? "" : ",");
                                    csvRow += "\"" + cell.ToString().Replace("\"", "\"\"") + "\"";
                                }
                                else
                                {
                                    csvRow += (string.IsNullOrEmpty(csvRow) ? "" : ",");
                                    csvRow += cell + "";
                                }
                            }
                            writer.WriteLine(csvRow);
                        }
                    }
                }

                workbook.Close();
            }
        }
        /// <summary>
        /// Renders the first sheet as a bordered HTML table, one tr per existing row. Missing cells
        /// become empty td elements so columns stay aligned, and every value is HTML-encoded before
        /// insertion.
        /// </summary>
        [HttpPost]
        public IActionResult export_html()
        {
            var file = Request.Form.Files[0];
            
            if (file.Length > 0)
            {
                using (var stream = new MemoryStream())
                {
                    file.CopyTo(stream);
                    // The buffer must be rewound after CopyTo, or the workbook reader would start
                    // at its end.
                    stream.Position = 0;

                    NPOI.SS.UserModel.IWorkbook workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(stream);
                    NPOI.SS.UserModel.ISheet sheet = workbook.GetSheetAt(0);

                    StringBuilder htmlBuilder = new StringBuilder();
                    htmlBuilder.AppendLine("<html>");
                    htmlBuilder.AppendLine("<head>");
                    htmlBuilder.AppendLine("<style>table, th, td {border: 1px solid black; border-collapse: collapse;}</style>");
                    htmlBuilder.AppendLine("</head>");
                    htmlBuilder.AppendLine("<body>");
                    htmlBuilder.AppendLine("<table>");

                    for (int rowIdx = 0; rowIdx <= sheet.LastRowNum; rowIdx++)
                    {
                        NPOI.SS.UserModel.IRow row = sheet.GetRow(rowIdx);
                        if (row != null)
                        {
                            htmlBuilder.AppendLine("<tr>");

                            for (int cellIdx = 0; cellIdx < row.LastCellNum; cellIdx++)
                            {
                                NPOI.SS.UserModel.ICell cell = row.GetCell(cellIdx);
                                string cellValue = cell != null ? cell.ToString() : "";
                                htmlBuilder.AppendLine($"<td>{System.Net.WebUtility.HtmlEncode(cellValue)}</td>");
                            }

                            htmlBuilder.AppendLine("</tr>");
                        }
                    }

                    htmlBuilder.AppendLine("</table>");
                    htmlBuilder.AppendLine("</body>");
                    htmlBuilder.AppendLine("</html>");

                    return Content(htmlBuilder.ToString(), "text/html");
                }
            }

            // Reached when the uploaded file has zero length.
            return BadRequest("No file uploaded.");
        }
        /// <summary>
        /// Draws the first sheet onto landscape A4 pages (297 × 210 mm) with Verdana 8 and a fixed
        /// 16 pt row height, then either e-mails the PDF or returns it as a download. It uses
        /// OpenXml instead of NPOI, resolving shared strings through GetCellValue.
        /// </summary>
        [HttpPost]
        public IActionResult export_pdf()
        {
            var file = Request.Form.Files[0];

            if (file == null || file.Length == 0)
            {
                return BadRequest("No file uploaded.");
            }

            using (var stream = new MemoryStream())
            {
                file.CopyTo(stream);
                stream.Position = 0;

                using (var memoryStream = new MemoryStream())
                {
                    using (var spreadsheetDocument = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(stream, false))
                    {
                        var workbookPart = spreadsheetDocument.WorkbookPart;
                        // Takes the first Sheet element in workbook order and maps its
                        // relationship id to the worksheet part that holds the rows.
                        var sheet = workbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().FirstOrDefault();
                        var worksheetPart = (DocumentFormat.OpenXml.Packaging.WorksheetPart)workbookPart.GetPartById((string)sheet.Id);
                        var sheetData = worksheetPart.Worksheet.Elements<DocumentFormat.OpenXml.Spreadsheet.SheetData>().FirstOrDefault();

                        var pdfDoc = new PdfSharpCore.Pdf.PdfDocument();
                        pdfDoc.Info.Title = "Generated PDF";
                        var page = pdfDoc.AddPage();
                        
                        page.Width = PdfSharpCore.Drawing.XUnit.FromMillimeter(297);  // Ajuste para 297mm
                        page.Height = PdfSharpCore.Drawing.XUnit.FromMillimeter(210); // Ajuste para 210mm

                        var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page);
                        var font = new PdfSharpCore.Drawing.XFont("Verdana", 8, PdfSharpCore.Drawing.XFontStyle.Regular);

                        // parâmetros de layout
                        var marginLeft = 18.0;
                        var marginRight = 18.0;
                        var marginTop = 18.0;
                        var cursorY = marginTop;
                        var minCellHeight = 16.0;

                        // recupera linhas (planilha)
                        var allRows = sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>().ToList();

                        // descobrir número máximo de colunas a partir das referências (A1, B2 ...)
                        int maxCol = allRows
                            .SelectMany(r => r.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
                            .Select(c => GetColumnIndex(c.CellReference?.Value))
                            .DefaultIfEmpty(1)
                            .Max();

                        // calcular larguras de coluna em pontos (XUnit)
                        double[] colWidths = CalcularLargurasColunas(allRows, workbookPart, gfx, font, maxCol);

                        // normalizar larguras para caber na página (restringe ao espaço disponível)
                        var pageWidthPoints = page.Width.Point;
                        // 297 mm is about 841.9 pt, so about 805.9 pt remains between the 18 pt
                        // margins. A 1000 pt total gives a scale near 0.806 applied to every
                        // column; narrower tables keep their measured widths and do not stretch.
                        var availableWidth = pageWidthPoints - (marginLeft + marginRight);
                        var totalWidth = colWidths.Sum();
                        if (totalWidth > availableWidth)
                        {
                            // escala proporcional para caber
                            var scale = availableWidth / totalWidth;
                            for (int i = 0; i < colWidths.Length; i++)
                                colWidths[i] *= scale;
                        }

                        // posição horizontal inicial de cada coluna
                        var colX = new double[maxCol];
                        {
                            // Running sum of the widths: widths [40, 100, 60] with an 18 pt margin
                            // give column starts [18, 58, 158]. maxCol is at least 1 even for an
                            // empty sheet, because of DefaultIfEmpty(1).
                            double acumulador = marginLeft;
                            for (int i = 0; i < maxCol; i++)
                            {
                                colX[i] = acumulador;
                                acumulador += colWidths[i];
                            }
                        }

                        // iterar linhas e desenhar
                        foreach (var row in allRows)
                        {
                            // montar mapa de células incluindo colunas vazias (preenche "" nas lacunas)
                            var cellsInRow = row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>();
                            // Cells are keyed by their 1-based column index; a cell without a
                            // reference is keyed as column 1.
                            var cellMap = cellsInRow.ToDictionary(c => GetColumnIndex(c.CellReference?.Value), c => GetCellValue(c, workbookPart));

                            // altura fixa por linha
                            double rowHeight = minCellHeight;

                            // verificar se cabe na página atual; se não, adiciona nova página
                            if (cursorY + rowHeight > (page.Height.Point - marginTop))
                            {
                                // The top margin is reused as the bottom margin. 210 mm is about
                                // 595.3 pt, so rows may end at 577.3 pt; rows start at 18, 34, 50
                                // and so on, and 34 rows fit before a new page begins.
                                page = pdfDoc.AddPage();
                                // ajustar tamanho da próxima página (mantemos o mesmo width/height)
                                page.Width = PdfSharpCore.Drawing.XUnit.FromMillimeter(297);
                                page.Height = PdfSharpCore.Drawing.XUnit.FromMillimeter(210);
                                // The old graphics object draws on the previous page, so it is
                                // disposed and a new one is bound to the new page.
                                gfx.Dispose();
                                gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page);
                                cursorY = marginTop;
                            }

                            // desenhar cada coluna do 1..maxCol
                            for (int c = 1; c <= maxCol; c++)
                            {
                                // Columns absent from the row are drawn as empty text, so every
                                // column position from 1 to maxCol is visited.
                                var text = cellMap.ContainsKey(c) ? cellMap[c] : "";
                                var x = colX[c - 1];
                                var w = colWidths[c - 1];

                                // desenhar string (pode sobrepor se texto longo)
                                var rect = new PdfSharpCore.Drawing.XRect(x, cursorY, w, rowHeight);
                                gfx.DrawString(text, font, PdfSharpCore.Drawing.XBrushes.Black, rect, PdfSharpCore.Drawing.XStringFormats.TopLeft);
                            }

                            // avança cursor
                            cursorY += rowHeight;
                        }

                        // Disposing the last graphics object finishes drawing on the final page
                        // before the document is saved.
                        gfx.Dispose();
                        pdfDoc.Save(memoryStream);
                        memoryStream.Position = 0;

                        // Verifica se deve enviar por email
                        bool enviarEmail = Request.Form["enviarEmail"].ToString() == "true";
                        string destinatario = Request.Form["destinatario"].ToString();
                        string titulo = Request.Form["tituloEmail"].ToString();
                        string bodyEmail = Request.Form["bodyEmail"].ToString();

                        if (enviarEmail)
                        {
                            var anexos = new List<string>();
                            // A timestamp down to milliseconds keeps each attachment name
                            // distinct; the file is left in temp by this method.
                            var caminhoPdf = mpathr() + "/temp/" + Session("modulo") + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".pdf";
                            anexos.Add(caminhoPdf);

                            var usuario = new List<ListaUsuario>();
                            var item = new ListaUsuario();
                            // The single recipient text serves as both display name and address.
                            item.Nome = destinatario;
                            item.Email = destinatario;
                            usuario.Add(item);

                            var pdfBytes = memoryStream.ToArray();
                            System.IO.File.WriteAllBytes(caminhoPdf, pdfBytes);

                            // The result of sending is not inspected, and the success message is
                            // returned either way.
                            var resultado = EnviarDashboardUsuario(usuario, anexos, titulo, bodyEmail, "", "");

                            return Ok(new { Retorno = true, Mensagem = "E-mail enviado com sucesso." });
                        }
                        // Without e-mail, the PDF is returned as a download named output.pdf.
                        return File(memoryStream.ToArray(), "application/pdf", "output.pdf");
                    }
                }
            }
        }
        /// <summary>
        /// Reads the leading letters as a base-26 number and stops at the first non-letter: "B12"
        /// gives 2, "AA3" gives 1×26+1 = 27, lowercase works through ToUpper, and a null or blank
        /// reference gives 1.
        /// </summary>
        private static int GetColumnIndex(string cellReference)
        {
            if (string.IsNullOrWhiteSpace(cellReference)) return 1;
            int index = 0;
            string col = cellReference;
            foreach (char c in col)
            {
                if (!char.IsLetter(c)) break;
                index *= 26;
                index += (char.ToUpper(c) - 'A' + 1);
            }
            return index;
        }

        // Aproxima larguras (em pontos) por coluna usando o texto das células e a fonte medida
        private static double[] CalcularLargurasColunas(List<DocumentFormat.OpenXml.Spreadsheet.Row> rows, DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart, PdfSharpCore.Drawing.XGraphics gfx, PdfSharpCore.Drawing.XFont font, int maxCol)
        {
            // Every column starts at 40 pt and grows to the widest non-blank cell's text width
            // plus 12 pt, capped at 180 pt. Text measuring 50 pt yields 62, and 200 pt yields 180.
            // Cells outside 1..maxCol are ignored.
            var widths = new double[maxCol];
            // largura mínima para colunas vazias (ex.: 40 pt)
            for (int i = 0; i < maxCol; i++) widths[i] = 40;

            foreach (var row in rows)
            {
                var cells = row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>();
                foreach (var cell in cells)
                {
                    int colIdx = GetColumnIndex(cell.CellReference?.Value);
                    if (colIdx < 1 || colIdx > maxCol) continue;

                    var text = GetCellValue(cell, workbookPart);
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    // calcula largura do texto e atualiza se maior
                    var measure = gfx.MeasureString(text, font);
                    // adiciona padding (12pt) e limita a 180pt
                    var desired = Math.Min(measure.Width + 12, 180);
                    if (desired > widths[colIdx - 1]) widths[colIdx - 1] = desired;
                }
            }

            return widths;
        }

        // Helper para obter texto da célula (trata shared strings)
        private static string GetCellValue(DocumentFormat.OpenXml.Spreadsheet.Cell cell, DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart)
        {
            // For shared-string cells InnerText is an index into the shared string table; other
            // cells return their raw stored text, so numbers and dates come back unformatted.
            string value = cell.InnerText;
            if (cell.DataType != null && cell.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString)
            {
                var sst = workbookPart.SharedStringTablePart;
                if (sst != null)
                {
                    // The parsed index selects the matching item; "3" selects the fourth entry.
                    value = sst.SharedStringTable.ElementAt(int.Parse(value)).InnerText;
                }
            }
            return value;
        }
        /// <summary>
        /// Sets naomostrartotais for one dicionario field: ativo true stores 'false' (totals shown)
        /// and ativo false stores 'true'. The campo and the ativo value are both required.
        /// </summary>
        [HttpPost]
        public IActionResult AlternarSubtotalCampo([FromBody] AlternarInput abrir)
        {
            if (abrir == null || string.IsNullOrWhiteSpace(abrir.campo) || !abrir.ativo.HasValue)
                return BadRequest(new { Retorno = false, Mensagem = "Campo ou estado do subtotal não informado." });

            string lempresa = ContextManager.GetValue("lempresa") ?? String.Empty;
            // The request's module is used only when the session has no module value at all.
            string modulo = ContextManager.GetValue("modulo") ?? abrir.modulo ?? String.Empty;
            string novoOculto = abrir.ativo.Value ? "false" : "true";

            string sql = "Update dicionario set naomostrartotais='" + novoOculto + "' where modulo='" + modulo.Replace("'", "''") +
                          "' and empresa='" + lempresa.Replace("'", "''") + "' and campo='" + abrir.campo.Replace("'", "''") + "'";

            // A non-empty return is treated as an error text and sent back with Retorno false.
            string resultado = rodascalar(sql, fconexaodic(), "sqlite");
            if (resultado != "")
                return Json(new { Retorno = false, Mensagem = resultado });

            // Mostrar echoes the requested state rather than re-reading the stored value.
            return Ok(new { Retorno = true, Mostrar = abrir.ativo });
        }
        /// <summary>
        /// Draws the first sheet's text onto a fixed 2000 × 1200 white bitmap and returns it as
        /// PNG. Rows start at baseline 30 and step by 20, so about 59 rows fit; anything beyond the
        /// bitmap's edges is not drawn.
        /// </summary>
        [HttpPost]
        public IActionResult export_png()
        {
            try
            {
                var file = Request.Form.Files[0];

                if (file.Length > 0)
                {
                    using (var stream = new MemoryStream())
                    {
                        file.CopyTo(stream);
                        stream.Position = 0;

                        var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(stream);
                        var sheet = workbook.GetSheetAt(0);

                        using (var bitmap = new SkiaSharp.SKBitmap(2000, 1200))
                        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
                        {
                            canvas.Clear(SkiaSharp.SKColors.White);
                            var paint = new SkiaSharp.SKPaint
                            {
                                Color = SkiaSharp.SKColors.Black,
                                TextSize = 14,
                                IsAntialias = true
                            };

                            int y = 30;
                            for (int rowIdx = 0; rowIdx <= sheet.LastRowNum; rowIdx++)
                            {
                                NPOI.SS.UserModel.IRow row = sheet.GetRow(rowIdx);
                                if (row != null)
                                {
                                    int x = 10;
                                    // Each present cell is placed after the previous one's
                                    // measured width plus 10 px. Missing cells do not advance x,
                                    // so the cells after them shift left.
                                    for (int cellIdx = 0; cellIdx < row.LastCellNum; cellIdx++)
                                    {
                                        NPOI.SS.UserModel.ICell cell = row.GetCell(cellIdx);
                                        if (cell != null)
                                        {
                                            string cellValue = cell != null ? cell.ToString() : "";
                                            var textWidth = paint.MeasureText(cellValue);
                                            canvas.DrawText(cellValue, x, y, paint);
                                            x += (int)textWidth + 10;
                                        }
                                    }
                                    // Only existing rows advance the baseline, so skipped rows
                                    // leave no gap.
                                    y += 20; // Espaço entre as linhas
                                }
                                canvas.Flush();
                            }

                            using (var png = new MemoryStream())
                            {
                                bitmap.Encode(png, SkiaSharp.SKEncodedImageFormat.Png, 100);
                                png.Position = 0;

                                return File(png.ToArray(), "image/png", "export.png");
                            }
                        }
                    }
                }

                return BadRequest("No file uploaded.");
            }
            catch (Exception ex)
            {
                // Any failure, including an upload that is not a valid xlsx, becomes a 500
                // response carrying the exception text.
                return StatusCode(500, $"Internal server error: {ex}");
            }
        }

        public static string BuildCalculateSummaryValue(string formula)
        {
            if (string.IsNullOrWhiteSpace(formula))
            {
                return null;
            }

            var normalized = formula.Trim();
            normalized = System.Text.RegularExpressions.Regex.Replace(
                normalized,
                @"ToDouble\(",
                "(",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
            normalized = System.Text.RegularExpressions.Regex.Replace(
                normalized,
                @"Sum\(\s*([A-Za-z_][A-Za-z0-9_]*)\s*\)",
                "$1",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+", " ");

            return normalized;
        }

        /// <summary>
        /// True for null or whitespace, or when the trimmed value equals the placeholder ignoring
        /// case; " (Selecione) " matches "(selecione)".
        /// </summary>
        internal static bool VazioOuPlaceholder(string valor, string placeholder)
        {
            return string.IsNullOrWhiteSpace(valor) || string.Equals(valor.Trim(), placeholder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a comparison key: FormD splits accented letters into a base letter plus combining
        /// marks, the marks are skipped, and every remaining character that is not a letter or
        /// digit is dropped before uppercasing. "Preço Unitário_1" gives "PRECOUNITARIO1", so "Data
        /// de Emissão" and "data_de_emissao" produce the same key.
        /// </summary>
        internal static string NormalizarNomeCampo(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";

            // Substitui NBSP por espaço normal
            s = s.Replace('\u00A0', ' ');

            // Trim mais agressivo
            s = s.Trim();

            // Remove acentos / diacríticos
            var norm = s.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (var ch in norm)
            {
                var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (uc == System.Globalization.UnicodeCategory.NonSpacingMark) continue; // pula acentos
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the first non-blank of name, dataField and caption, each trimmed, or "" when
        /// none is set.
        /// </summary>
        internal static string NomeDoCampo(Newtonsoft.Json.Linq.JObject f)
        {
            string name = (f["name"])?.ToString()?.Trim() ?? "";
            string dataField = (f["dataField"])?.ToString()?.Trim() ?? "";
            string caption = (f["caption"])?.ToString()?.Trim() ?? "";

            // 1) Prioridade para 'name'
            if (!string.IsNullOrWhiteSpace(name)) return name;

            // 2) Depois dataField (nome de coluna SQL)
            if (!string.IsNullOrWhiteSpace(dataField)) return dataField;

            // 3) Por último tenta caption (nome exibido)
            return caption;
        }

        /// <summary>
        /// Finds a field definition in two passes over the array's JSON objects, comparing
        /// normalized keys. The first pass matches on name, skipping "__calc_" entries and any
        /// entry that carries a summaryDisplayMode token. The second pass matches on dataField and
        /// keeps only entries that are not calc rows, have no summaryDisplayMode text, and have a
        /// blank name or one whose key equals the dataField's key. For nome "Valor", {name:"Total
        /// Valor", dataField:"valor", summaryDisplayMode:"sum"} is passed over, while {name:"",
        /// dataField:"valor"} is returned. A blank nome or no match returns null.
        /// </summary>
        internal static Newtonsoft.Json.Linq.JObject BuscarCampo(Newtonsoft.Json.Linq.JArray arr, string nome)
        {
            string nomeKey = NormalizarNomeCampo(nome);
            if (string.IsNullOrWhiteSpace(nomeKey)) return null;

            // Primeiro, tenta apenas pelo campo 'name' (não pelo dataField)
            var porName = arr.OfType<Newtonsoft.Json.Linq.JObject>()
                .FirstOrDefault(f => {
                    string fname = (f["name"])?.ToString() ?? "";
                    return NormalizarNomeCampo(fname) == nomeKey && !fname.StartsWith("__calc_", StringComparison.OrdinalIgnoreCase) && f["summaryDisplayMode"] == null;
                });
            if (porName != null) return porName;

            // Se não encontrou pelo 'name' puro, cai no fallback (dataField)
            // mas evita devolver uma linha summary.
            return arr.OfType<Newtonsoft.Json.Linq.JObject>()
                .FirstOrDefault(f => {
                    string dataField = (f["dataField"])?.ToString() ?? "";
                    string name = (f["name"])?.ToString() ?? "";
                    string summaryDisplayMode = (f["summaryDisplayMode"])?.ToString() ?? "";
                    bool isCalcRow = name.StartsWith("__calc_", StringComparison.OrdinalIgnoreCase);
                    bool isSummaryRow = !string.IsNullOrWhiteSpace(summaryDisplayMode) ||
                                        (!string.IsNullOrWhiteSpace(name) && NormalizarNomeCampo(name) != NormalizarNomeCampo(dataField));
                    return NormalizarNomeCampo(dataField) == nomeKey && !isCalcRow && !isSummaryRow;
                });
        }
    }
}
