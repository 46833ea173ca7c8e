/*
 * Exports dashboards as Excel, PDF or PNG files and sends them by e-mail or stores them on disk.
 * It also lists and orders a module's dashboards. Each export action builds a WebDashboardExporter
 * on a DashboardConfigurator: the shared _configurator in most actions, or a new one in
 * Exportar_excel. It loads a DashboardState from request JSON, writes the streams with SaveFile
 * and answers with a RespostaStatusMensagem or a plain string. The e-mail and sendpdf actions take
 * their settings from one pipe-delimited DashboardInfo string read by position. PdfToPng_Windows
 * turns the first PDF page into a PNG preview. The ordering helpers combine dashboard_ordem.ini
 * with the XML files found in the folder.
 */
using DevExpress.DashboardAspNetCore;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using ExcelDataReader;
using Ionic.Zip;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.XMP;
using iText.Kernel.XMP.Impl.XPath;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.DirectoryServices;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.Win32.SafeHandles;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using System.Xml;
using System.Reflection.PortableExecutable;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authentication.Cookies;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using iText.Layout.Borders;
using iText.Layout.Layout;
using System.Runtime.InteropServices;
using iText.Kernel.Colors.Gradients;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultDashboardController : DashboardController
    {
        #region Fields and properties

        /// <summary>
        /// Returns the id (file name without ".xml") of the dashboard at the 1-based position
        /// ordem, in the order Directory.GetFiles lists the folder. Returns null when the folder is
        /// missing, holds no XML files, or ordem is larger than their count.
        /// </summary>
        public string ObtenhaDashboardIdPelaOrdem(string path, int ordem)
        {
            string retorno;
            System.Collections.ArrayList lista = new System.Collections.ArrayList();
            if (System.IO.Directory.Exists(path))
            {
                string[] arquivos;
                arquivos = Directory.GetFiles(path);

                foreach (String nomeArq in arquivos)
                {
                    FileInfo arq = new FileInfo(nomeArq);
                    if (arq.Extension.Contains(".xml"))
                    {
                        // Keeps everything before the last ".xml", so "vendas.xml" gives "vendas".
                        lista.Add(arq.Name.Substring(0, arq.Name.LastIndexOf(".xml")));
                    }
                }

                if (lista.Count > 0 && !String.IsNullOrEmpty(ordem.ToString()) && ordem <= lista.Count)
                {
                    retorno = lista[ordem - 1].ToString();
                    return retorno;
                }
            }
            return null;
        }

        #endregion

        #region Actions

        /// <summary>
        /// Exports one dashboard item, or the whole dashboard when itemname is empty, to
        /// temp/&lt;login&gt;_&lt;modulo&gt;_&lt;dashid&gt;_&lt;item&gt;.xlsx. It answers with the
        /// file's last write time. lStep is logged on failure to show how far it got.
        /// </summary>
        [HttpPost]
        public ActionResult geradados([FromBody] DashRequest req)
        {
            BaseController basecontroller = new BaseController();
            int lStep = 0;
            try
            {
                // Load the dashboard state from the request JSON
                var dashboardState = new DevExpress.DashboardCommon.DashboardState();
                dashboardState.LoadFromJson(req.dashboardState);
                string dashID = req.dashid;
                string pathd = req.pathd;
                // Get the name of the item whose data needs to be exported.
                // If the item name is not set in the request, all data is exported.
                string itemName = req.itemname;
                // Export options
                DashboardExcelExportOptions options = new DashboardExcelExportOptions();
                lStep = 1;

                string login = ContextManager.GetValue("login");
                string modulo = ContextManager.GetValue("modulo");
                string lempresadir = ContextManager.GetValue("lempresa");
                string iddashb = dashID;
                // The file id, and therefore the temp file name, depends only on user, module,
                // dashboard and item. A repeat export overwrites the earlier file.
                string fileid = login + "_" + modulo + "_" + iddashb + "_" + itemName;

                string tmpfilepath = System.IO.Directory.GetCurrentDirectory() + "/temp/" + fileid + ".xlsx";
                string fileapathxml = (basecontroller.mpathr() + "/" + lempresadir + "/intranet/" + modulo + "/DashboardWeb/" + dashID + ".xml");
                string pathint = (basecontroller.mpathr() + "/" + lempresadir + "/intranet/" + modulo);
                // Handler for exporting
                WebDashboardExporter byeexporter = new WebDashboardExporter(_configurator);

                MemoryStream stream = new MemoryStream();
                lStep = 2;

                // Sets the thread culture from idioma() so the export formats numbers and dates
                // for the user. A culture name .NET rejects falls back to pt-BR.
                string culture = idioma();
                try
                {
                    Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(culture);
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
                }
                catch
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
                }

                // Export the required item, or the entire dashboard when no item is given.
                if (itemName != "")
                {
                    byeexporter.ExportDashboardItemToExcel(dashID, itemName, stream, dashboardState);
                }
                else
                {
                    byeexporter.ExportToExcel(iddashb, stream, dashboardState);
                }
                // The stream must be rewound before SaveFile or nothing would be copied. The temp
                // folder is created first because the save does not create it.
                stream.Position = 0;
                System.IO.Directory.CreateDirectory(System.IO.Directory.GetCurrentDirectory() + "/temp");
                SaveFile(stream, tmpfilepath);
                lStep = 3;
                // Records the exported file name as a key in config.ini with an empty value.
                basecontroller.cwrite(basecontroller.mpathr() + "/config.ini", fileid + ".xlsx_fileid", "", "");
                lStep = 4;
                // Success is judged by the file existing afterwards. The time is shown in pt-BR
                // format, such as "31/01 14:05" with the year, whatever the user's language.
                if (System.IO.File.Exists(tmpfilepath))
                {
                    FileInfo arq = new FileInfo(tmpfilepath);
                    var cult = new CultureInfo("pt-BR");
                    var data = System.IO.File.GetLastWriteTime(tmpfilepath).ToString("dd/MM/yyyy HH:mm", cult);
                    RespostaStatusMensagem<bool, string> retorno = new RespostaStatusMensagem<bool, string>(true, "Dados atualizados em: " + data);
                    return Json(retorno);
                }
                RespostaStatusMensagem<bool, string> retorno1 = new RespostaStatusMensagem<bool, string>(false, "Dados não atualizados!");
                return Json(retorno1);
            }
            catch (Exception ex)
            {
                basecontroller.grava_log("erro ao geradados", ex.Message, lStep.ToString(), 1);
                RespostaStatusMensagem<bool, string> retorno = new RespostaStatusMensagem<bool, string>(false, "Erro ao gerar dados: " + ex.Message);
                return Json(retorno);
            }
        }
        /// <summary>
        /// Picks the user's language in this order: the "&lt;login&gt;__language" entry in
        /// modulos.ini, then the session value "idioma", then the company "language" entry, then
        /// "pt-BR". Only the first two are also stored in the context under "idioma".
        /// </summary>
        public string idioma()
        {

            BaseController tbaseController = new BaseController();
            //verifica se usuario tem idioma 
            string idiom = tbaseController.selidioma(Strings.Trim(tbaseController.read(tbaseController.mpathr() + "/modulos.ini", tbaseController.Session("login") + "__language", "", null, 0, null)));
            //verifica variável de sessão
            if (!string.IsNullOrEmpty(Strings.Trim(tbaseController.Session("idioma"))) & string.IsNullOrEmpty(Strings.Trim(idiom)))
            {
                idiom = tbaseController.Session("idioma");
            }
            //verifica se usuario tem idioma
            if (idiom != null & !string.IsNullOrEmpty(Strings.Trim(idiom)))
            {
                ContextManager.SetValue("idioma", idiom);
            }
            else
            {
                //Verifica se tenemos idioma padrao para empresa cliente 
                string tmodulonome = Strings.Trim(tbaseController.read(tbaseController.mpath("") + "/modulos.ini", "language", "", null, 0, null));
                if (!string.IsNullOrEmpty(tmodulonome))
                {
                    idiom = tbaseController.selidioma(tmodulonome);
                }
                else
                {
                    //default
                    idiom = "pt-BR";
                }
            }
            return idiom;
        }

        /// <summary>
        /// Exports the listed dashboards and e-mails them to the listed recipients. A snapshot
        /// destination gives Excel, otherwise PDF plus a PNG preview, and RVID gives per-item Excel
        /// and PNG files. Returns JSON with success, or with the mail error or exception text.
        /// </summary>
        [HttpPost]
        public ActionResult enviaemail([FromBody] ISendpdf dados)
        {
            BaseController basecontroller = new BaseController();
            try
            {
                string DdashboardInfo = dados.DashboardInfo;
                // DashboardInfo is read by position: 1 state, 2 recipients, 3 subject, 4 message,
                // 5 dashboard ids, 6 module, 7 connection folder, 8 provider, 9 app path, 10 root
                // path. Fewer than 11 parts throws inside the try and is returned as an error.
                string[] partesArray = DdashboardInfo.Split('|');

                string DashboardStorage = partesArray[1];
                string Dashboar_Destino = partesArray[2];
                string Destino_Assunto = partesArray[3];
                string Destino_Msg = partesArray[4];
                string Dashboard_empresa = partesArray[5];
                string Dashboard_modulo = partesArray[6];
                string Dbcon = partesArray[7];
                string Provider = partesArray[8];
                string AppPath = partesArray[9];
                string Impl = partesArray[10];
                string DesignerEmail = "";
                string RVID = "";
                string Filterpath = "";
                if (partesArray.Length > 10)
                {
                    Filterpath = partesArray[11];
                }
                // Parts 12 to 16 (mail type, component, e-mail type, designer, item ids) are
                // optional and stay empty when the string is shorter.
                string Email = "";
                if (partesArray.Length > 12)
                    Email = partesArray[12];
                string ComponenteName = "";
                if (partesArray.Length > 13)
                    ComponenteName = partesArray[13];
                string EmailType = "";
                if (partesArray.Length > 14)
                    EmailType = partesArray[14];
                if (partesArray.Length > 15)
                    DesignerEmail = partesArray[15];
                if (partesArray.Length > 16)
                    RVID = partesArray[16];

                // Recipients are separated by "++" and each is "name,email". An entry without a
                // comma throws on index 1, and the catch then uses the name as the address, so
                // "nome1,email1++nome2" gives two recipients.
                var arraydest = Dashboar_Destino.Split("++");

                List<ListaUsuario> lusr = new List<ListaUsuario>();
                foreach (string dest in arraydest)
                {
                    if (!string.IsNullOrEmpty(dest))
                    {
                        ListaUsuario dt = new ListaUsuario();
                        dt.Nome = dest.Split(",")[0];
                        try
                        {
                            if (!string.IsNullOrEmpty(dest.Split(",")[1]))
                            {
                                dt.Email = dest.Split(",")[1];
                            }
                        }
                        catch (Exception)
                        {
                            dt.Email = dest.Split(",")[0];
                        }

                        lusr.Add(dt);
                    }
                }
                // Dashboard ids are separated by "-", and empty pieces are skipped.
                string[] dashboars = Dashboard_empresa?.Split("-");
                List<ItemsDictionary> dashs = new List<ItemsDictionary>();
                foreach (string dash in dashboars)
                {
                    if (!string.IsNullOrEmpty(dash))
                    {
                        ItemsDictionary dashx = new ItemsDictionary();
                        dashx.value = dash;
                        dashs.Add(dashx);
                    }
                }

                // With no recipient nothing is exported, and the method falls through to the "no
                // valid recipient" reply at its end.
                if (lusr.Count > 0)
                {
                    DashboardState dashboardState = new DashboardState();
                    // The browser may send "undefined" or nothing. Otherwise the state is
                    // URL-encoded JSON and is decoded first.
                    if (!String.IsNullOrEmpty(DashboardStorage) && DashboardStorage != "undefined")
                    {
                        dashboardState.LoadFromJson(System.Web.HttpUtility.UrlDecode(DashboardStorage));
                    }
                    DashboardPdfExportOptions options = new DashboardPdfExportOptions();
                    options.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                    options.DocumentScaleMode = DashboardExportDocumentScaleMode.AutoFitToPagesWidth;
                    MemoryStream stream = new MemoryStream();
                    MemoryStream streamxlsx = new MemoryStream();
                    MemoryStream streamimg = new MemoryStream();
                    string filename = "/App_Data/Export/";
                    string filepdf = "/App_Data/Export/";

                    // All exports land in App_Data/Export under the current directory, with
                    // backslashes turned into forward slashes.
                    string path = System.IO.Directory.GetCurrentDirectory().Replace("\\", "/") + filepdf;
                    if (!System.IO.Directory.Exists(path))
                    {
                        basecontroller.CreateDirectory1(path);
                    }
                    _configurator.CustomExport += new CustomExportWebEventHandler(Custom_Export);
                    List<string> arquivos = new List<string>();

                    string dashadress;
                    DateTime now = System.DateTime.Now;
                    //Current date and Time.
                    string DateAndTime = now.ToString("yyyyMMddHHmmss");

                    WebDashboardExporter byeexporter = new WebDashboardExporter(_configurator);

                    foreach (ItemsDictionary dashboardName in dashs)
                    {
                        // The dashboard XML is read from
                        // <Impl>/<module>/intranet/<Dbcon>/DashboardWeb/<id>.xml. It is used only
                        // to find the layout height.
                        dashadress = (Impl + "/" + Dashboard_modulo + "/intranet/" + Dbcon + "/DashboardWeb/" + dashboardName.value + ".xml");
                        dashadress = dashadress.Replace("/", "/");

                        if (!Information.IsNumeric(ComponenteName))
                        {
                            ComponenteName = "1";
                        }
                        XDocument doc = XDocument.Load(dashadress);
                        // When item ids are given, each item is exported as
                        // <dashboard>_<item>_<timestamp>.xlsx plus a .png of the same name. Email
                        // is then cleared, so the mail type ends up empty.
                        if (RVID != "")
                        {
                            var ComponenteNames = RVID.Split("-");
                            for (int i = 0, loopTo = ComponenteNames.Length - 1; i <= loopTo; i++)
                            {
                                if (!String.IsNullOrEmpty(ComponenteNames[i]))
                                {
                                    filename = dashboardName.value + "_" + ComponenteNames[i] + "_" + DateAndTime + ".xlsx";
                                    if (!DefaultWebController.CaminhoDentroDaPasta(path, path + filename))
                                        throw new ArgumentException("Arquivo fora da pasta de exportação.");
                                    // The two streams are reused across items, so they are
                                    // truncated before each export to keep an earlier item's bytes
                                    // out of the next file.
                                    streamxlsx.SetLength(0);
                                    streamimg.SetLength(0);
                                    byeexporter.ExportDashboardItemToExcel(dashboardName.value, ComponenteNames[i], streamxlsx);
                                    byeexporter.ExportDashboardItemToImage(dashboardName.value, ComponenteNames[i], streamimg);
                                    streamimg.Position = 0;
                                    SaveFile(streamimg, path + filename.Replace("xlsx", "png"));
                                    streamxlsx.Position = 0;
                                    SaveFile(streamxlsx, path + filename);
                                    arquivos.Add(filename);
                                }
                            }
                            Email = "";
                        }
                        else
                        {
                            DashboardPdfExportOptions opt = new DashboardPdfExportOptions();

                            // The page height defaults to 768. It is replaced by the numeric Value
                            // of the first LayoutOptions Height element, but only when a Height
                            // with Mode "Fixed" exists. Parse errors leave 768.
                            var Newaltura = 768.ToString();
                            try
                            {
                                XElement height = doc.Descendants("Dashboard").Descendants("LayoutOptions").Descendants("Height")?.FirstOrDefault(d => d.Attribute("Mode").Value == "Fixed");
                                if (height != null)
                                {
                                    var nheight = doc.Descendants("Dashboard").Descendants("LayoutOptions").Descendants("Height").Select(d => d.Attribute("Value").Value)?.FirstOrDefault();
                                    if (Information.IsNumeric(nheight))
                                    {
                                        Newaltura = nheight;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                            filename = dashboardName.value + "_" + DateAndTime + ".png";
                            if (!DefaultWebController.CaminhoDentroDaPasta(path, path + filename))
                                throw new ArgumentException("Arquivo fora da pasta de exportação.");
                            stream.SetLength(0);
                            // The destination string "snapshot" switches the export to Excel with
                            // the current state. Any other destination gives a 1920-pixel-wide PDF
                            // at the chosen height.
                            if (Dashboar_Destino == "snapshot")
                            {
                                byeexporter.ExportToExcel(dashboardName.value, stream, dashboardState);
                                filepdf = dashboardName.value + "_" + DateAndTime + ".xlsx";
                            }
                            else
                            {
                                byeexporter.ExportToPdf(dashboardName.value, stream, new System.Drawing.Size(1920, int.Parse(Newaltura)), dashboardState, options);
                                filepdf = dashboardName.value + "_" + DateAndTime + ".pdf";
                            }
                            stream.Position = 0;
                            SaveFile(stream, path + filepdf);
                            try
                            {
                                // The preview PNG comes from the first page of the stream just
                                // exported. If rendering fails, the error is logged and the PNG
                                // name is still added to the attachment list.
                                using (MemoryStream pngStream = PdfToPng_Windows(stream))

                                {
                                    System.IO.File.WriteAllBytes(path + filename, pngStream.ToArray());
                                }
                            }
                            catch (Exception ex)
                            {
                                basecontroller.grava_log("Erro ao salvar imagem", ex.Message, "", 0);
                            }
                            arquivos.Add(filename);
                            // Any mail type other than "novo" is turned into "pdf" for the sender.
                            if (Email != "novo")
                            {
                                Email = "pdf";
                            }
                        }
                    }

                    // The mail type is passed for both of the last two arguments. An empty result
                    // means the mail was sent.
                    string resultado = basecontroller.EnviarDashboardUsuario(lusr, arquivos, Destino_Assunto, Destino_Msg, Email, Email);
                    if (resultado != "")
                    {
                        RespostaStatusMensagem<bool, string> retorno = new RespostaStatusMensagem<bool, string>(false, resultado);
                        return Json(retorno);
                    }
                    else
                    {
                        RespostaStatusMensagem<bool, string> retorno = new RespostaStatusMensagem<bool, string>(true, "Dados atualizados em: " + resultado);
                        return Json(retorno);
                    }
                }
            }
            catch (Exception ex)
            {
                basecontroller.grava_log("Erro ao mandar o email da dashboard", ex.Message, ex.ToString(), 0);
                RespostaStatusMensagem<bool, string> retorno = new RespostaStatusMensagem<bool, string>(false, "Erro ao enviar o dashboard por e-mail: " + ex.Message);
                return Json(retorno);
            }
            RespostaStatusMensagem<bool, string> retorno1 = new RespostaStatusMensagem<bool, string>(false, "Nenhum destinatário válido foi informado para o envio.");
            return Json(retorno1);
        }
        /// <summary>
        /// Renders the first page of a PDF as a PNG in a new stream positioned at 0, which the
        /// caller must dispose. The page is rasterized by Docnet within a 2000 by 2600 pixel box
        /// and encoded with ImageSharp.
        /// </summary>
        public static MemoryStream PdfToPng_Windows(MemoryStream pdfStream, int dpi = 300)
        {
            pdfStream.Position = 0;

            using (var docReader = DocLib.Instance.GetDocReader(pdfStream.ToArray(),
                   new PageDimensions(2000, 2600)))
            using (var pageReader = docReader.GetPageReader(0))
            {
                byte[] rawBytes = pageReader.GetImage();   // BGRA32
                int width = pageReader.GetPageWidth();
                int height = pageReader.GetPageHeight();

                // Docnet returns 4 bytes per pixel in BGRA order, so the buffer is reinterpreted
                // as Bgra32 pixels without copying before ImageSharp loads it.
                var pixels = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, SixLabors.ImageSharp.PixelFormats.Bgra32>(rawBytes);

                using (var image = SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.Bgra32>(pixels, width, height))
                {
                    MemoryStream ms = new MemoryStream();
                    image.Save(ms, new PngEncoder
                    {
                        CompressionLevel = PngCompressionLevel.DefaultCompression
                    });
                    ms.Position = 0;
                    return ms;
                }
            }
        }
        /// <summary>
        /// Builds a one-page PDF from an image file. The page is 20 points wider than the image and
        /// as tall as it, with margins of 15 at the top and right and 0 at the bottom and left. The
        /// image auto-scales to fit.
        /// </summary>
        private MemoryStream MakePdfFromImage(string nome)
        {
            var imgdata = iText.IO.Image.ImageDataFactory.Create(nome);
            var image = new iText.Layout.Element.Image(imgdata);

            float oldWidth = imgdata.GetWidth();  // dimensões originais
            float oldHeight = imgdata.GetHeight();

            PageSize newPageSize = new PageSize(oldWidth + 20, oldHeight);
            using (MemoryStream mspdf = new MemoryStream())
            {
                PdfWriter writer = new PdfWriter(mspdf);
                PdfDocument pdfDoc = new PdfDocument(writer);
                Document document = new Document(pdfDoc, newPageSize);

                document.SetMargins(15, 15, 0, 0);
                image.SetAutoScale(true);

                document.Add(image);

                document.Close();
                // The bytes are copied into a new stream before mspdf is disposed.
                // MemoryStream.ToArray still works after Document.Close has closed the writer's
                // stream.
                return new MemoryStream(mspdf.ToArray());
            }
        }
        /// <summary>
        /// Lists the dashboards in &lt;path&gt;/intranet/&lt;modulo&gt; in display order, with
        /// titles. Ordered ids take their INI positions and the rest fill the gaps.
        /// </summary>
        public List<DashboardsOrder> ObtenhaDashboardIdsOrdenado(string path, string modulo)
        {
            List<string> lista = new List<string>();
            List<DashboardsOrder> listaretorno = new List<DashboardsOrder>();
            path = path + "/intranet/" + modulo;
            string[] arquivos;
            arquivos = Directory.GetFiles(path);

            foreach (String nomeArq in arquivos)
            {
                FileInfo arq = new FileInfo(nomeArq);
                if (arq.Extension.Contains(".xml"))
                {
                    lista.Add(arq.Name.Substring(0, arq.Name.LastIndexOf(".xml")));
                }
            }

            // Slot array for positions 0 to 100. A position outside that range, or one that is not
            // a whole number, throws.
            string[] ttempArr = new string[101];

            System.Collections.ArrayList lnullArr = new System.Collections.ArrayList();

            int ttempI = 0;

            BaseController baseController = new BaseController();

            foreach (string directory2 in lista.ToList())
            {
                // Position comes from section DashboardOrdem, key = dashboard id, in
                // dashboard_ordem.ini. If two ids share a position, the later one overwrites the
                // earlier, which then drops out of the list.
                string ttemp = Strings.Trim(baseController.rread1(path + "/dashboard_ordem.ini", "DashboardOrdem", String.Format("{0}", directory2), ""));
                if (!string.IsNullOrEmpty(ttemp))
                    ttempArr[int.Parse(ttemp)] = directory2;
                else
                    lnullArr.Add(directory2);
            }
            ttempI = 0;
            // Each unordered id goes into the first empty slot. Example: a=2, c=0, b unset gives
            // slots [c, b, a].
            foreach (var item in lnullArr)
            {
                ttempI = 0;
                foreach (var i in ttempArr.ToList())
                {
                    if (string.IsNullOrEmpty(i))
                    {
                        ttempArr[ttempI] = item.ToString();
                        break;
                    }
                    ttempI++;
                }
            }
            List<string> sortedList = new List<string>();
            sortedList.AddRange(ttempArr);

            // Empty slots are removed, so gaps in the numbering do not show up as entries.
            sortedList.RemoveAll(x => string.IsNullOrEmpty(x));

            foreach (string arqname in sortedList)
            {
                DashboardsOrder dvo = new DashboardsOrder();
                dvo.Id = arqname;
                dvo.Name = obtenhaTituloDashboard(path + "/" + arqname + ".xml");
                listaretorno.Add(dvo);
            }
            return listaretorno;
        }
        /// <summary>
        /// Returns the Text attribute of the first Title element in the dashboard XML. Returns ""
        /// when the file is missing or has no such title.
        /// </summary>
        private string obtenhaTituloDashboard(string path)
        {
            if (System.IO.File.Exists(path))
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                XmlNodeList resultado = xmlDoc.DocumentElement.SelectNodes("//Title");
                if (resultado.Count > 0)
                {
                    XmlAttribute attValor = resultado.Item(0).Attributes["Text"];
                    if (attValor != null)
                    {
                        return attValor.InnerText;
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Exports the first dashboard found in the folder given at position 10 of DashboardInfo,
        /// as PDF or PNG, into the folder given at position 11. Returns "" on success or an error
        /// message.
        /// </summary>
        [HttpPost]
        public string sendpdf([FromBody] ISendpdf dados)
        {
            try
            {
                string DdashboardInfo = dados.DashboardInfo;
                string DashboardStorage = DdashboardInfo.Split('|')[1];
                string Dbcon = DdashboardInfo.Split('|')[6];
                string Provider = DdashboardInfo.Split('|')[7];
                string AppPath = DdashboardInfo.Split('|')[8];
                string Impl = DdashboardInfo.Split('|')[9];
                string DesignerEmail = DdashboardInfo.Split('|')[10];
                string RVID = DdashboardInfo.Split('|')[11];
                string filesstoragetype = DdashboardInfo.Split('|')[12];
                string pastaEmpresa = Directory.GetCurrentDirectory().Replace("\\", "/") + "/" + Dbcon;
                // The company folder, the DashboardWeb folder, the dashboard folder and the output
                // folder are all checked with CaminhoDentroDaPasta. If any check fails, nothing is
                // exported.
                if (!DefaultWebController.CaminhoDentroDaPasta(Directory.GetCurrentDirectory(), pastaEmpresa) || !DefaultWebController.CaminhoDentroDaPasta(pastaEmpresa + "/intranet", pastaEmpresa + "/intranet/" + Provider + "/DashboardWeb")
                    || !DefaultWebController.CaminhoDentroDaPasta(pastaEmpresa, DesignerEmail + "/") || !DefaultWebController.CaminhoDentroDaPasta(pastaEmpresa, RVID + "/"))
                {
                    return "Pasta fora da empresa.";
                }
                DashboardState dashboardState = new DashboardState();
                if (DashboardStorage != "null" && DashboardStorage != "")
                {
                    dashboardState.LoadFromJson(DashboardStorage);
                }
                DashboardPdfExportOptions options = new DashboardPdfExportOptions();
                options.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                options.DocumentScaleMode = DashboardExportDocumentScaleMode.AutoFitToPagesWidth;
                DashboardImageExportOptions imageoptions = new DashboardImageExportOptions();


                var newaltura = 768.ToString();
                WebDashboardExporter byeexporter = new WebDashboardExporter(_configurator);
                DashboardPdfExportOptions opt = new DashboardPdfExportOptions();

                // The dashboard is picked by position 1 in the folder's file listing, so exactly
                // which dashboard this is depends on that listing order.
                var dashboardSelected = ObtenhaDashboardIdPelaOrdem(DesignerEmail, 1);
                // The storage and connections must be set before the export, because the exporter
                // resolves the dashboard id and its data through _configurator.
                _configurator.SetDashboardStorage(new UserSpecificDataSourceStorage(Directory.GetCurrentDirectory().Replace("\\", "/") + "/" + Dbcon + "/intranet/" + Provider + "/DashboardWeb", Dbcon, AppPath, Provider, "", "", Impl));
                le_conexoes(_configurator, Impl, null, AppPath, "", Dbcon);
                _configurator.CustomExport += new CustomExportWebEventHandler(Custom_Export);
                MemoryStream stream = new MemoryStream();
                var filepdf = "";
                // Type "pdf" exports with default options and without the loaded state. Any other
                // type gives a 1920 by 768 PNG that applies the state.
                if (filesstoragetype == "pdf")
                {
                    filepdf = RVID + "/" + dashboardSelected + ".pdf";
                    byeexporter.ExportToPdf(dashboardSelected, stream);
                    stream.Seek(0, SeekOrigin.Begin);
                }
                else
                {
                    filepdf = RVID + "/" + dashboardSelected + ".png";
                    byeexporter.ExportToImage(dashboardSelected, stream, new System.Drawing.Size(1920, int.Parse(newaltura)), dashboardState, imageoptions);

                    stream.Seek(0, SeekOrigin.Begin);
                }
                SaveFile(stream, filepdf);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Exports the dashboard's grid or pivot item to Excel, zips it into the temp folder, and
        /// returns a DownloadExcel link to the zip.
        /// </summary>
        [HttpPost]
        public IActionResult Exportar_excel([FromBody] DashboardExportRequest request)
        {
            // A missing request or dashboard id is reported as a lost session.
            if (request == null || request.DashboardID == null)
            {
                RespostaStatusMensagem<bool, string> retorno1 = new RespostaStatusMensagem<bool, string>(false, "Perda de sessão, faça login novamente!");
                return Json(retorno1);
            }
            string fileapathxml = Directory.GetCurrentDirectory() + "/" + ContextManager.GetValue("lempresa") + "/intranet/" + ContextManager.GetValue("modulo") + "/DashboardWeb/" + request.DashboardID + ".xml";
            BaseController basecontroller = new BaseController();
            string dashboardfinalname = "";
            string componeteName = "gridDashboardItem1";

            var filterstates = request.filterStates;
            dashboardfinalname = request.DashboardID + ".xml";
            if (System.IO.File.Exists(fileapathxml))
            {
                var dashboard = new DevExpress.DashboardCommon.Dashboard();
                dashboard.LoadFromXml(fileapathxml);
                DashboardState dashboardState = new DashboardState();
                dashboardState.LoadFromJson(request.filterStates);
                // A grid named gridDashboardItem1 selects grid mode. Without it, the export uses
                // pivotDashboardItem1 from the original file.
                var item = dashboard.Items.FirstOrDefault(item => (item.ComponentName == componeteName)) as GridDashboardItem;
                var tempPath = Directory.GetCurrentDirectory() + "/" + ContextManager.GetValue("lempresa") + "/intranet/" + ContextManager.GetValue("modulo") + "/DashboardWeb_temp";
                if (!System.IO.Directory.Exists(tempPath))
                {
                    basecontroller.CreateDirectory1(tempPath);
                }
                if (item != null)
                {
                    componeteName = request.ComponenteName;
                    // TopN is switched off on every dimension of the grid. A dimension that throws
                    // is skipped. The changed dashboard is saved as <id>_topsem.xml in
                    // DashboardWeb_temp so the original file stays unchanged.
                    var dimensions = ((DevExpress.DashboardCommon.DataDashboardItem)item).GetDimensions();
                    if (dimensions != null)
                    {
                        //tratamento para pegar as top dimensões (onde o filtro de catalogo logistico não ocorre) 
                        foreach (DevExpress.DashboardCommon.Dimension dimension in (dimensions as System.Collections.Generic.IEnumerable<DevExpress.DashboardCommon.Dimension>))
                        {
                            try
                            {
                                dimension.TopNOptions.Enabled = false;
                            }
                            catch
                            {
                                //não faz nada só para a etapa
                            }
                        }
                    }
                    // In grid mode the component exported is the one named in the request, taken
                    // from the modified copy.
                    tempPath = tempPath + "/" + request.DashboardID + "_topsem.xml";
                    dashboardfinalname = request.DashboardID + "_topsem";
                    dashboard.SaveToXml(tempPath);
                }
                else
                {
                    componeteName = "pivotDashboardItem1";
                    dashboardfinalname = request.DashboardID;
                }


                var lmempresadir = ContextManager.GetValue("lempresa");
                var login = ContextManager.GetValue("login");
                var adm = ContextManager.GetValue("adm");
                var modulo = ContextManager.GetValue("modulo");
                var dashboardOrd = new Prop();
                dashboardOrd.path = System.IO.Directory.GetCurrentDirectory() + "/" + lmempresadir;
                dashboardOrd.dashboardIdSelected = dashboardfinalname;
                dashboardOrd.modulo = this.modulo;
                dashboardOrd.login = login;
                var layoutnames = ObterFiltrosPreDefinidos(dashboardOrd);
                // A new local configurator is used here, so events and storage set on the shared
                // _configurator do not apply to this export.
                DevExpress.DashboardWeb.DashboardConfigurator _configurator = new DashboardConfigurator();
                _configurator.AllowExecutingCustomSql = true;
                CustomProvider provider = new CustomProvider();
                _configurator.SetConnectionStringsProvider(provider);
                // The storage folder must match the mode: pivot exports read DashboardWeb and grid
                // exports read the _topsem copy in DashboardWeb_temp.
                if (componeteName == "pivotDashboardItem1")
                {
                    _configurator.SetDashboardStorage(new UserSpecificDataSourceStorage(Directory.GetCurrentDirectory() + "/" + ContextManager.GetValue("lempresa") + "/intranet/" + ContextManager.GetValue("modulo") + "/DashboardWeb/", lmempresadir, login, modulo, dashboardfinalname, "", ""));
                }
                else
                {
                    _configurator.SetDashboardStorage(new UserSpecificDataSourceStorage(Directory.GetCurrentDirectory() + "/" + ContextManager.GetValue("lempresa") + "/intranet/" + ContextManager.GetValue("modulo") + "/DashboardWeb_temp/", lmempresadir, login, modulo, dashboardfinalname, "", ""));

                }
                var exportModoCliente = ContextManager.GetValue("ativarocultarmodocliente");

                le_conexoes(_configurator, adm, null, login, "", lmempresadir);

                var tempPathdow = Directory.GetCurrentDirectory() + "/temp";
                if (!System.IO.Directory.Exists(tempPathdow))
                {
                    basecontroller.CreateDirectory1(tempPathdow);

                }
                // The output is named after user, module and company, so each new export by the
                // same user in the same module overwrites the last one.
                string filaname = Directory.GetCurrentDirectory() + "/temp/" + login + "_" + this.modulo + "_" + lmempresadir + ".xlsx";

                DevExpress.DashboardWeb.WebDashboardExporter byeexporter = new WebDashboardExporter(_configurator);

                MemoryStream stream = new MemoryStream();
                byeexporter.ExportDashboardItemToExcel(dashboardfinalname, componeteName, stream, dashboardState);
                stream.Seek(0, SeekOrigin.Begin);
                SaveFile(stream, filaname);
                // The Excel file is zipped at the archive root and the zip is written next to it
                // with the same name.
                using (ZipFile zip = new ZipFile())
                {
                    zip.AddFile(filaname, "");
                    zip.Save(filaname.Replace(".xlsx", ".zip"));
                }
                // The link carries the full server path of the zip. DownloadExcel accepts it
                // because the file is under the temp folder.
                var dwnd = "/DefaultDashboard/DownloadExcel?fileName=" + filaname.Replace(".xlsx", ".zip");
                RespostaExportacao<bool, string> resultado = new RespostaExportacao<bool, string>(true, dwnd);
                return Json(resultado);
            }
            RespostaStatusMensagem<bool, string> retorno = new RespostaStatusMensagem<bool, string>(false, "Erro ao exportar!");
            return Json(retorno);
        }
        #endregion
    }
}
