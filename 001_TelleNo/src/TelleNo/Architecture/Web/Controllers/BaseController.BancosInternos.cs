/*
 * Gives the shared controller its encryption helpers, an INI reader, a key/value settings store
 * kept in a SQLite database, connection strings for the SQLite files under BIWebIAdb, and schema
 * upkeep for those files. write resolves the company, builds a lookup query, splits the value into
 * 255-character slices and then runs either an INSERT or an UPDATE through rodascalar against
 * fconexaob. The structure checks use shared flags under locks, so column additions run once and
 * are repeated only after InvalidarEstruturaDashboardWebValidada clears the flags or a check
 * fails. Most methods catch their own exceptions and report them as return values, empty strings
 * or text written to the response.
 */
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.IO;   // para Path, Directory, File, StreamWriter
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.VisualBasic;
using System.Text;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Controller
    {
        /// <summary>
        /// Returns an empty string for empty or blank input. Otherwise it hands the text to
        /// clsCrypto and returns the original text whenever anything throws, so a caller gets back
        /// either the transformed text or the input unchanged and cannot tell a failure from plain
        /// text. Note that clsCrypto receives operacao before key, which is the reverse of this
        /// method's parameter order.
        /// </summary>
        public string decifrar(string txt, bool key = false, bool operacao = false, string chave = "")
        {
            try
            {
                string texto;
                if (string.IsNullOrEmpty(Strings.Trim(txt)))
                {
                    // se for vazio retorna vazio
                    return "";
                }
                try
                {
                    texto = clsCrypto(txt, operacao, key, chave);
                }
                catch (Exception ex)
                {
                    texto = txt;
                }
                return texto;
            }
            catch (Exception ex)
            {
                return txt;
            }

        }

        /// <summary>
        /// True for any character outside A–Z, a–z, 0–9, '+' and '/'; the '=' padding character and
        /// the URL-safe '-' and '_' therefore count as invalid.
        /// </summary>
        private static bool IsInvalidBase64Char(char c)
        {
            return !((c >= 'A' && c <= 'Z') ||
                     (c >= 'a' && c <= 'z') ||
                     (c >= '0' && c <= '9') ||
                     c == '+' ||
                     c == '/');
        }

        /// <summary>
        /// Encrypts with TripleDES keyed by the MD5 of the key string and returns Base64, or, when
        /// chave is the literal "true", returns a lowercase hex MD5 digest of the text instead.
        /// Null text is treated as empty, so an empty string still yields one full padded block.
        /// </summary>
        public string Cifra(string texto, string chave = "")
        {
            if (texto == null) texto = string.Empty;

            // Mantém sua regra especial
            if (chave == "true")
            {
                // MD5 of the UTF-8 bytes gives 16 bytes, which become 32 lowercase hex characters.
                var hashHex = _md5.ComputeHash(Encoding.UTF8.GetBytes(texto));
                return Convert.ToHexString(hashHex).ToLower();
            }

            // A null or empty key falls back to a fixed default key string, so two callers that
            // both omit chave produce matching ciphertext.
            string chaveEfetiva = string.IsNullOrEmpty(chave) ? "<CHAVE_PADRAO>" : chave;

            // 3DES com chave derivada do MD5
            using var tdes = TripleDES.Create();
            // The 16-byte MD5 digest is a valid two-key TripleDES key, so any key string of any
            // length can be used.
            tdes.Key = _md5.ComputeHash(Encoding.UTF8.GetBytes(chaveEfetiva)); // 16 bytes
            // ECB uses no IV, so the same text with the same key always produces the same Base64
            // output.
            tdes.Mode = CipherMode.ECB;
            // PKCS7 é o padrão no .NET (não precisa setar)

            using var enc = tdes.CreateEncryptor();
            byte[] plainBytes = Encoding.UTF8.GetBytes(texto); // texto → bytes antes de cifrar
            // With PKCS7 padding to 8-byte blocks, 5 input bytes become 8 cipher bytes (12 Base64
            // characters), and exactly 8 input bytes become 16, because a whole padding block is
            // added.
            byte[] cipher = enc.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            // Retorna Base64 padrão
            return Convert.ToBase64String(cipher);
        }




        /// <summary>
        /// Maps a connection type name, compared case-insensitively, to the provider identifier
        /// used elsewhere. For example "sql" becomes "sqlclient" and "Postgre" becomes
        /// "postgreclient". Unrecognised names come back exactly as given, and null input returns
        /// null.
        /// </summary>
        public string acha_tipoc(string txt)
        {
            string val;
            val = txt;

            // UCase on the input makes the match case-insensitive, and the ?? "" guard keeps the
            // switch from receiving null.
            switch (Strings.UCase(txt) ?? "")
            {
                case "ODBC":
                    {
                        val = "odbc";
                        break;
                    }

                case "OLEDB":
                    {
                        val = "oledb";
                        break;
                    }

                case "SQL":
                    {
                        val = "sqlclient";
                        break;
                    }

                case "MYSQL":
                    {
                        val = "mysqlclient";
                        break;
                    }

                case "DB2":
                    {
                        val = "DB2";
                        break;
                    }

                case "POSTGRE":
                    {
                        val = "postgreclient";
                        break;
                    }

                case "FIREBIRD":
                    {
                        val = "firebirdclient";
                        break;
                    }

                case "ADVANTAGE":
                    {
                        val = "advantageclient";
                        break;
                    }

                case "ORACLE":
                    {
                        val = "oracleclient";
                        break;
                    }

                case "HANA":
                    {
                        val = "hana";
                        break;
                    }
            }

            return val;
        }

        /// <summary>
        /// Scans an INI file line by line for a key inside a section, matching both names
        /// case-insensitively. It returns the text after the first '=' in that line, or chars as
        /// the default when the section ends or the file ends without a match. It returns "" when
        /// the file does not exist or reading throws.
        /// </summary>
        public string rread1(string iniFile, string section, string searchKey, string chars = "")
        {
            var bRightSection = default(bool);
            int lKeyL, lSec;
            string val;
            try
            {
                bRightSection = false;
                lKeyL = Strings.Len(searchKey);
                lSec = Strings.Len(section);
                if (!System.IO.File.Exists(iniFile))
                {
                    return "";
                }

                using (var objReader = new StreamReader(iniFile, System.Text.Encoding.Default))
                {
                    while (objReader.Peek() != -1)
                    {
                        // Whole lines are trimmed, so leading spaces before keys and section
                        // headers are ignored. Spaces right after '=' stay part of the returned
                        // value.
                        string ln = Strings.Trim(objReader.ReadLine());
                        // i is the 1-based position of the first '=' in the line, or 0 when there
                        // is none. In that case mycampo stays empty and the line cannot match a
                        // key.
                        int i = Strings.InStr(Strings.LCase(ln), "=");
                        string mycampo = "";
                        if (i > 0)
                        {
                            mycampo = Strings.Trim(Strings.Mid(Strings.LCase(ln), 1, i - 1));
                        }
                        // The header test compares the first lSec+2 characters with "[section]".
                        // So with section "db", "[db]" and "[db] extra" both match, while "[dbx]"
                        // does not. Once inside, a header is not tested again.
                        if ((Strings.Mid(Strings.LCase(ln), 1, lSec + 2) ?? "") == "[" + Strings.LCase(section) + "]" & !bRightSection)
                        {
                            // look for section
                            bRightSection = true;
                        }
                        else if (Strings.Mid(Strings.LCase(ln), 1, 1) == "[" & bRightSection)
                        {
                            // if we hit a new section and have already been in our section, exit
                            return chars;
                        }
                        else if ((Strings.Trim(Strings.LCase(mycampo)) ?? "") == (Strings.Trim(Strings.LCase(searchKey)) ?? "") & Strings.Mid(Strings.LCase(ln), lKeyL + 1, 1) != "_" & bRightSection)
                        {
                            // we are in the right section and the first part of this line matches our key

                            string f = Strings.Mid(ln, i + 1) ?? "";
                            // Closing here is redundant with the using block but harmless. The
                            // value is taken from the untrimmed-lowercase original line, so its
                            // case is preserved.
                            objReader.Close();
                            return f; // ...and return the rest of this line (our value)
                        }
                        else if (ln.IndexOf("[") == 1 & ln.IndexOf("]") > 0 & ln.IndexOf("_") > 0 & bRightSection)
                        {
                            bRightSection = false;
                        }
                    }

                    objReader.Close();
                }

                val = chars;
            }
            catch (Exception ex)
            {
                val = "";
            }
            return val;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal, for example
        /// O'Brien becomes O''Brien. Null stays null.
        /// </summary>
        private static string EscaparAspasSql(string valor)
        {
            return valor?.Replace("'", "''");
        }

        /// <summary>
        /// Stores writeValue under writeKey in the settings table. The company row is used when the
        /// INI path contains the company alias as a path segment, and the shared 'all' row is used
        /// otherwise. An UPDATE replaces an existing row and an INSERT adds a new one. Errors are
        /// written to the response body instead of being thrown to the caller.
        /// </summary>
        public void write(string iniFile, string writeKey, string writeValue, string plocal, string pempresa = "", string operacao = "")
        {

            bool acesso = false;
            try
            {
                // pempresa é o alias; 
                if (string.IsNullOrEmpty(Strings.Trim(pempresa)))
                {
                    // A blank company alias falls back to the request context value lempresa.
                    pempresa = ContextManager.GetValue("lempresa");
                }

                if (pempresa == "geral")
                {
                    // The alias "geral" becomes null, which sends the write to the shared 'all'
                    // rows further down.
                    pempresa = null;
                }
            }
            catch (Exception ex)
            {
                pempresa = ContextManager.GetValue("lempresa");
            }

            // Remove o cache de leitura em request
            HttpContext?.Items.Remove(ChaveLeituraBancoMyBIPorRequisicao(iniFile, writeKey, pempresa));
            writeKey = EscaparAspasSql(writeKey);
            string strsql = "";
            // The table name is read from config.ini through cread and passed through decifrar. An
            // empty result falls back to "db". The name is concatenated into every statement below
            // without quoting.
            string tabela_bancomybi = decifrar(cread(mpathr() + "/config.ini", "tabela_bancomybi", "db"));
            if (string.IsNullOrEmpty(tabela_bancomybi))
            {
                tabela_bancomybi = "db";
            }

            string colunas = "";
            colunas = ",conteudo10,conteudo11,conteudo12,conteudo13,conteudo14,conteudo15,conteudo16,conteudo17,conteudo18,conteudo19,conteudo20";

            // This is the company branch. The INI path must contain "/alias" or "\alias", compared
            // case-insensitively, and the alias must be non-null.
            if ((Strings.InStr(Strings.LCase(iniFile), "/" + Strings.LCase(pempresa)) > 0 || Strings.InStr(Strings.LCase(iniFile), "\\" + Strings.LCase(pempresa)) > 0) && pempresa != null)
            {
                strsql = "Select conteudo, conteudo1, conteudo2,conteudo3,conteudo4,conteudo5,conteudo6,conteudo7,conteudo8,conteudo9" + colunas + " from " + tabela_bancomybi + " where empresa='" + EscaparAspasSql(pempresa) + "' and campo='" + writeKey + "'";
                // This fetches every row of the company. The match on campo happens afterwards, in
                // memory, through DataTable.Select.
                strsql = "Select * from " + tabela_bancomybi + " where empresa='" + EscaparAspasSql(pempresa) + "'";
            }
            else if (pempresa == "naoconsiderar")
            {
                // The alias "naoconsiderar" matches campo exactly on the shared rows.
                strsql = "Select campo, conteudo, conteudo1, conteudo2,conteudo3,conteudo4,conteudo5,conteudo6,conteudo7,conteudo8,conteudo9" + colunas + " from " + tabela_bancomybi + " where empresa='all' and campo='" + writeKey + "'";

            }
            else
            {
                // All other cases match campo on the shared rows case-insensitively, by
                // lowercasing both sides.
                strsql = "Select campo, conteudo, conteudo1, conteudo2,conteudo3,conteudo4,conteudo5,conteudo6,conteudo7,conteudo8,conteudo9" + colunas + " from " + tabela_bancomybi + " where empresa='all' and lower(campo)='" + Strings.LCase(writeKey) + "'";
            }


            try
            {
                // A delete operation returns here without running any statement. The cache entry
                // removed above stays removed.
                if (operacao == "delete")
                {
                    return;
                }
                DataTable dt = new DataTable();
                string tipo;

                tipo = "sqlite";

                //rotina para contar vezes que a linha existe
                dt = ExecutaSQLDataTable(strsql, fconexaob(), tipo);
                // writeKey is already quote-doubled, which is also the escaping rule for DataTable
                // expressions. DataTable comparisons are case-insensitive by default, and a null
                // table leaves resultado null, which leads to an insert.
                DataRow[] resultado  = dt?.Select("campo= '" + writeKey + "'");

                //ADICIONA SE O CAMPO NAO EXISTIR
                if (resultado != null && resultado.Length != 0)
                {
                    // acesso marks that a row already exists, which switches the statement below
                    // from INSERT to UPDATE.
                    acesso = true;
                }

                // The value is cut into 21 slices of 255 characters that start at positions 1,
                // 256, 511 … 5101, covering 5355 characters in total; anything longer is dropped.
                // A 600-character value fills co (1–255), co1 (256–510) and co2 (511–600, 90
                // characters), and the later slices are empty. Slicing comes before escaping, so a
                // doubled quote never straddles two columns.
                string co = EscaparAspasSql(Strings.Mid(writeValue, 1, 255));
                string co1 = EscaparAspasSql(Strings.Mid(writeValue, 256, 255));
                string co2 = EscaparAspasSql(Strings.Mid(writeValue, 511, 255));
                string co3 = EscaparAspasSql(Strings.Mid(writeValue, 766, 255));
                string co4 = EscaparAspasSql(Strings.Mid(writeValue, 1021, 255));
                string co5 = EscaparAspasSql(Strings.Mid(writeValue, 1276, 255));
                string co6 = EscaparAspasSql(Strings.Mid(writeValue, 1531, 255));
                string co7 = EscaparAspasSql(Strings.Mid(writeValue, 1786, 255));
                string co8 = EscaparAspasSql(Strings.Mid(writeValue, 2041, 255));
                string co9 = EscaparAspasSql(Strings.Mid(writeValue, 2296, 255));
                string co10 = EscaparAspasSql(Strings.Mid(writeValue, 2551, 255));
                string co11 = EscaparAspasSql(Strings.Mid(writeValue, 2806, 255));
                string co12 = EscaparAspasSql(Strings.Mid(writeValue, 3061, 255));
                string co13 = EscaparAspasSql(Strings.Mid(writeValue, 3316, 255));
                string co14 = EscaparAspasSql(Strings.Mid(writeValue, 3571, 255));
                string co15 = EscaparAspasSql(Strings.Mid(writeValue, 3826, 255));
                string co16 = EscaparAspasSql(Strings.Mid(writeValue, 4081, 255));
                string co17 = EscaparAspasSql(Strings.Mid(writeValue, 4336, 255));
                string co18 = EscaparAspasSql(Strings.Mid(writeValue, 4591, 255));
                string co19 = EscaparAspasSql(Strings.Mid(writeValue, 4846, 255));
                string co20 = EscaparAspasSql(Strings.Mid(writeValue, 5101, 255));


                string colunasvalores = "";
                string colunasvalores2 = "";
                colunas = ",conteudo10,conteudo11,conteudo12,conteudo13,conteudo14,conteudo15,conteudo16,conteudo17,conteudo18,conteudo19,conteudo20";
                // The leading "','" closes co9's literal, which the INSERT leaves open. The INSERT
                // then appends the closing "')".
                colunasvalores = "','" + co10 + "','" + co11 + "','" + co12 + "','" + co13 + "','" + co14 + "','" + co15 + "','" + co16 + "','" + co17 + "','" + co18 + "','" + co19 + "','" + co20;
                colunasvalores2 = ", conteudo10 = '" + co10 + "', conteudo11 = '" + co11 + "', conteudo12 = '" + co12 + "', conteudo13 = '" + co13 + "', conteudo14 = '" + co14 + "', conteudo15 = '" + co15 + "', conteudo16 = '" + co16 + "', conteudo17 = '" + co17 + "', conteudo18 = '" + co18 + "', conteudo19 = '" + co19 + "', conteudo20 = '" + co20 + "'";

                // The path test is repeated here without the null check. A null alias inside this
                // branch writes to the shared 'all' rows.
                if (Strings.InStr(Strings.LCase(iniFile), "/" + Strings.LCase(pempresa)) > 0 || Strings.InStr(Strings.LCase(iniFile), "\\" + Strings.LCase(pempresa)) > 0)
                {
                    if (pempresa != null)
                    {
                        strsql = "Insert into " + tabela_bancomybi + " (empresa,campo,conteudo,conteudo1,conteudo2,conteudo3,conteudo4,conteudo5,conteudo6,conteudo7,conteudo8,conteudo9" + colunas + ") values ('" + EscaparAspasSql(pempresa) + "','" + writeKey + "','" + co + "','" + co1 + "','" + co2 + "','" + co3 + "','" + co4 + "','" + co5 + "','" + co6 + "','" + co7 + "','" + co8 + "','" + co9 + colunasvalores + "')";

                        if (acesso)
                        {
                            strsql = "update " + tabela_bancomybi + " set conteudo = '" + co + "', conteudo1 = '" + co1 + "', conteudo2 = '" + co2 + "', conteudo3 = '" + co3 + "', conteudo4 = '" + co4 + "', conteudo5 = '" + co5 + "', conteudo6 = '" + co6 + "', conteudo7 = '" + co7 + "', conteudo8 = '" + co8 + "', conteudo9 = '" + co9 + "'" + colunasvalores2 + " where empresa='" + EscaparAspasSql(pempresa) + "' and campo='" + writeKey + "'";
                        }
                    }
                    else
                    {
                        strsql = "Insert into " + tabela_bancomybi + " (empresa,campo,conteudo,conteudo1,conteudo2,conteudo3,conteudo4,conteudo5,conteudo6,conteudo7,conteudo8,conteudo9" + colunas + ") values ('all','" + writeKey + "','" + co + "','" + co1 + "','" + co2 + "','" + co3 + "','" + co4 + "','" + co5 + "','" + co6 + "','" + co7 + "','" + co8 + "','" + co9 + colunasvalores + "')";
                        if (acesso)
                        {
                            strsql = "update " + tabela_bancomybi + " set conteudo = '" + co + "', conteudo1 = '" + co1 + "', conteudo2 = '" + co2 + "', conteudo3 = '" + co3 + "', conteudo4 = '" + co4 + "', conteudo5 = '" + co5 + "', conteudo6 = '" + co6 + "', conteudo7 = '" + co7 + "', conteudo8 = '" + co8 + "', conteudo9 = '" + co9 + "'" + colunasvalores2 + " where empresa='all' and campo='" + writeKey + "'";
                        }
                    }

                }
                else
                {
                    strsql = "Insert into " + tabela_bancomybi + " (empresa,campo,conteudo,conteudo1,conteudo2,conteudo3,conteudo4,conteudo5,conteudo6,conteudo7,conteudo8,conteudo9" + colunas + ") values ('all','" + writeKey + "','" + co + "','" + co1 + "','" + co2 + "','" + co3 + "','" + co4 + "','" + co5 + "','" + co6 + "','" + co7 + "','" + co8 + "','" + co9 + colunasvalores + "')";
                    if (acesso)
                    {
                        strsql = "update " + tabela_bancomybi + " set conteudo = '" + co + "', conteudo1 = '" + co1 + "', conteudo2 = '" + co2 + "', conteudo3 = '" + co3 + "', conteudo4 = '" + co4 + "', conteudo5 = '" + co5 + "', conteudo6 = '" + co6 + "', conteudo7 = '" + co7 + "', conteudo8 = '" + co8 + "', conteudo9 = '" + co9 + "'" + colunasvalores2 + " where empresa='all' and campo='" + writeKey + "'";
                    }


                }

                // rodascalar returns empty text on success and the error message on failure. A
                // message is rethrown so the catch below reports it.
                string erroEscrita = rodascalar(strsql, fconexaob(), "sqlite");
                if (!string.IsNullOrEmpty(erroEscrita))
                {
                    throw new Exception(erroEscrita);
                }
            }
            catch (Exception ex)
            {
                // The failure text is written straight to the response as UTF-8 and nothing is
                // rethrown, so the caller continues as if the write had finished.
                string erroMsg = "Erro ao escrever-2 BancoMyBI: " + ex.Message;
                byte[] erroBytes = Encoding.UTF8.GetBytes(erroMsg);
                Response.Body.Write(erroBytes, 0, erroBytes.Length);

            }
        }

        /// <summary>
        /// Opens a SQLite connection and returns a reader created with CloseConnection. Disposing
        /// the reader closes the connection, so the caller owns the reader and must dispose it. On
        /// any failure the connection is disposed and null is returned.
        /// </summary>
        public SqliteDataReader rodareader(string sqlu, string conexaou, string dt = "")

        {
            var con = new SqliteConnection(conexaou);
            try
            {
                con.Open();

                // CommandTimeout is in seconds, so 2000 allows about 33 minutes.
                var cmd = new SqliteCommand(sqlu, con) { CommandTimeout = 2000 };
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);

            }
            catch (Exception ex)
            {
                con.Dispose();

                return null;
            }
        }

        /// <summary>
        /// Runs a statement and discards its scalar result. It returns "" on success or when the
        /// connection string is blank, the exception message on failure, and "erro" for an unknown
        /// provider. The provider name is compared case-insensitively and supports "sqlite" and
        /// "sqlclient".
        /// </summary>
        public string rodascalar(string sqlu, string conexaou, string tipou)
        {

            try
            {
                if (string.IsNullOrWhiteSpace(conexaou))
                {
                    return "";
                }
                switch (Strings.LCase(tipou) ?? "")
                {
                    case "sqlite":          // SQLite
                        try
                        {
                            using (var con = new SqliteConnection(conexaou))
                            {
                                con.Open();

                                using (var cmd = new SqliteCommand(sqlu, con) { CommandTimeout = 2000 })
                                {
                                    cmd.ExecuteScalar();
                                    return "";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            return ex.Message;
                        }
                    case "sqlclient":

                        {
                            var con = new SqlConnection(conexaou);
                            try
                            {
                                var cmd = new SqlCommand(sqlu, con) { CommandTimeout = 2000 };
                                con.Open();
                                cmd.ExecuteScalar();
                                con.Close();
                                return "";
                            }
                            catch (Exception ex)
                            {
                                return ex.Message;
                            }
                            finally
                            {
                                // The finally block closes the connection on both paths. On
                                // success this is a second Close, which is harmless.
                                con.Close();
                            }
                        }

                    default:
                        {
                            return "erro";

                        }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }


        /// <summary>
        /// This and the methods below build SQLite connection strings for fixed file names in a
        /// BIWebIAdb folder beside the mpathr() directory.
        /// </summary>
        public string fconexaoc()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/Config.db;";
        }

        public string fconexaestat()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/estatistica.db;";
        }

        public string fconexaocon()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/Conexoes.db;";
        }

        /// <summary>
        /// GetFullPath resolves the ".." segment, so this returns an absolute path that
        /// fmychecklist wraps as a connection string.
        /// </summary>
        public string fmychecklistpath()
        {
            return Path.GetFullPath(Path.Combine(mpathr(), "..", "BIWebIAdb", "MyCheckList.db"));
        }

        public string fmychecklist()
        {
            return "Data Source =" + fmychecklistpath() + ";";
        }

        public string fconexaoBI()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/BIPivot.db;";
        }

        public string fconexaoemp()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/Empresas.db;";
        }

        public string fconexaowhats()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/whatsapp.db;";
        }

        /// <summary>
        /// When the request context holds a "pasta" value, BancoMyBI.db is opened from that folder.
        /// Otherwise it is opened from the default BIWebIAdb folder.
        /// </summary>
        public string fconexaob()
        {
            if (string.IsNullOrEmpty(ContextManager.GetValue("pasta")))
            {
                return "Data Source =" + mpathr() + "/../BIWebIAdb/BancoMyBI.db;";
            }
            else
            {
                string caminho = ContextManager.GetValue("pasta") ?? "";
                return "Data Source =" + caminho + "/BancoMyBI.db;";
            }
        }

        /// <summary>
        /// Returns the fixed provider name "SQLite".
        /// </summary>
        public string fconexaoutp()
        {
            return "SQLite";
        }

        public string fconexaou()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/User.db;";
        }

        public string fconexaoalertas()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/Alertas.db;";
        }

        /// <summary>
        /// Ensures the Alertas table and all 22 of its data columns exist. The check runs once per
        /// flag lifetime, under a shared lock. The table is created if missing, and then any listed
        /// column absent from an older table is added as TEXT. The flag is set only after the
        /// commit, so a failure leaves it false and the next call retries.
        /// </summary>
        public void GarantirColunaPerfisAlertas()
        {
            lock (InicializacaoBancosOpcionaisLock)
            {
                if (EstruturaAlertasValidada)
                {
                    return;
                }

                using var conn = new System.Data.SQLite.SQLiteConnection(fconexaoalertas());
                conn.Open();
                using (var pragma = conn.CreateCommand())
                {
                    // A 30-second busy timeout makes the connection wait for other writers instead
                    // of failing at once with a locked-database error.
                    pragma.CommandText = "PRAGMA busy_timeout=30000";
                    pragma.ExecuteNonQuery();
                }

                // The Serializable transaction groups the CREATE and every ALTER, so either all of
                // them apply or none do.
                using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;

                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Alertas(
    id                              INTEGER PRIMARY KEY AUTOINCREMENT,
    Empresa                         TEXT,
    Projeto                         TEXT,
    Dashboard                       TEXT,
    ComponenteId                    TEXT,
    ValorCampo1                     TEXT,
    Operador                        TEXT,
    ValorCampo2                     TEXT,
    ValorCampo2Manual               TEXT,
    Ativo                           TEXT,
    NotificacaoWhatsApp             TEXT,
    NotificacaoMensagem             TEXT,
    IntervaloVerificacaoHoras       TEXT,
    UsuariosPara                    TEXT,
    PerfisPara                      TEXT,
    DiasSemana                      TEXT,
    IntervaloVerificacaoMinutos     TEXT,
    Emails                          TEXT,
    Opcoes                          TEXT,
    IntervaloVerificacaoFixo        TEXT,
    CampoWhats                      TEXT,
    Login                           TEXT,
    StartedAt                       TEXT
);";
                cmd.ExecuteNonQuery();

                // The case-insensitive set follows SQLite's case-insensitive column names, so
                // "empresa" counts as an existing "Empresa".
                var existing = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                cmd.CommandText = "PRAGMA table_info('Alertas')";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        existing.Add(Convert.ToString(reader["name"]) ?? "");
                    }
                }

                string[] columns = {
                    "Empresa","Projeto","Dashboard","ComponenteId","ValorCampo1","Operador","ValorCampo2","ValorCampo2Manual","Ativo","NotificacaoWhatsApp","NotificacaoMensagem","IntervaloVerificacaoHoras","UsuariosPara","PerfisPara","DiasSemana","IntervaloVerificacaoMinutos","Emails","Opcoes","IntervaloVerificacaoFixo","CampoWhats","Login","StartedAt"
                };

                foreach (var column in columns)
                {
                    if (existing.Contains(column))
                    {
                        continue;
                    }

                    // The column name comes from the fixed array above and is bracket-quoted.
                    cmd.CommandText = "ALTER TABLE Alertas ADD COLUMN [" + column + "] TEXT";
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
                EstruturaAlertasValidada = true;
            }
        }

        public string fconexaoup()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/Usuarios_Projetos.db;";
        }

        public string fconexaoper()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/permissoes.db;";
        }

        public string fconexaogr()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/grupos.db;";
        }

        /// <summary>
        /// Before returning, it calls InicializarBancoPerfil with the resolved absolute path, so
        /// every caller of this connection string goes through that step.
        /// </summary>
        public string fconexaop()
        {
            string caminho = Path.GetFullPath(Path.Combine(mpathr(), "..", "BIWebIAdb", "perfil.db"));
            InicializarBancoPerfil(caminho);
            return "Data Source =" + caminho + ";";
        }

        public string fconexaoap()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/Aplicativos.db;";
        }

        /// <summary>
        /// Like fconexaop, it calls InicializarBancoFormatacaoNumerica on the resolved path each
        /// time before returning the connection string.
        /// </summary>
        public string fformat()
        {
            string caminho = Path.GetFullPath(Path.Combine(mpathr(), "..", "BIWebIAdb", "Formatacao_numerica.db"));
            InicializarBancoFormatacaoNumerica(caminho);
            return "Data Source =" + caminho + ";";
        }

        /// <summary>
        /// Clears both structure flags under the same lock, so the next
        /// GarantirEstruturaDashboardWeb call checks every database again.
        /// </summary>
        protected static void InvalidarEstruturaDashboardWebValidada()
        {
            lock (EstruturaDashboardWebLock)
            {
                EstruturaBasicaDashboardWebValidada = false;
                EstruturaDashboardWebValidada = false;
            }
        }

        /// <summary>
        /// Makes sure the listed columns exist in the aplicativos, usuarios, empresas, whatsapp and
        /// conexoes databases, then runs the check for authorised companies. The overall flag is
        /// set only when every check succeeds, so a failing check runs again on later requests.
        /// </summary>
        protected void GarantirEstruturaDashboardWeb(string empresaAutorizados = null)
        {
            // Requests under /Converter skip the check entirely.
            if (HttpContext?.Request.Path.StartsWithSegments("/Converter") == true)
            {
                return;
            }

            // This unlocked read is a fast path. The flag is checked again inside the lock,
            // because another thread may have finished the work while this one waited.
            if (EstruturaDashboardWebValidada)
            {
                return;
            }

            lock (EstruturaDashboardWebLock)
            {
                if (EstruturaDashboardWebValidada)
                {
                    return;
                }

                // The check of the five databases runs only until it succeeds. After that, only
                // the authorised-company check repeats, until it succeeds too.
                if (!EstruturaBasicaDashboardWebValidada)
                {
                    bool basicaValida = true;

                    // &= runs every call even after an earlier one fails, so each database gets
                    // its columns added in the same pass.
                    basicaValida &= GarantirColunasDashboardWeb(fconexaoap(), "aplicativos",
                        "lAtivarInformacaoPorComponente", "olimpar", "ocultarlivre", "AzureMapsApiKey", "ocarregando",
                        "porusuario", "habilitarnomeh", "inspector", "exportarcustomizado", "ntitulo", "GoogleMapId",
                        "UsarAutoSalvarParametro", "oiai", "ocultarsetamenu", "menucompacto", "novabi");

                    basicaValida &= GarantirColunasDashboardWeb(fconexaou(), "usuarios",
                        "depara", "nomeamigavel", "gptkey", "gptplus", "modolayout", "antkey", "geminikey", "deepkey");

                    basicaValida &= GarantirColunasDashboardWeb(fconexaoemp(), "empresas",
                        "antkey", "geminikey", "deepkey", "gptkey", "gptplus", "exigirdias", "chatgpt",
                        "uazapiUrl", "uazapiInstanceToken", "zapiNumeroWhatsApp", "metaNumeroWhatsApp", "uazapiNumeroWhatsApp");

                    basicaValida &= GarantirColunasDashboardWeb(fconexaowhats(), "whatsapp",
                        "data", "outro");

                    basicaValida &= GarantirColunasDashboardWeb(fconexaocon(), "conexoes",
                        "depara", "pheader", "bget", "btoken", "autenticacao");

                    EstruturaBasicaDashboardWebValidada = basicaValida;
                }

                bool autorizadosValidos = GarantirEstruturaAutorizadosDashboardWeb(empresaAutorizados);
                EstruturaDashboardWebValidada = EstruturaBasicaDashboardWebValidada && autorizadosValidos;
            }
        }

        /// <summary>
        /// Adds the missing columns as TEXT, inside one transaction, to a table in an existing
        /// SQLite file. It returns false without creating anything when the file or the table is
        /// absent, and it logs the error and returns false on any exception. For example, existing
        /// columns {id, nome} and a request for depara and nomeamigavel produce two ALTERs.
        /// </summary>
        private bool GarantirColunasDashboardWeb(string connectionString, string tabela, params string[] colunas)
        {
            try
            {
                var builder = new System.Data.SQLite.SQLiteConnectionStringBuilder(connectionString);
                // The file-existence check stops opening the connection from creating a new, empty
                // database file at that path.
                if (string.IsNullOrWhiteSpace(builder.DataSource) || !System.IO.File.Exists(builder.DataSource))
                {
                    return false;
                }

                using var con = new System.Data.SQLite.SQLiteConnection(connectionString);
                con.Open();

                var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = $"PRAGMA table_info([{tabela}])";
                    using var rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        existentes.Add(Convert.ToString(rdr["name"]) ?? "");
                    }
                }

                // table_info returns no rows for a table that does not exist, so an empty set
                // means the table is missing.
                if (existentes.Count == 0)
                {
                    return false;
                }

                var faltantes = colunas.Where(coluna => !existentes.Contains(coluna)).ToArray();
                if (faltantes.Length == 0)
                {
                    return true;
                }

                using var tx = con.BeginTransaction();
                foreach (var coluna in faltantes)
                {
                    using var alterCmd = con.CreateCommand();
                    alterCmd.Transaction = tx;
                    alterCmd.CommandText = $"ALTER TABLE [{tabela}] ADD COLUMN [{coluna}] TEXT";
                    alterCmd.ExecuteNonQuery();
                }
                tx.Commit();
                return true;
            }
            catch (Exception ex)
            {
                grava_log("erro ao atualizar estrutura DashboardWeb", tabela, ex.ToString());
                return false;
            }
        }
    }
}
