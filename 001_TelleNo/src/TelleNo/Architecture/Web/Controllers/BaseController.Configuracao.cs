/*
 * Collects configuration, path, logging, session-tracking and file helpers shared by every
 * controller built on this base. Settings go through cread and cwrite: any target whose name
 * contains "config.ini" is routed to the SQLite "config" table, and any other path is read and
 * written as plain "key = value" text lines. le_config reads a key from a config table already
 * loaded into memory. Logged-in users sit in the shared UsersLogged list, and every read or change
 * of that list takes the padlock lock; removing a user also clears that user's ContextManager
 * context. Paths are built from the process working directory, and the log writers keep text files
 * under its "log" folder.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Text;

using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.IO.Image;
using System.Runtime.InteropServices;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Controller
    {
        /// <summary>
        /// Writes a one-page PDF to nw1 whose page is exactly as large as the image at mens, so a
        /// 800x600 image gives an 800x600 page with the image scaled to fill it.
        /// </summary>
        public void ImgPdf(string mens, string nw1)
        {

            ImageData imageData = ImageDataFactory.Create(mens);
            iText.Layout.Element.Image image1 = new iText.Layout.Element.Image(imageData);
            // The image's own width and height give both the page size and the scaled image size,
            // so the picture keeps its proportions.
            float k = imageData.GetWidth();
            float k1 = imageData.GetHeight();
            PdfWriter writer = new PdfWriter(nw1);
            Document doc = new Document(new PdfDocument(writer),
                     new iText.Kernel.Geom.PageSize(k, k1));
            doc.SetMargins(5, 5, 5, 5);
            image1.ScaleAbsolute(k, k1);
            doc.Add(image1);
            // Closing the Document also closes the PdfDocument and its writer, which finishes the
            // file; without this call the PDF on disk is left incomplete.
            doc.Close();

        }

        public void CreateDirectory1(string path)
        {
            // Directory.CreateDirectory does not fail when the folder already exists, so callers
            // can run this on every request.
            System.IO.Directory.CreateDirectory(path);
            chmod(path);
        }

        public void chmod(string path)
        {
        }

        public bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }





        /// <summary>
        /// Returns the vlr column of the row whose vkey column equals txt, trimmed. An empty vkey
        /// or vlr falls back to "key" and "value". It returns def when the table is null, has no
        /// rows or lacks the key column, and also when no row matches.
        /// </summary>
        public string le_config(string txt, DataTable dt1c, string vkey = "key", string vlr = "value", string def = "")
        {
            if (string.IsNullOrEmpty(vkey))
            {
                vkey = "key";
            }
            if (string.IsNullOrEmpty(vlr))
            {
                vlr = "value";
            }

            if (dt1c != null && dt1c.Rows.Count > 0 && dt1c.Columns[vkey] != null)
            {
                  DataColumn column = dt1c.Columns[vkey];
                  if (column != null)
                    {
                    // Rows.Find only works on a table with a primary key, so the key column is
                    // made the primary key first. This changes the caller's table, and it throws
                    // if that column holds duplicate or null values.
                    dt1c.PrimaryKey = new DataColumn[] { column };
                    }
                DataRow drow = dt1c.Rows.Find(txt);
                // def is trimmed here but returned as given further down, so a missing row yields
                // def.Trim() while a missing table yields def untouched.
                return (drow != null ? snull(drow[vlr], "").Replace("true", "true") : def).Trim();
            }
            return def;
        }


        /// <summary>
        /// True only when the config row's value equals "true" in any letter case; a missing
        /// database, table or row, or any exception, gives false.
        /// </summary>
        public bool CachesDashboardDesativados()
        {
            try
            {
                using (DataTable dt = ExecutaSQLDataTable("Select * from config where key='desativarcachedashboard'", fconexaoc(), "sqlite"))
                {
                    return string.Equals(le_config("desativarcachedashboard", dt), "true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Same rule as the dashboard-cache check, applied to the "liberarcaracter" key.
        /// </summary>
        public bool SenhaForteDesabilitada()
        {
            try
            {
                using (DataTable dt = ExecutaSQLDataTable("Select * from config where key='liberarcaracter'", fconexaoc(), "sqlite"))
                {
                    return string.Equals(le_config("liberarcaracter", dt), "true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Saves the upload to filePath and returns "" on success, an error text if the save fails,
        /// or a translated message when the stored file has 0 bytes.
        /// </summary>
        public async Task<string> sobe(string filePath, IFormFile file)
        {
            try
            {
                // CreateNew fails if the file already exists, and any failure here falls through
                // to the second attempt.
                using (var stream = new FileStream(filePath, FileMode.CreateNew)) { await file.CopyToAsync(stream); stream.Flush(); }
            }
            catch
            {
                try
                {
                    // FileMode.Create overwrites an existing file, so a repeated upload to the
                    // same path replaces the old content.
                    using (var stream = new FileStream(filePath, FileMode.Create)) { await file.CopyToAsync(stream); stream.Flush(); }
                }
                catch (Exception ex) { return "Erro ao subir: " + ex.Message; }
            }
            var fi = new FileInfo(filePath);
            // Checks the length on disk after the stream is closed, so an empty IFormFile is
            // reported even though the write itself succeeded.
            if (fi.Length == 0) return this.traduz("Arquivo com 0 bytes!");

            return "";
        }



        /// <summary>
        /// Compares names without regard to case. The lock keeps other requests from changing
        /// UsersLogged during the scan.
        /// </summary>
        public bool IsUserLogged(string name)
        {
            lock (padlock)
            {
                foreach (var d in UsersLogged)
                {
                    if (d.name.ToLower() == Strings.LCase(name))
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// With n = 0 it returns the first user whose id matches without regard to case. With n = 1
        /// it skips the first match and returns the second. For matches A then B with n = 1, ix is
        /// 0 at A, so A is passed over and ix becomes 1; at B ix &gt; 0, so B is returned. Any
        /// other n, or too few matches, gives null.
        /// </summary>
        public Userr IsUserLoggedID(string ID, int n = 0)
        {
            int ix = 0;

            lock (padlock)
            {
                foreach (var d in UsersLogged)
                {
                    if (d.id.ToLower() == Strings.LCase(ID))
                    {
                        if ((n == 1 && ix > 0))
                        {
                            return d;
                        }
                        ix++;
                        if (n == 0)
                        {
                            return d;
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// The path argument is overwritten with the current module's DashboardWeb folder. Each
        /// file there becomes an entry whose Id is the file name without ".xml" and whose Name is
        /// the XML title.
        /// </summary>
        public List<DashboardsOrder> ObtenhaDashboardIdsPorProjeto(string path)
        {
            List<string> lidrelatorios = new List<string>();
            List<DashboardsOrder> ldir = new List<DashboardsOrder>();
            path = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb";

            if (Directory.Exists(path))
            {
                var directoriocorrente = Directory.GetFiles(path);
                foreach (var dir in directoriocorrente)
                {
                    try
                    {

                        // Windows paths use backslashes and others use forward slashes. For
                        // "C:\x\abc.xml" the last backslash is at 4 and ".xml" at 8, so the
                        // substring starts at 5 with length 8 - 4 - 1 = 3, giving "abc".
                        if (dir.IndexOf("\\") >= 0)
                        {
                            lidrelatorios.Add(dir.Substring((dir.LastIndexOf("\\") + 1), (dir.LastIndexOf(".xml") - dir.LastIndexOf("\\") - 1)));
                        }
                        else
                            lidrelatorios.Add(dir.Substring((dir.LastIndexOf("/") + 1), (dir.LastIndexOf(".xml") - dir.LastIndexOf("/") - 1)));
                    }
                    catch
                    {
                    }

                }

                foreach (string dash in lidrelatorios)
                {
                    var nd = new DashboardsOrder();
                    nd.Id = dash;
                    // Titles are read after all ids are gathered, and a dashboard whose XML cannot
                    // be read gets an empty Name.
                    nd.Name = obtenhaTituloDashboard(dash, path);
                    ldir.Add(nd);
                }
            }
            return ldir;
        }


        /// <summary>
        /// Returns the Text attribute of the first Title element found anywhere in path/dash.xml. A
        /// missing file, no Title element or no Text attribute is logged and yields "".
        /// </summary>
        public string obtenhaTituloDashboard(string dash, string path)
        {
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(path + "/" + dash + ".xml");
                string titulo = doc.DocumentElement.SelectNodes("//Title")[0].Attributes["Text"].InnerText;
                return titulo;
            }
            catch (Exception ex)
            {
                grava_log("Erro ao carregar ", dash, ex.Message);
                return "";
            }
        }




        /// <summary>
        /// Unlike IsUserLoggedID, the id must match exactly, including letter case.
        /// </summary>
        public Userr GetUser(string ctx)
        {
            lock (padlock)
            {
                foreach (var d in UsersLogged)
                {
                    if (d.id == ctx)
                    {
                        return d;
                    }
                }
            }
            return null;
        }




        /// <summary>
        /// The total counts every entry in UsersLogged.
        /// </summary>
        public int ContUser(string empresa)
        {
            int x;

            x = 0;
            lock (padlock)
            {
                foreach (var d in UsersLogged)
                {
                    x = x + 1;
                }
            }
            return x;
        }



        /// <summary>
        /// Adds or updates one entry per context id, matched without regard to case. An existing
        /// entry keeps its id and logado timestamp and only gets the new name and empresa. A blank
        /// ctx never matches, so each call with a blank ctx appends a new entry.
        /// </summary>
        public void AddUser(string name, string empresa, string ctx)
        {
            lock (padlock)
            {
                Userr u = UsersLogged.FirstOrDefault(user => !string.IsNullOrWhiteSpace(ctx) && string.Equals(user.id, ctx, StringComparison.OrdinalIgnoreCase));
                if (u == null)
                {
                    u = new Userr { id = ctx, logado = DateTime.Now.ToString("dd/MM/yyyy HH:mm") };
                    UsersLogged.Add(u);
                }
                u.name = name;
                u.empresa = empresa;
            }
            // ajusta_ativos is called after the lock is released.
            ajusta_ativos();
        }






        public Userr RemoveUserByCtx(string ctx)
        {
            lock (padlock)
            {
            // Walks backwards so that Remove does not shift entries still to be visited. Every
            // entry with a matching id is removed, and ajusta_ativos runs once per removal while
            // the lock is still held.
            for (int i = UsersLogged.Count - 1; i >= 0; i--)
            {
                var d = UsersLogged[i];
                if (d.id.ToLower() == Strings.LCase(ctx))
                {
                    UsersLogged.Remove(d);
                    var cctx = d.id;
                    if (!string.IsNullOrEmpty(cctx))
                    {
                        // Clears the removed user's context in ContextManager, keyed by that
                        // user's id.
                        ContextManager.ClearContext(cctx);
                    }
                    ajusta_ativos();
                }
            }
            }
            return null;
        }



        /// <summary>
        /// Removes every session with the given name, in any letter case, and clears each session's
        /// context. ajusta_ativos runs once, after the lock is released.
        /// </summary>
        public Userr derrubaoutros(string name)
        {
            lock (padlock)
            {
            for (int i = UsersLogged.Count - 1; i >= 0; i--)
            {
                var d = UsersLogged[i];
                if ((d.name.ToLower() == Strings.LCase(name)))
                {
                    UsersLogged.Remove(d);
                    var cctx = d.id;
                    if (!string.IsNullOrEmpty(cctx))
                    {
                        ContextManager.ClearContext(cctx);
                    }
                }
            }
            }
            ajusta_ativos();
            return null;
        }



        /// <summary>
        /// Returns the first entry whose name matches without regard to case, or null.
        /// </summary>
        public Userr GetUsername(string name)
        {
            lock (padlock)
            {
                foreach (var d in UsersLogged)
                {
                    if (d.name.ToLower() == Strings.LCase(name))
                    {
                        return d;
                    }
                }
            }
            return null;
        }




        /// <summary>
        /// Runs before each action and copies the current context id into ViewBag.ctx so views can
        /// read it; when the id is empty, ViewBag.ctx is left unset.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext context)
        {


            var ctx = ContextManager.GetCurrentCtx();
            if (!string.IsNullOrEmpty(ctx))
            {
                this.ViewBag.ctx = ctx;
            }

            // Calling the base keeps the MVC action-filter pipeline working after the ViewBag is
            // set.
            base.OnActionExecuting(context);

        }

        /// <summary>
        /// The working directory with backslashes turned into forward slashes, for example "C:\app"
        /// becomes "C:/app". The other path helpers build on this value.
        /// </summary>
        public string mpathr()
        {
            return Directory.GetCurrentDirectory().Replace("\\", "/");
        }

        /// <summary>
        /// Points to empresas.db in the BIWebIAdb folder beside the working directory. The result
        /// ends with a semicolon, and its backslashes are not converted as they are in mpathr.
        /// </summary>
        public object mdbpathemp()
        {
            string arqini = "empresas.db";

            if (Strings.Trim(Strings.LCase(arqini)) == "customizado") return "";

            return Directory.GetCurrentDirectory() + "/../BIWebIAdb/empresas.db;";
        }



        public object mdbpath()
        {
            string arqini = "../BIWebIAdb/bancoMyBI.db";

            if (Strings.Trim(Strings.LCase(arqini)) == "customizado")
                return "";

            return Directory.GetCurrentDirectory() + "/../BIWebIAdb/bancoMyBI.db;";
        }


        /// <summary>
        /// Returns the 32-character lowercase hex MD5 digest of the password, or "" for null or
        /// empty input. ASCII encoding turns each non-ASCII character into '?' before hashing.
        /// </summary>
        public string passwordEncryptSHA(string password)
        {
            if (string.IsNullOrEmpty(password)) return "";
            MD5 sh = System.Security.Cryptography.MD5.Create();
            byte[] smd = System.Text.ASCIIEncoding.ASCII.GetBytes(password);
            smd = sh.ComputeHash(smd);
            string flgPass = "";
            foreach (var hex in smd)
            {
                flgPass += hex.ToString("x2");
            }

            return flgPass;

        }

        /// <summary>
        /// Looks up "nome_tp" first and "Geral_tp" when that comes back empty; for tp "conexao" and
        /// nome "vendas" it tries "vendas_conexao", then "Geral_conexao". A null or empty nome
        /// looks up plain tp first. Each value is trimmed and passed through decifrar.
        /// </summary>
        public string obtem_externo(string tp, string nome)
        {
            if (nome == null)
            {
                nome = "";
            }
            if ((nome != ""))
            {
                nome = nome + "_";
            }
            string sret = "";
            if ((nome != "nao"))
            {
                // The path contains "config.ini", so cread reads from the SQLite config table, not
                // from a file.
                sret = decifrar(Strings.Trim(cread(Directory.GetCurrentDirectory() + "/config.ini", nome + tp, "")), false, false, "");
            }
            if ((sret == ""))
            {
                sret = decifrar(Strings.Trim(cread(Directory.GetCurrentDirectory() + "/config.ini", "Geral_" + tp, "")), false, false, "");
            }
            return sret;
        }


        /// <summary>
        /// Picks license_&lt;host&gt;.dll in the working directory, or license.dll when that file
        /// is missing. It reads the file through nread, passes the result through Encrypt, and
        /// returns it after a carriage return. When the config key "licenciado" is exactly "True",
        /// it returns "" instead.
        /// </summary>
        public string licenciado()
        {
            dynamic r4 = null;

            string myHost = Dns.GetHostName().ToString();
            string path = Directory.GetCurrentDirectory() + "/license_" + myHost + ".dll";
            if (!System.IO.File.Exists(path))
            {
                path = Directory.GetCurrentDirectory() + "/license.dll";
            }
            var r2 = nread(path, Encrypt("oem"));

            var r1 = Encrypt(r2);
            r4 = "\r" + r1;

            string r3 = cread(Directory.GetCurrentDirectory() + "/config.ini", "licenciado", "False");
            if (r3 == "True")
            {
                r4 = "";
            }
            return r4;
        }


        /// <summary>
        /// Returns the non-empty values of the empresa column joined by commas, so rows "A", "" and
        /// "B" give "A,B". It returns "" when the database file is absent or holds no rows.
        /// </summary>
        public string reademps()
        {
            var lc = mpathr() + "/../BIWebIAdb/Empresas.db";

            if (!System.IO.File.Exists(lc))
            {
                return "";
            }
            string strSql = "Select empresa from empresas";
            DataTable dt = ExecutaSQLDataTable(strSql, fconexaoemp(), "sqlite");
            string vult_visto = "";
            if ((dt != null) && dt.Rows.Count > 0)
            {
                for (int i = 0, loopTo = dt.Rows.Count - 1; i <= loopTo; i++)
                {
                    if (snull(dt.Rows[i][0], "") != "")
                    {
                        if ((vult_visto != ""))
                        {
                            vult_visto = vult_visto + ",";
                        }
                        vult_visto = vult_visto + snull(dt.Rows[i][0], "");
                    }
                }
            }


            return vult_visto;

        }

        /// <summary>
        /// Static, so it can be called without a controller instance; unlike the other database
        /// paths it has no trailing semicolon.
        /// </summary>
        public static object mdbpathf()
        {
            string arqini = "db/favoritos.db";

            if (Strings.Trim(Strings.LCase(arqini)) == "customizado")
                return "";

            return Directory.GetCurrentDirectory() + "/../BIWebIAdb/favoritos.db";
        }

        /// <summary>
        /// Returns "" for every call while Config.db is absent, even when iniFile names a plain
        /// text file.
        /// </summary>
        public string cread(string iniFile, string searchKey, string def = "",int xx=0)
        {

            if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Config.db"))
            {
                return "";
            }

            // Any path containing "config.ini" is read from the SQLite config table: the first
            // row's value for the key, def when no row exists, and def on any error.
            if (iniFile.IndexOf("config.ini") >= 0)
            {

                using (SqliteConnection con = new SqliteConnection(fconexaoc()))
                {
                    try
                    {
                        con.Open();
                        using (SqliteCommand cmd = new SqliteCommand("Select value from config where key=@key", con))
                        {
                            cmd.Parameters.AddWithValue("@key", searchKey ?? "");
                            cmd.CommandTimeout = 2000;
                            using (SqliteDataReader rdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
                            {
                                if (rdr != null)
                                {
                                    // The result of Read() is ignored, but HasRows is true as soon
                                    // as the query found a row, and rdr[0] then holds that first
                                    // row.
                                    rdr.Read();
                                    if (rdr.HasRows)
                                    {
                                        return snull(rdr[0], "");
                                    }
                                    else
                                        return def;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return def;
                    }
                    finally
                    {
                        con.Close();
                    }
                }
                return def;
            }
            else
            {
                try
                {

                    // With xx = 0, the key "conexao32" never reads a file. It returns the fixed
                    // prefix when bancoMyBI.db exists in the working directory, and "" otherwise.
                    if (searchKey == "conexao32" & xx == 0)
                    {
                        if (System.IO.File.Exists(mpathr() + "/bancoMyBI.db"))
                        { return "Data Source = "; }
                        return "";
                    }
                    if ((System.IO.File.Exists(iniFile)))
                    {


                        string[] clines = null;
                        if (clines == null)
                        {
                            clines = System.IO.File.ReadAllLines(iniFile, Encoding.Default);
                        }
                        // Returns the value of the first line whose text before the first "="
                        // matches the key, ignoring case and surrounding spaces. "Porta = 8080"
                        // with key "porta" gives "8080". A blank value gives def, a missing file
                        // gives "", and no match or an error gives def.
                        for (int i = 0, loopTo = clines.Length - 1; i <= loopTo; i++)
                        {
                            string cKeyX;
                            int nPos = Strings.InStr(clines[i], "=");
                            if ((nPos > 0))
                            {
                                // InStr is 1-based, so the first nPos - 1 characters are the key
                                // and Mid from nPos + 1 is the value.
                                cKeyX = Strings.Trim(Strings.LCase(Strings.Left(clines[i], nPos - 1)));
                                if ((cKeyX ?? "") == (Strings.LCase(Strings.Trim(searchKey)) ?? ""))
                                {
                                    string sValue = Strings.Trim(Strings.Mid(clines[i], nPos + 1));
                                    if (string.IsNullOrEmpty(Strings.Trim(sValue)))
                                    {
                                        sValue = def;
                                    }
                                    return sValue;
                                }
                            }
                        }
                    }
                    else
                    {
                        return "";
                    }

                }
                catch (Exception)
                {
                }

                return def;
            }
        }





        /// <summary>
        /// Returns the working directory plus "/" and the company, taking the company from the
        /// context value "lempresa" when none is passed. "C:/app" with "acme" gives "C:/app/acme";
        /// a blank company gives the working directory alone.
        /// </summary>
        public object mpathf(string dempresa = "")
        {
            if (string.IsNullOrEmpty(dempresa))
            {
                dempresa = (ContextManager.GetValue("lempresa") ?? "");
            }
            string nc = "/" + dempresa;
            if (string.IsNullOrEmpty(Strings.Trim(dempresa)))
            {
                nc = "";
            }

            return mpathr() + nc;
        }

        /// <summary>
        /// Gives the same path as mpathf, but typed as string.
        /// </summary>
        public string mpath(string dempresa="")
        {
            string smod = "";


            if (string.IsNullOrEmpty(dempresa))
            {
                dempresa = (ContextManager.GetValue("lempresa") ?? "");
                smod = (ContextManager.GetValue("modulo") ?? "");
            }



            string nc = "/" + dempresa;
            if (string.IsNullOrEmpty(Strings.Trim(dempresa)))
            {
                nc = "";
            }


            var dret = (mpathr() + nc).Replace("/","/");


            return dret;
        }

        /// <summary>
        /// A "config.ini" target inserts or updates the key in the SQLite config table and returns
        /// the result of rodascalar. It returns "" when Config.db is absent. The existence check
        /// and the write use separate connections.
        /// </summary>
        public string cwrite(string iniFile, string writeKey, string writeValue, string mpath = "")
        {
            if (iniFile.IndexOf("config.ini") >= 0)
            {
                if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Config.db"))
                {
                    return "";
                }


                bool temLinha;
                using (SqliteConnection con = new SqliteConnection(fconexaoc()))
                {
                    using (SqliteCommand cmd = new SqliteCommand("Select * from config where key=@key", con))
                    {
                        cmd.Parameters.AddWithValue("@key", writeKey ?? "");
                        con.Open();
                        using (SqliteDataReader rdr = cmd.ExecuteReader())
                        {
                            temLinha = rdr.Read();
                        }
                    }
                }
                // Single quotes are doubled because the value and key are placed inside quoted SQL
                // literals; O'Neil becomes 'O''Neil'.
                string sqlValue = (writeValue ?? "").Replace("'", "''");
                string sqlKey = (writeKey ?? "").Replace("'", "''");
                if (!temLinha)
                {
                   return  rodascalar("Insert into config (value,key) values ('" + sqlValue + "','" + sqlKey + "')", fconexaoc(), "sqlite");
                }
                else

                    return rodascalar("Update config set value='" + sqlValue + "' where key='" + sqlKey + "'", fconexaoc(), "sqlite");
            }
            else
            {
                try
                {
                    // For a text file, only the first line with the key is changed. It is
                    // rewritten as "key = value" only when the old and new values differ, ignoring
                    // case and surrounding spaces, and the change is logged with the old and new
                    // values.
                    if ((System.IO.File.Exists(iniFile)))
                    {
                        var lines = System.IO.File.ReadAllLines(iniFile, Encoding.Default);
                        bool gotKey = false;
                        int a, b;
                        a = Strings.Len(writeKey);

                        for (int i = 0, loopTo = lines.Length - 1; i <= loopTo; i++)
                        {
                            string sa2, cKeyX;
                            sa2 = lines[i];
                            int poz = Strings.InStr(sa2, "=");
                            if ((poz > 0))
                            {
                                cKeyX = Strings.Trim(Strings.Mid(Strings.LCase(sa2), 1, poz - 1));

                                if ((cKeyX ?? "") == (Strings.LCase(writeKey) ?? ""))
                                {
                                    gotKey = true;
                                    int nPos = Strings.InStr(lines[i], "=");
                                    string sValue = Strings.Trim(Strings.Mid(lines[i], nPos + 1));
                                    if ((Strings.Trim(Strings.LCase(sValue)) ?? "") != (Strings.Trim(Strings.LCase(writeValue)) ?? ""))
                                    {
                                        string cLine = "" + writeKey + " " + "=" + " " + "" + writeValue + "";
                                        grava_log(Strings.Trim(Strings.LCase(sValue)), Strings.Trim(Strings.LCase(writeValue)), "");
                                        lines[i] = cLine;
                                        System.IO.File.WriteAllLines(iniFile, lines, Encoding.Default);
                                    }
                                    break;
                                }
                            }
                        }
                        // When no line has the key, a new "key = value" line is appended to the
                        // end of the file.
                        if (gotKey == false)
                        {
                            string cLine = "" + writeKey + " " + "=" + " " + "" + writeValue + "";
                            var txtWriter = new StreamWriter(iniFile, true, Encoding.Default);
                            try
                            {
                                txtWriter.WriteLine(cLine);
                            }
                            catch (Exception ex)
                            {
                                grava_log("Erro ao salvar: ", ex.Message, "", 1);
                            }
                            finally
                            {
                                txtWriter.Close();
                            }
                        }
                    }
                    else   // arquivo não existe
                    {
                        string cLine = "" + writeKey + " " + "=" + " " + "" + writeValue + "";
                        // Opening a StreamWriter in append mode on a missing path creates the file
                        // with this single line.
                        var txtWriter = new StreamWriter(iniFile, true, Encoding.Default);
                        try
                        {
                            txtWriter.WriteLine(cLine);
                        }
                        catch (Exception ex)
                        {
                            grava_log("Erro ao salvar: ", ex.Message, "", 1);
                        }
                        finally
                        {
                            txtWriter.Close();
                        }
                    }
                    clines = null;
                }
                catch (Exception ex)
                {
                    // Errors go to the log with x = 1, which makes grava_log write to
                    // log_geral.txt whatever the session settings.
                    grava_log("erro cwrite", ex.Message, "", 1);
                }

            }


            return "";
        }



        /// <summary>
        /// Appends a timestamped line to log/log_job_notif_&lt;dd_MM_yyyy&gt;.txt with name, x1, x2
        /// and the working directory labelled as the page. The log folder is not created here, so
        /// when it is missing the write throws and the empty catch drops the entry.
        /// </summary>
        public void grava_log_job(string name, string x1, string x2 = "", int x = 0)
        {
            string curLogFilename = "";
            try
            {
                curLogFilename = "job_notif_" + DateTime.Now.Date.ToString("dd_MM_yyyy");
                if (string.IsNullOrEmpty(Strings.Trim(curLogFilename)))
                {
                    curLogFilename = "geral";
                }
                if (System.IO.File.Exists(mpathr() + "/log/log_" + curLogFilename + ".txt"))
                {
                    var lastTime = Conversions.ToString(System.IO.File.GetLastWriteTime(mpathr() + "/log/log_" + curLogFilename + ".txt"));
                    var vdt = Information.IsDate(lastTime);
                    if (vdt == true)
                    {
                        var vdt1 = Conversions.ToDate(lastTime);
                        // If the file's last write falls on a day before today, it is truncated
                        // before the new line is appended.
                        if (vdt1 < DateTime.Now.Date)
                        {
                            var sWriter = new StreamWriter(mpathr() + "/log/log_" + curLogFilename + ".txt", false);
                            sWriter.Close();
                        }
                    }
                }


                using (var sWriter = new StreamWriter(mpathr() + "/log/log_" + curLogFilename + ".txt", true))
                {
                    sWriter.WriteLine(Conversions.ToString(DateTime.Now)+ " Nome= " + (name + " " +x1 + " " + x2 + "/pagina: " + mpathr()));
                sWriter.Close();
            }
                }
            catch
            {
            }
        }


        /// <summary>
        /// Writes only when the session value "log" or "ulog" is "true", or when x is 1. The file
        /// is log_&lt;login&gt;.txt, or log_geral.txt when login is blank or x is 1. With login
        /// "ana", log "false", an empty ulog and x = 0, nothing is written. Every exception is
        /// swallowed.
        /// </summary>
        public void grava_log(string name, string x1, string x2 = "", int x = 0)
        {
            try
            {

                string sa1, sa2, sa3;
                sa1 = "";
                sa2 = "";
                sa3 = "";

                try
                {
                    // If reading "login" throws, sa1 becomes "true" and sa2 stays "", so the entry
                    // is still written, to log_geral.txt.
                    sa2 = Session("login") ?? "";
                    try
                    {
                        sa1 = Session("log") ?? "";
                    }
                    catch (Exception ex)
                    {
                        sa1 = "true";
                    }
                }
                catch (Exception ex)
                {
                    sa1 = "true";
                }

                try
                {
                    sa3 = Session("ulog") ?? "";
                }
                catch (Exception ex)
                {
                    sa3 = "";
                }




                if (!System.IO.Directory.Exists(mpathr() + "/log"))
                {
                    System.IO.Directory.CreateDirectory(mpathr() + "/log");
                }

                if ((sa1 == "true" || x == 1 || sa3 == "true"))
                {
                    if (string.IsNullOrWhiteSpace(sa2) || x == 1)
                        sa2 = "geral";

                    // garante que a pasta existe
                    var logFolder = System.IO.Path.Combine(mpathr(), "log");
                    Directory.CreateDirectory(logFolder);
                    var filePath = System.IO.Path.Combine(logFolder, "log_" + sa2 + ".txt");

                    // tentar pegar o caminho da requisição atual (se disponível)
                    string hostPath = string.Empty;
                    try
                    {
                        // Outside a request there is no HttpContext, and the page part of the line
                        // is left empty.
                        hostPath = this.HttpContext?.Request?.Path.Value ?? string.Empty;
                    }
                    catch
                    {
                        hostPath = string.Empty;
                    }

                    // se o arquivo existe e foi gerado num dia diferente, recria; caso contrário, append
                    bool append = false;
                    // A file last written yesterday gets append = false, so it is overwritten and
                    // holds only today's entries.
                    if (System.IO.File.Exists(filePath))
                    {
                        var fileDate = System.IO.File.GetLastWriteTime(filePath).Date;
                        append = (fileDate == DateTime.Today);
                    }

                    using (var sWriter = new StreamWriter(filePath, append))
                    {
                        // grava data/hora e conteúdo
                        try { sWriter.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Nome= {name} {x1} {x2} /pagina:{hostPath}"); }
                        catch { sWriter.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Nome= {name} {x1} {x2}"); }
                    }

                 
                }
            }

            catch (Exception ex)
            {
            }





        }


        /// <summary>
        /// Always appends to log/log_convert.txt and creates the folder first. A failure is
        /// reported through respwrite rather than swallowed.
        /// </summary>
        public void grava_log_convert(string name, string x1, string x2, int x = 0)
        {
            try
            {
                if ((!System.IO.Directory.Exists(mpathr() + "/log")))
                {
                    CreateDirectory1(mpathr() + "/log");
                }

                using (var sWriter = new StreamWriter(mpathr() + "/log/log_convert.txt", true))
                    sWriter.WriteLine(Convert.ToString(System.DateTime.Now) + " Nome= " + name + " " + x1 + " " + x2);
            }
            catch (Exception ex)
            {
                respwrite("Erro ao gravar log: " + ex.Message, false);
            }


}




        /// <summary>
        /// Shifts each character code by 100: codes below 128 go up (97 becomes 197) and codes
        /// above 128 go down (190 becomes 90), while "-" is kept. Remove followed by Insert keeps
        /// the length unchanged, so the 1-based index stays aligned with the original characters. A
        /// null input throws on Length.
        /// </summary>
        public string Encrypt(string TheText)
        {
            string car;
            int i, tam;
            car = "";
            tam = TheText.Length;

            for (i = 1; i <= tam; i++)
            {
                if ((Convert.ToString(TheText[i - 1]) != "-"))
                {
                    if ((Convert.ToInt32(TheText[i - 1]) < 128))
                    {
                        car = Convert.ToString(Convert.ToInt32(TheText[i - 1]) + 100);
                    }
                    else if ((Convert.ToInt32(TheText[i - 1]) > 128))
                    {
                        car = Convert.ToString(Convert.ToInt32(TheText[i - 1]) - 100);
                    }

                    // Convert.ToInt16 throws OverflowException for a character code above 32867,
                    // because subtracting 100 still leaves a value that does not fit in Int16.
                    TheText = TheText.Remove(i - 1, 1).Insert((i - 1), (Strings.ChrW(Convert.ToInt16(car))).ToString());
                }
                else
                {
                    TheText = TheText.Remove(i - 1, 1).Insert((i - 1), "-").ToString();
                }
            }
            if (!string.IsNullOrEmpty(Strings.Trim(TheText)))
            {
                // A result that begins with code 63 ('?') loses that first character; for example,
                // an input starting with code 163 maps to 63 and is dropped.
                if ((Strings.Asc(Strings.Mid(TheText, 1, 1)) == 63))
                {
                    TheText = (Strings.Mid(TheText, 2) ?? "");
                }
            }
            return TheText;
        }



        /// <summary>
        /// Returns the trimmed text after "=" on the first line whose key matches searchKey without
        /// regard to case. A missing file returns def, no match returns def, and an exception
        /// returns "".
        /// </summary>
        public string rread(string iniFile, string searchKey, string def = "")
        {

            try
            {
                if ((!System.IO.File.Exists(iniFile)))
                {
                    return def;
                }
                int SearchKeyLength = Strings.Len(searchKey);
                if (!System.IO.File.Exists(iniFile))
                {
                    return def;
                }

                using (var nwriter = new StreamReader(iniFile, Encoding.Default))
                {
                    while (nwriter.Peek() != -1)
                    {

                        string fileLine = Strings.Trim(nwriter.ReadLine());

                        // A line is first matched on its prefix; "portal = x" passes the prefix
                        // test for "porta" but is skipped by the exact key check below.
                        if ((Strings.Mid(Strings.LCase(fileLine), 1, SearchKeyLength) ?? "") == (Strings.LCase(searchKey) ?? ""))
                        {
                            int equPos = Strings.InStr(fileLine, "=");
                            if ((equPos > 0))
                            {
                                if ((Strings.LCase(Strings.Trim(Strings.Mid(fileLine, 1, equPos - 1))) ?? "") != (Strings.LCase(Strings.Trim(searchKey)) ?? ""))
                                {
                                    continue;
                                }
                            }
                            // A line that starts with the key but has no "=" gets nPos 0, so Mid
                            // from 1 returns the whole trimmed line.
                            int nPos = Strings.InStr(fileLine, "=");
                            var cfileline = Strings.Trim(Strings.Mid(fileLine, nPos + 1));
                            return cfileline;
                        }
                    }
                    nwriter.Close();
                }

                return def;
            }
            catch (Exception ex)
            {
            }

            return "";
        }


        /// <summary>
        /// Finds searchKey inside [section], skipping blank lines and lines that start with ";" or
        /// "#". Section and key names are compared without regard to case. A missing file, no match
        /// or any error gives def.
        /// </summary>
        public string rreadSection(string iniFile, string section, string searchKey, string def = "")
        {
            try
            {
                if (!System.IO.File.Exists(iniFile))
                    return def;

                bool found = false;
                // Reads as UTF-8, but a byte-order mark at the start of the file can select
                // another encoding.
                using (var reader = new StreamReader(iniFile, Encoding.UTF8, true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0) continue;
                        if (line.StartsWith(";") || line.StartsWith("#")) continue; // comentário

                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            string currentSection = line.Substring(1, line.Length - 2).Trim();
                            // se já entrou na seção correta e encontrou outra → para busca
                            if (found && !currentSection.Equals(section, StringComparison.OrdinalIgnoreCase))
                                break;
                            // Scanning stops at the first header after the target section, so in
                            // "[A] x=1 [B]" a search for A.y ends at [B] and returns def.
                            found = currentSection.Equals(section, StringComparison.OrdinalIgnoreCase);
                            continue;
                        }

                        if (found)
                        {
                            int idx = line.IndexOf('=');
                            if (idx > 0)
                            {
                                string key = line.Substring(0, idx).Trim();
                                if (key.Equals(searchKey, StringComparison.OrdinalIgnoreCase))
                                {
                                    return line.Substring(idx + 1).Trim();
                                }
                            }
                        }
                    }
                }
                return def;
            }
            catch
            {
                return def;
            }
        }


        /// <summary>
        /// For any language other than "pt-BR", looks up txt as the key in
        /// &lt;idioma&gt;_global.ini in the working directory. A missing file or key returns txt
        /// unchanged, and leading spaces are trimmed from the result. An empty language, or
        /// "pt-BR", returns txt as given.
        /// </summary>
        public string traduz(string txt)
        {
            if (string.IsNullOrEmpty(Strings.Trim(txt))) return "";
            var idioma = ContextManager.GetValue("idioma");
            if (!string.IsNullOrEmpty(Strings.Trim(idioma)) & Strings.Trim(idioma) != "pt-BR")
            {
                string fileini = mpathr() + "/" + idioma + "_global.ini";
                // rread matches keys without regard to case, so phrases that differ only in letter
                // case share one translation.
                string ret = rread(fileini, txt, txt);
                return (Strings.LTrim(ret));
            }
            return txt;
        }


        /// <summary>
        /// Returns the same fixed text whatever x is.
        /// </summary>
        public string conexao64(int x = 0)
        {
            return "Data Source = ";
        }

    }
}
