/*
 * Imports a ZIP of web dashboards into a project folder of the current company. The upload is
 * saved to a temp folder and checked by DashboardImportArchive, and the target project is taken
 * from the form, the archive's manifest, the file name or the session. The archive is then read in
 * ordered passes: dashboard XML files first, which fill a map from archived name to stored name,
 * then the root INI files, then the per-dashboard INI files under formatacoes/, then images and
 * data sources. The later passes use that map to rename INI sections and folders so they follow
 * any dashboard renamed on a name clash. DentroDaPasta keeps extracted paths inside their target
 * folder, and ExtrairTextoDocumento returns plain text from an uploaded file, chosen by its
 * extension.
 */
using DevExpress.Utils;
using DevExpress.Xpo;
using DevExpress.DataAccess;
using DevExpress.AspNetCore.Reporting.QueryBuilder;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.DataFederation;
using DevExpress.DataAccess.Excel;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.Web;
using DevExpress.Xpo;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.Extensions;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web;
using MadMilkman.Ini;
using ExcelDataReader;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DevExpress.Utils;
using DevExpress.XtraCharts;
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using System.Data.OleDb;
using System.Data.Common;
using System.Data.SQLite;
using System.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Cors;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Mvc.Razor.Internal;
using System.Net.Mail;
using System.Security.Principal;
using System.DirectoryServices;
using System.Security.Cryptography;
using System.Text.Json;
using RestSharp;
using RestSharp.Authenticators;
using Microsoft.AspNetCore.Http.Features;
using System.Data.SqlClient;
using System.Data.Sql;
using MySql.Data.MySqlClient;
using Microsoft.AspNetCore.Authorization;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.Utils;
using DevExpress.XtraReports.Web;
using DevExpress.XtraReports.UI;
using Microsoft.Extensions.Primitives;
using System.Text.Json.Nodes;
using System.Net.Sockets;
using System.Buffers.Text;
using System.Buffers;
using static System.Net.Mime.MediaTypeNames;
using System.Net.NetworkInformation;
using System.Reflection.PortableExecutable;
using System.IO.Compression;
using TelleNo.Architecture.Web.Services;
using static TelleNo.Architecture.Web.Controllers.BaseController;
using static TelleNo.Architecture.Web.Controllers.DefaultWebController;


namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Every outcome, including failures, is returned as JSON with valid and message rather
        /// than as an HTTP error status. Files written before a failure are left on disk, because
        /// nothing is rolled back.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Importardash()
        {
            // Progress marker that is set at points in the formatacoes pass and appended to the
            // error message by the outer catch. It stays 0 when the failure happens before that
            // pass.
            int posx = 0;
            try
            {
                // Only the first uploaded file is used. Any other files in the form are ignored.
                if (Request.Form.Files.Count == 0)
                {
                    return Json(new { valid = false, message = "Selecione um arquivo!" });
                }

                IFormFile file = Request.Form.Files[0];
                // The extension is checked by name only. Whether the content is a usable archive
                // is checked later by DashboardImportArchive.Validate.
                if (!Path.GetExtension(file.FileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    return Json(new { valid = false, message = "Selecione um arquivo ZIP." });
                }

                // LimparPasta is later compared case-sensitively with "true", so "True" or a
                // missing field leaves the dashboard folder as it is.
                StringValues LimparPasta = Request.Form["LimparPasta"];
                StringValues TipoImportacao = Request.Form["TipoImportacao"];
                // Only "S", in any case, selects overwrite mode. Any other value, including a
                // missing field, selects merge mode: existing dashboards are kept, clashing
                // imports are renamed and existing INI files are merged key by key.
                bool tipoimpo = string.Equals(TipoImportacao, "S", StringComparison.OrdinalIgnoreCase);


                // A non-empty ProjetoDestino wins over both the manifest and the session when the
                // project is resolved below.
                string ProjetoDestino = Request.Form["projeto"];
                // EnvioPadrao is true only for the text "true" in any case. It lets the project be
                // read from the archive when no destination is given.
                bool EnvioPadrao = string.Equals(Request.Form["IdentificarProjetoArquivo"], "true", StringComparison.OrdinalIgnoreCase);


                // Holds the number of dashboard names mapped in the first pass. If it stays 0, the
                // request fails at the end even if INI, image or data source files were already
                // written.
                int QdExportada = 0;
                if (file != null && file.Length > 0)
                {
                    // Path.GetFileName drops any directory part the client sent with the name. A
                    // previous upload of the same name is deleted so the new one replaces it.
                    string tempPath = Path.Combine(mpathr(), "temp");
                    Directory.CreateDirectory(tempPath);
                    var filePath = Path.Combine(tempPath, Path.GetFileName(file.FileName));
                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                    }
                    string erroUpload;
                    // somente grava quando tem o arquivo válido
                    if (file.Length > 0)
                    {
                        // sobe writes the upload to filePath and returns an empty string on
                        // success. Any other text is treated as an error message and passed
                        // through traduz.
                        erroUpload = await sobe(filePath, file);
                        if (erroUpload != "")
                        {
                            erroUpload = traduz("Erro ao subir imagem: " + erroUpload);
                            return Json(new { valid = false, message = erroUpload });
                        }
                    }
                    else
                    {
                        return Json(new { valid = false, message = "Arquivo de importação zerado!" });
                    }


                    // The archive is opened here only for validation and is disposed before it is
                    // reopened for import. An exception from Validate reaches the outer catch and
                    // ends the request.
                    using (var archive = ZipFile.OpenRead(filePath))
                    {
                        DashboardImportArchive.Validate(archive);
                    }

                    // The project is chosen in this order: the form field, then, when EnvioPadrao
                    // is set, the manifest inside the ZIP or else a guess from the ZIP's file
                    // name, and otherwise the session's modulo.
                    if (!string.IsNullOrWhiteSpace(ProjetoDestino))
                    {
                        modulo = NormalizarNomeProjetoImportacao(ProjetoDestino);
                    }
                    else if (EnvioPadrao)
                    {
                        string projetoDoArquivo = LerProjetoManifestoExportacao(filePath);
                        modulo = !string.IsNullOrWhiteSpace(projetoDoArquivo)
                            ? NormalizarNomeProjetoImportacao(projetoDoArquivo)
                            : InferirProjetoPeloNomeArquivo(file.FileName);
                    }
                    else
                    {
                        modulo = NormalizarNomeProjetoImportacao(Session("modulo"));
                    }

                    // An empty result from every source stops the import before any file is
                    // extracted.
                    if (string.IsNullOrWhiteSpace(modulo))
                    {
                        return Json(new { valid = false, message = "Não foi possível identificar o projeto pelo arquivo. Selecione o projeto de destino e tente novamente." });
                    }

                    // The project must already exist for the company held in the session. The
                    // import never creates it.
                    if (!ProjetoDashboardWebExiste(modulo, Session("lempresa")))
                    {
                        return Json(new { valid = false, message = $"O projeto '{modulo}' não existe nesta empresa. Crie-o antes ou marque um projeto de destino existente." });
                    }

                    // Folder of the project: for example, modulo "vendas" gives mpath("") +
                    // "/intranet/vendas". Dashboards go in its DashboardWeb subfolder and the root
                    // INI files go directly in it.
                    string caminho = string.Concat(mpath(""), "/intranet/", modulo);
                    if (System.IO.Path.GetExtension(file.FileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // A failure while logging is ignored so that it cannot block the
                            // import.
                            grava_log_operacoes(Session("login"), modulo, Session("lempresa"), "Importação de aba: " + file.FileName, "");
                        }
                        catch { }
                        long fileLength = file.Length;
                        byte[] fileData = new byte[fileLength + 1 + 1]; // buffer extra...
                        Func<Stream> getStream = () => file.OpenReadStream();
                        MemoryStream memoryStream = new MemoryStream(fileData);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        // ExtractToFile does not create folders, so DashboardWeb must exist before
                        // the first pass. CreateDirectory does nothing when the folder is already
                        // there.
                        System.IO.Directory.CreateDirectory(caminho + "/DashboardWeb");

                        // Se "LimparPasta" for true, limpa a pasta antes da importação
                        if (LimparPasta == "true")
                        {
                            // Only the top-level files of DashboardWeb are deleted, and its
                            // subfolders are kept. An error here returns before anything from the
                            // archive is extracted.
                            try
                            {
                                string folder = Path.Combine(caminho, "DashboardWeb");
                                if (Directory.Exists(folder))
                                {
                                    // Apaga somente os arquivos da pasta
                                    var files = Directory.GetFiles(folder);
                                    foreach (var f in files)
                                    {
                                        System.IO.File.Delete(f);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return Json(new { valid = false, message = "Erro ao limpar pasta: " + ex.Message });
                            }
                        }

                        // The archive is reopened from the saved temp file. All four passes below
                        // read this one archive.
                        using (var fileStream = System.IO.File.OpenRead(filePath))
                        using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Read))
                        {

                            // Processa os arquivos .xml
                            if (archive.Entries.Count > 0)
                            {
                                //ler primeiro os nomes das abas/dashboard que mudaram para poder usar nos arquivos de estilo
                                Dictionary<string, string> abasrenomeadas = new Dictionary<string, string>();

                                // Entries are sorted by full name, so when two entries resolve to
                                // the same dashboard, that order decides which one is handled
                                // first.
                                foreach (var entry in archive.Entries.OrderBy(x => x.FullName))
                                {
                                    // Target folder for dashboard XML files. Every pass after this
                                    // one looks up abasrenomeadas to find the stored name of a
                                    // dashboard.
                                    string novo_caminho_dash = caminho + "/DashboardWeb/";
                                    if (tipoimpo)
                                    {
                                        // DashboardName returns null for entries that are not
                                        // dashboards, and those entries are skipped in both modes.
                                        if (DashboardImportArchive.DashboardName(entry.FullName) != null)
                                        {
                                            string nomfile = DashboardImportArchive.DashboardName(entry.FullName);
                                            // Two entries that resolve to the same dashboard name
                                            // share one mapping, and the later entry's file
                                            // replaces the earlier one.
                                            abasrenomeadas[nomfile] = nomfile;
                                            string entryPath = Path.Combine(novo_caminho_dash, nomfile);
                                            // In overwrite mode a dashboard file with the same
                                            // name on disk is replaced, and its name maps to
                                            // itself.
                                            entry.ExtractToFile(entryPath, true);
                                        }
                                    }
                                    else
                                    {
                                        // In merge mode, entries whose path contains
                                        // DashboardWeb_backup are not imported.
                                        if (DashboardImportArchive.DashboardName(entry.FullName) != null && !entry.FullName.Contains("DashboardWeb_backup"))
                                        {
                                            string novonomfile = DashboardImportArchive.DashboardName(entry.FullName);
                                            string novo_arquivo = Path.Combine(caminho + "/DashboardWeb/", novonomfile);
                                            // The name clash is checked against the files on disk,
                                            // which include dashboards extracted earlier in this
                                            // same loop.
                                            if (!System.IO.File.Exists(novo_arquivo))
                                            {
                                                // A second entry with the same dashboard name finds
                                                // the file now present and takes the rename branch.
                                                // Add then throws on the repeated key, and the outer
                                                // catch reports that as an import error.
                                                abasrenomeadas.Add(novonomfile, novonomfile);
                                                entry.ExtractToFile(novo_arquivo, true);
                                            }
                                            else
                                            {
                                                //caso já exista um arquivo com o mesmo nome, renomeia.
                                                Random random = new Random();
                                                // Next(0, 1000000) gives a value from 0 to 999999.
                                                int randomNumber = random.Next(0, 1000000);

                                                // The format pads the number to six digits: 4217
                                                // gives "dashboard004217.xml".
                                                string novoname = "dashboard" + randomNumber.ToString("000000") + ".xml";
                                                string antigo = novonomfile;

                                                // The map keeps the archived name as its key so that
                                                // the INI passes can find the new name, for example
                                                // "vendas.xml" mapped to "dashboard004217.xml".
                                                abasrenomeadas.Add(antigo, novoname);
                                                string novocaminhoarquivo_n = Path.Combine(novo_caminho_dash, novoname);
                                                entry.ExtractToFile(novocaminhoarquivo_n, true);
                                            }

                                        }

                                    }
                                }


                                // The count is the number of distinct archived dashboard names
                                // that were mapped.
                                QdExportada = abasrenomeadas.Count;

                                // Processa arquivos .ini da raiz (sem barra)para selecionar ordem .....
                                foreach (var entry in archive.Entries.OrderBy(x => x.FullName))
                                {
                                    // Only these five root files are handled, matched by exact,
                                    // case-sensitive name. A file with one of these names inside a
                                    // folder does not match.
                                    if (entry.FullName.Equals("dashboard_ordem.ini") || entry.FullName.Equals("formatacao.ini") || entry.FullName.Equals("configtimer.ini") || entry.FullName.Equals("stateDashboard.ini") || entry.FullName.Equals("paramConexao.ini"))
                                    {
                                        if (!entry.FullName.Contains("formatacoes/"))
                                        {
                                            string entryPath = Path.Combine(caminho, entry.FullName);
                                            // A new file, or any file in overwrite mode, is
                                            // extracted whole. Otherwise the archived keys are
                                            // merged into the existing file.
                                            if (tipoimpo || !System.IO.File.Exists(entryPath))
                                            {
                                                entry.ExtractToFile(entryPath, true);
                                            }
                                            else
                                            {
                                                // Merge: the archived INI is loaded from the entry
                                                // and each key is written by wwrite into the
                                                // existing file at entryPath.
                                                IniFile fl = new IniFile();
                                                using (Stream stream = entry.Open())
                                                {
                                                    fl.Load(stream);
                                                }
                                                foreach (IniSection section in fl.Sections)
                                                {
                                                    string sectionName = section.Name;
                                                    foreach (IniKey key in section.Keys)
                                                    {
                                                        string keyName = key.Name;
                                                        string value = key.Value;
                                                        // In formatacao.ini and paramConexao.ini each
                                                        // section is named after a dashboard, so its name
                                                        // must follow the rename. The other three files keep
                                                        // their section names unchanged.
                                                        if (entry.FullName.Equals("formatacao.ini") || entry.FullName.Equals("paramConexao.ini")) //por causa das duas
                                                        {
                                                            if (sectionName.Contains("_"))
                                                            {
                                                                // Only the first two parts of the split are used:
                                                                // "vendas_3_x" gives dashName "vendas" and coluna
                                                                // "3", and "_x" is dropped.
                                                                var dashx = sectionName.Split('_');
                                                                string dashName = dashx[0].Trim();
                                                                string coluna = dashx[1].Trim();
                                                                // FirstOrDefault on the dictionary returns a pair
                                                                // with a null Value when no key matches. This skips
                                                                // sections of dashboards that were not imported in
                                                                // this run. ".xml" is added because the map keys are
                                                                // file names.
                                                                KeyValuePair<string, string> ab = abasrenomeadas.FirstOrDefault(x => x.Key == dashName + ".xml");
                                                                if (ab.Value != null)
                                                                {
                                                                    // Example: with "vendas.xml" mapped to
                                                                    // "dashboard004217.xml", section "vendas_3" becomes
                                                                    // "dashboard004217_3".
                                                                    string novonomesecao = ab.Value.Substring(0, ab.Value.IndexOf(".xml")) + "_" + coluna;
                                                                    wwrite(entryPath, novonomesecao, keyName, value, caminho);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A section without an underscore is named after the
                                                                // dashboard alone, so the whole name is looked up.
                                                                KeyValuePair<string, string> ab = abasrenomeadas.FirstOrDefault(x => x.Key == sectionName + ".xml");
                                                                if (ab.Value != null)
                                                                {
                                                                    string novonomesecao = (ab.Value != null) ? ab.Value.Substring(0, ab.Value.IndexOf(".xml")) : string.Empty;
                                                                    wwrite(entryPath, novonomesecao, keyName, value, caminho);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // The other root files are merged key by key under
                                                            // their original section names.
                                                            wwrite(entryPath, sectionName, keyName, value, caminho);
                                                        }

                                                    }
                                                }
                                            }

                                        }
                                    }
                                }

                                //fazer os estilo/conexões

                                foreach (var entry in archive.Entries.OrderBy(x => x.FullName))
                                {
                                    // Progress markers in this pass are reported by the outer
                                    // catch if an exception escapes this loop's handlers.
                                    posx = 38;

                                    // Backslashes are turned into forward slashes so that entries
                                    // written with either separator match the prefix and path
                                    // tests below.
                                    string normalized = entry.FullName.Replace('\\', '/');
                                    //só o que começa com formatacoes/
                                    if (normalized.StartsWith("formatacoes/", StringComparison.OrdinalIgnoreCase) && normalized.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
                                    {
                                        int posix = normalized.IndexOf("/");
                                        try
                                        {
                                            posx = 40;
                                            // Example: "formatacoes/vendas/cores.ini" gives
                                            // restante "vendas/cores.ini" and dashboardId
                                            // "vendas". Files placed directly in formatacoes/,
                                            // with no second slash, are not imported.
                                            string restante = normalized.Substring(normalized.IndexOf("/") + 1);
                                            if (restante.IndexOf("/") >= 0)
                                            {
                                                string dashboardId = restante.Substring(0, restante.IndexOf("/"));
                                                posx = 39;
                                                KeyValuePair<string, string> ab = abasrenomeadas.FirstOrDefault(x => x.Key == dashboardId + ".xml");
                                                posx = 1;
                                                // Folders of dashboards that were not imported in
                                                // this run are skipped.
                                                if (ab.Value != null)
                                                {
                                                    // Replace changes every "/vendas/" segment in the
                                                    // path to the new base name, giving for example
                                                    // "formatacoes/dashboard004217/cores.ini".
                                                    string novoarquivox = normalized.Replace("/" + dashboardId + "/", "/" + ab.Value.Replace(".xml", "") + "/");
                                                    string entryPath = Path.Combine(caminho, novoarquivox);
                                                    // Targets that resolve outside caminho/formatacoes,
                                                    // for example through ".." segments, are skipped.
                                                    if (!DentroDaPasta(Path.Combine(caminho, "formatacoes"), entryPath))
                                                    {
                                                        continue;
                                                    }

                                                    string pasta = Path.GetDirectoryName(entryPath);
                                                    if (!Directory.Exists(pasta))
                                                    {
                                                        Directory.CreateDirectory(pasta);
                                                    }

                                                    // Despite its name, this is true when the file
                                                    // already exists. Extraction happens in overwrite
                                                    // mode or when the file is absent, and merging
                                                    // happens otherwise.
                                                    bool arquivoSerNaoExiste = System.IO.File.Exists(entryPath);
                                                    if (tipoimpo || !arquivoSerNaoExiste)
                                                    {
                                                        entry.ExtractToFile(entryPath, true);
                                                    }
                                                    else
                                                    {
                                                        // The merge follows the same section renaming as
                                                        // formatacao.ini. Sections of dashboards not in the
                                                        // map are dropped.
                                                        IniFile fl = new IniFile();
                                                        using (Stream stream = entry.Open())
                                                        {
                                                            fl.Load(stream);
                                                        }
                                                        foreach (IniSection section in fl.Sections)
                                                        {
                                                            string sectionName = section.Name;
                                                            foreach (IniKey key in section.Keys)
                                                            {
                                                                string keyName = key.Name;
                                                                string value = key.Value;
                                                                posx = 2;
                                                                if (sectionName.Contains("_"))
                                                                {
                                                                    var dashx = sectionName.Split('_');
                                                                    string dashName = dashx[0].Trim();
                                                                    posx = 3;
                                                                    int jjz = dashx.Length;
                                                                    posx = 4;
                                                                    KeyValuePair<string, string> ac = abasrenomeadas.FirstOrDefault(x => x.Key == dashName + ".xml");
                                                                    if (ac.Value != null)
                                                                    {
                                                                        try
                                                                        {
                                                                            posx = 5;
                                                                            // Index 1 is always present because the section name
                                                                            // contains "_", so the split gives at least two
                                                                            // parts.
                                                                            string coluna = dashx[1].Trim();
                                                                            string novonomesecao = ac.Value.Substring(0, ac.Value.IndexOf(".xml")) + "_" + coluna;
                                                                            wwrite(entryPath, novonomesecao, keyName, value, caminho);
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            // An error on one key is swallowed, and the
                                                                            // remaining keys of the file are still written.
                                                                            string ss = ex.Message;
                                                                        }
                                                                    }
                                                                }
                                                                else

                                                                {
                                                                    posx = 22;
                                                                    try
                                                                    {
                                                                        KeyValuePair<string, string> ad = abasrenomeadas.FirstOrDefault(x => x.Key == sectionName + ".xml");
                                                                        if (ad.Value != null)
                                                                        {
                                                                            string novonomesecao = (ad.Value != null) ? ad.Value.Substring(0, ad.Value.IndexOf(".xml")) : string.Empty;
                                                                            wwrite(entryPath, novonomesecao, keyName, value, caminho);
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        string ss = ex.Message;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // An error on one entry is swallowed, and the loop
                                            // goes on to the next entry.
                                            string ss = ex.Message;
                                        }
                                    }
                                }



                                //imagens
                                posx = 55;

                                // Processa os arquivos dentro da pasta "images/"
                                var caminhoimagem = Path.Combine(mpathr(), "wwwroot", "images");
                                // Processa os arquivos dentro da pasta "Datasources/"
                                var caminhoconexao = Path.Combine(Directory.GetCurrentDirectory(), Session("lempresa"), "datasources", modulo);


                                // Images go to the shared wwwroot/images folder under mpathr(),
                                // not to the project folder. Data sources go to <current
                                // directory>/<company>/datasources/<modulo>. Both are extracted
                                // with overwrite in either import mode.
                                foreach (var entry in archive.Entries.OrderBy(x => x.FullName))
                                {

                                    // Normaliza as barras (caso venham como \ no ZIP)
                                    string normalized = entry.FullName.Replace('\\', '/');
                                    // Requiring a "." skips folder entries such as
                                    // "images/icons/", which have no file to extract.
                                    if (normalized.StartsWith("images/", StringComparison.OrdinalIgnoreCase) && normalized.Contains("."))
                                    {
                                        // Remove o prefixo "images/" para obter o caminho relativo desejado
                                        string caminhoRelativo = normalized.Substring("images/".Length);
                                        string entryPath = Path.Combine(caminhoimagem, caminhoRelativo);
                                        // Targets that resolve outside the images folder are
                                        // skipped.
                                        if (!DentroDaPasta(caminhoimagem, entryPath))
                                        {
                                            continue;
                                        }

                                        // Cria a pasta correspondente caso ela não exista
                                        string pasta = Path.GetDirectoryName(entryPath);
                                        if (!Directory.Exists(pasta))
                                        {
                                            Directory.CreateDirectory(pasta);
                                        }

                                        // Errors while extracting an image are not caught here.
                                        // They end the whole request through the outer catch,
                                        // after the dashboards and INI files are already written.
                                        entry.ExtractToFile(entryPath, true);
                                    }

                                    try
                                    {
                                        // Errors on a data source entry are swallowed, so one bad
                                        // entry does not stop the rest of the import.
                                        if (normalized.StartsWith("Datasources/", StringComparison.OrdinalIgnoreCase) && normalized.Contains("."))
                                        {
                                            // Remove o prefixo "Datasources/" para obter o caminho relativo desejado
                                            string caminhoRelativo = normalized.Substring("Datasources/".Length);
                                            string entryPath = Path.Combine(caminhoconexao, caminhoRelativo);
                                            if (!DentroDaPasta(caminhoconexao, entryPath))
                                            {
                                                // Targets that resolve outside the project's data
                                                // source folder are skipped.
                                                continue;
                                            }

                                            // Cria a pasta correspondente caso ela não exista
                                            string pasta = Path.GetDirectoryName(entryPath);
                                            if (!Directory.Exists(pasta))
                                            {
                                                Directory.CreateDirectory(pasta);
                                            }

                                            entry.ExtractToFile(entryPath, true);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }



                                }

                                //pasta Datasources, tem que passar um nível pra trás
                                try
                                {
                                    // An entry such as "Datasources/Datasources/a.xml" lands in
                                    // caminhoconexao/Datasources. Its top-level files are moved up
                                    // one level into caminhoconexao, and subfolders and the
                                    // emptied folder are left in place.
                                    var caminhoconexaox = Path.Combine(caminhoconexao, "Datasources");
                                    if (Directory.Exists(caminhoconexaox))
                                    {
                                        string[] archivosx = Directory.GetFiles(caminhoconexaox);

                                        foreach (string filex in archivosx)
                                        {
                                            string nomeArquivox = Path.GetFileName(filex);
                                            string caminhoDestinox = Path.Combine(caminhoconexao, nomeArquivox);

                                            // Apaga o arquivo de destino se já existir
                                            if (System.IO.File.Exists(caminhoDestinox))
                                            {
                                                // File.Move without an overwrite flag throws when
                                                // the target exists, so an existing target file is
                                                // deleted first.
                                                System.IO.File.Delete(caminhoDestinox);
                                            }

                                            // Move o arquivo
                                            System.IO.File.Move(filex, caminhoDestinox);

                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                }

                            }
                        }
                    }
                }
                else
                {
                    return Json(new { valid = false, message = "Arquivo de importação não informado!" });
                }

                // An archive with no dashboard entries is reported as a failure even though its
                // other files may already have been extracted.
                if (QdExportada == 0)
                {
                    return Json(new { valid = false, message = "Nenhum dashboard foi importado." });
                }

                // Both context values are cleared only on success, just before the success
                // response.
                ContextManager.SetValue("nn", "");
                ContextManager.SetValue("dsto", "");
                return Json(new { valid = true, message = QdExportada.ToString() + " dashboard(s) importado(s)." });
            }
            catch (Exception ex)
            {
                // The posx marker in the message shows how far the formatacoes pass had got before
                // the failure.
                return Json(new { valid = false, message = "Erro ao importar: " + ex.Message + " posic: " + posx.ToString() });
            }
        }


        /// <summary>
        /// Both paths are made absolute with GetFullPath, which resolves ".." segments. A separator
        /// is added to the base so that a sibling folder whose name only starts with the same text
        /// does not match. Example: with base "/srv/p/images", "/srv/p/images2/a.png" is rejected
        /// and "/srv/p/images/a.png" is accepted. The comparison ignores case.
        /// </summary>
        private static bool DentroDaPasta(string pastaBase, string caminhoArquivo)
        {
            string baseCompleta = Path.GetFullPath(pastaBase);
            if (!baseCompleta.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseCompleta += Path.DirectorySeparatorChar;
            string completo = Path.GetFullPath(caminhoArquivo);
            return completo.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an empty string when the file is missing or its type is not handled, so callers
        /// cannot tell an empty document from an unknown one.
        /// </summary>
        private async Task<string> ExtrairTextoDocumento(string arquivoId)
        {
            // GetFileName keeps only the name, so only files directly in the upload folder can be
            // reached. A null id becomes "", which points at the folder itself, and File.Exists
            // then returns false.
            string caminho = Path.Combine(mpath(""), "upload", Path.GetFileName(arquivoId ?? ""));
            if (!System.IO.File.Exists(caminho))
                return "";

            // The extension is lower-cased so that, for example, ".PDF" matches the ".pdf" case.
            string extensao = Path.GetExtension(caminho).ToLowerInvariant();
            switch (extensao)
            {
                case ".pdf":
                    return await ExtrairTextoPdfComFallbackAsync(caminho);
                case ".csv":
                case ".txt":
                    // CSV and TXT are returned as raw text, with no parsing of columns.
                    return await System.IO.File.ReadAllTextAsync(caminho);
                case ".xlsx":
                case ".xls":
                    return await ExcelToTextAsync(caminho);
                case ".docx":
                    // The Word document is opened read-only, and only the body text is returned,
                    // without headers, footers or formatting.
                    using (var doc = WordprocessingDocument.Open(caminho, false))
                    {
                        // Each null step in the chain, such as a missing main part or body, gives
                        // an empty string instead of an exception.
                        return doc.MainDocumentPart?.Document?.Body?.InnerText ?? "";
                    }
                default:
                    return "";
            }
        }

    }
}
