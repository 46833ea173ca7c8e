using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System;
using System.Threading;
using Microsoft.VisualBasic;



namespace TelleNo.Architecture.Web.Controllers
{

    public partial class AdminController : BaseController
    {

        /// <summary>
        /// Sets up a new company in a fixed order: prepare the databases, patch their schema,
        /// insert the company row, create its folders and config entry, then add its admin user. It
        /// reports the outcome as JSON with sucesso/mensagem, or a url on success.
        /// </summary>
        [HttpPost]
        public IActionResult CriarAmbienteRapido(string empresa, string usuarioAdmin, string segmentoEmpresa)
        {
            if (string.IsNullOrWhiteSpace(empresa) || string.IsNullOrWhiteSpace(usuarioAdmin))
            {
                return Json(new { sucesso = false, mensagem = "Preencha todos os campos." });
            }

            // The name becomes a folder under mpathr(), so it is checked before anything is
            // written to disk or to the databases.
            if (!PastaEmpresaDentroDaBase(empresa))
            {
                return Json(new { sucesso = false, mensagem = traduz("Nome de Empresa inválido.") });
            }

            ContextManager.SetValue("lempresa", empresa);

            string sql;
            string resultado;

            // 1. Preparar os bancos do novo ambiente
            try
            {
                // The database folder is a sibling of mpathr(), not inside it. ListaEmpresa looks
                // for User.db and Aplicativos.db under this same path.
                string caminhoBanco = System.IO.Path.GetFullPath(System.IO.Path.Combine(mpathr(), "..", "BIWebIAdb"));

                PrepararBancoNovo(caminhoBanco, "User");
                PrepararBancoNovo(caminhoBanco, "Config");
                PrepararBancoNovo(caminhoBanco, "Aplicativos");
                PrepararBancoNovo(caminhoBanco, "Conexoes");
                PrepararBancoNovo(caminhoBanco, "Empresas");
                PrepararBancoNovo(caminhoBanco, "Usuarios_Projetos");
                PrepararBancoNovo(caminhoBanco, "CenariosBI");

            }
            catch (Exception ex)
            {
                return Json(new { sucesso = false, mensagem = "Erro ao preparar os bancos do novo ambiente: " + ex.Message });
            }

             
            // atualiza a estrutura das tabelas
            try
            {
                sql = "ALTER TABLE aplicativos ADD COLUMN fechado TEXT";
                resultado = rodascalar(sql, fconexaoap(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN gptkey TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN antkey TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN geminikey TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN gptplus TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN chatgpt TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN exigirdias TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN whatsappInstanciaKey TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN lstgrupoe TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN tipoIntegracaoWhatsApp TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiUrl TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiClientToken TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiInstanceId TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiInstanceToken TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN tokenfree TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaPhoneNumberId TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaAccessToken TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaWebhookVerifyToken TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaApiVersion TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN deepkey TEXT";
                resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "PRAGMA table_info(empresas);";

                var campos = ExecutaSQLDataTable(sql, fconexaoemp(), "sqlite", "", "", 0, null, "", false);

                string tipo = "";

                foreach (DataRow campo in campos.Rows)
                {
                    if (campo["name"].ToString().ToLower() == "language")
                    {
                        tipo = campo["type"].ToString().ToUpper();

                        // A language column typed REAL is dropped and re-added as TEXT. Any values
                        // already stored in it are lost. DROP COLUMN needs a SQLite build that
                        // supports it; if it fails, the exception ends this block silently.
                        if (tipo == "REAL")
                        {
                            // Converte para TEXT usando o método existente rodascalar
                            sql = "ALTER TABLE empresas DROP COLUMN language;";
                            resultado = rodascalar(sql, fconexaoemp(), "sqlite");

                            sql = "ALTER TABLE empresas ADD COLUMN language TEXT;";
                            resultado = rodascalar(sql, fconexaoemp(), "sqlite");
                        }

                        break; // saímos do loop ao encontrar o campo
                    }
                }



            }
            catch {}



            // The existence check runs only after the schema step. A repeated name stops here
            // before any row is inserted. On a case-sensitive file system, a name that differs
            // only in case is not caught.
            if (System.IO.Directory.Exists(mpathr() + "/" + empresa))
            {
                ViewBag.MensagemNotificacao = msg(traduz("Atenção, pasta da Empresa já existe, verifique caixa alta/baixa."), "erro");
                return Json(new { sucesso = false, mensagem = traduz("Atenção, pasta da Empresa já existe!") });
            }

            // 2. Criar empresa no banco (fconexaoemp)
            sql = "INSERT INTO empresas (empresa) values('" + empresa.Replace("'", "''") + "')";
            resultado = rodascalar(sql, fconexaoemp(), "sqlite");

            // rodascalar's result is treated as an error text, with empty meaning success. Folders
            // and the admin are created only after the company row is accepted.
            if (resultado == "")
            {
                // 3. Criar pastas físicas da empresa
                CreateDirectory1(mpathr() + "/" + empresa);
                CreateDirectory1(mpathr() + "/" + empresa + "/files");
                CreateDirectory1(mpathr() + "/" + empresa + "/intranet");
                CreateDirectory1(mpathr() + "/" + empresa + "/upload");
                CreateDirectory1(mpathr() + "/" + empresa + "/images");
                // Creates an empty modulos.ini and closes the handle straight away, so the file is
                // not left locked.
                using (System.IO.File.Create(mpathr() + "/" + empresa + "/modulos.ini")) { }

                CreateDirectory1(mpathr() + "/" + empresa + "/cockpit");
                CreateDirectory1(mpathr() + "/" + empresa + "/cockpit/ini");
                CreateDirectory1(mpathr() + "/" + empresa + "/cockpit/templates");

                // The segment is stored in the shared config.ini under the key
                // "<empresa>_segmento". A null segmentoEmpresa is passed through unchanged.
                cwrite(mpathr() + "/config.ini", empresa + "_segmento", segmentoEmpresa, "");

                // 4. Criar usuário admin associado à empresa
                string senhaAdmin;
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    byte[] bytesSenha = new byte[12];
                    rng.GetBytes(bytesSenha);
                    senhaAdmin = Convert.ToBase64String(bytesSenha);
                }
                sql = "Insert into usuarios (usuario,empresa,adm,pass,multi) values ('" + usuarioAdmin.Replace("'", "''") + "','" + empresa.Replace("'", "''") + "','sim','" + Cifra(senhaAdmin).Replace("'", "''") + "','false')";
                resultado = rodascalar(sql, fconexaou(), "sqlite");
                // If this insert fails, the company row and its folders stay in place. A retry
                // with the same name is then refused by the folder check above.
                if (resultado != "")
                {
                    return Json(new { sucesso = false, mensagem = traduz("Erro ao criar usuario admin: " + resultado) });
                }

                ContextManager.SetValue("lempresa", empresa);
                return Json(new { sucesso = true, url = "/Aplicativos", senha = senhaAdmin });

            }

            return Json(new { sucesso = false, mensagem = traduz("Erro ao criar Empresa: " + resultado) });
        }

        private bool PastaEmpresaDentroDaBase(string empresa)
        {
            string basePath = System.IO.Path.GetFullPath(mpathr() + "/");
            // The trailing separator stops a sibling folder from passing the prefix test. A base
            // of "C:\x" would otherwise accept "C:\x2\abc".
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
                basePath += System.IO.Path.DirectorySeparatorChar;
            string alvo = System.IO.Path.GetFullPath(mpathr() + "/" + empresa);
            // Requires the resolved target to sit strictly under the base folder. "..", an
            // absolute path or an empty name either resolve outside it or resolve to the base
            // itself, so they are rejected.
            return alvo.StartsWith(basePath, StringComparison.Ordinal) && alvo.Length > basePath.Length;
        }
        public DateTime proximoreal(string dat)
        {

            // Takes characters 7–8 of dat as the day and combines them with the current month and
            // year. For "2024031520", that gives day 15 of this month. The text is parsed with the
            // current culture, so the day-first layout depends on it. A day that does not exist in
            // this month, such as 31 in April, throws.
            return Convert.ToDateTime(Strings.Mid(dat, 7, 2) + "/" + Thread.CurrentThread.CurrentCulture.Calendar.GetMonth(DateTime.Now).ToString() + "/" + Thread.CurrentThread.CurrentCulture.Calendar.GetYear(DateTime.Now).ToString());
        }

        /// <summary>
        /// Builds the favourites grid for one company, or for all of them when vempresa is
        /// "Selecione uma empresa". It returns an empty grid when the databases are not ready yet
        /// and null on any error. It also returns null when the favourites query yields null.
        /// </summary>
        public DataTable ListaEmpresa(string vempresa, string login)
        {

            int i = 0;

            try
            {
                // Estrutura temporária para popular o grid
                DataTable gridEstrutura = new DataTable();
                gridEstrutura.Columns.Add("Nome");
                gridEstrutura.Columns.Add("Nome Amigável");
                gridEstrutura.Columns.Add("Tipo");
                gridEstrutura.Columns.Add("Empresa");
                gridEstrutura.Columns.Add("Atualizado em");
                gridEstrutura.Columns.Add("Criado em");

                // Verificação de SQLite
                string caminhoBanco = System.IO.Path.GetFullPath(System.IO.Path.Combine(mpathr(), "..", "BIWebIAdb"));
                string arqUser = System.IO.Path.Combine(caminhoBanco, "User.db");
                string arqApp = System.IO.Path.Combine(caminhoBanco, "Aplicativos.db");

                // An empty or missing User.db or Aplicativos.db means the environment has not been
                // created yet. An empty grid is returned instead of running queries.
                if (!System.IO.File.Exists(arqUser) || new System.IO.FileInfo(arqUser).Length == 0 ||
                    !System.IO.File.Exists(arqApp) || new System.IO.FileInfo(arqApp).Length == 0)
                {
                    return gridEstrutura; // Retorna grid vazio para aguardar a criação do ambiente
                }

                // Filtro de Empresa para os Favoritos
                string where = "";
                string modulos_aut = readu("modulos_aut", login);
                string[] listam = null;
                // modulos_aut is a comma list of allowed modules. Each one is matched both as
                // written and as its Cifra form, since either can be stored in tfavoritos.modulo.
                // For "a,b", that gives modulo in ('a','b') or modulo in (Cifra(a),Cifra(b)).
                if (!string.IsNullOrEmpty(modulos_aut.Trim())) listam = modulos_aut.Split(',');
                string tMod = "", tModC = "", horder = "";

                if (!string.IsNullOrEmpty(modulos_aut.Trim()) && listam != null)
                {
                    for (int cont = 0; cont <= listam.Length - 1; cont++)
                    {
                        if (!string.IsNullOrEmpty(tMod.Trim()) & cont > 0) tMod += ",";
                        if (!string.IsNullOrEmpty(tModC.Trim()) & cont > 0) tModC += ",";
                        tMod += "'" + listam[cont].Trim().Replace("'", "''") + "'";
                        tModC += "'" + Cifra(listam[cont].Trim(), "").Replace("'", "''") + "'";
                    }

                    if (!string.IsNullOrEmpty(tMod.Trim()))
                        horder = " and (modulo in (" + tMod + ") or modulo in (" + tModC + "))";
                }
                else if (ContextManager.GetValue("adm") != "sim"
                           && cread(mpathr() + "/config.ini", "somentecomcenario", "", 0) == "true"
                           && ContextManager.GetValue("login") != "adm"
                           && ContextManager.GetValue("login") != "master"
                           && ContextManager.GetValue("multi") != "true")
                {
                    horder = " and 1=0";
                }

                // Filtro da Empresa única (sem 'Selecione...')
                if (vempresa != "Selecione uma empresa") where = " where empresa='" + (vempresa ?? "").Replace("'", "''") + "'"; else where = " where empresa<>''";

                string sql = "SELECT projeto as Nome, empresa from tfavoritos " + where + horder + " order by projeto";

                var dtFavoritos = ExecutaSQLDataTable(sql, fconexaof(), "sqlite", "", "", 0, null, "", false);

                //busca todos os aplicativos 
                var dtAplicativos = ExecutaSQLDataTable("SELECT modulo, empresa, amigavel, tipomodulo FROM aplicativos", fconexaoap(), "sqlite", "", "", 0, null, "", false);

                // Cria um dicionário
                // O dicionário transforma a busca de O(n) para O(1), ganhando pesquisa instantânea/
                var dicApps = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
                if (dtAplicativos != null)
                {
                    foreach (DataRow row in dtAplicativos.Rows)
                    {
                        // The key joins empresa and modulo with a unit-separator character that is
                        // unlikely to appear in either. The comparer ignores case. When an
                        // application appears twice, the later row wins.
                        string key = snull(row["empresa"], "") + "\u001F" + snull(row["modulo"], "");
                        dicApps[key] = row;
                    }
                }

                if (dtFavoritos != null)
                {
                    for (i = 0; i <= dtFavoritos.Rows.Count - 1; i++)
                    {
                        // Valida se o app tem nome e se a empresa amarrada nele NÃO está vazia
                        if (snull(dtFavoritos.Rows[i]["Nome"], "") != "" && !string.IsNullOrEmpty(snull(dtFavoritos.Rows[i]["empresa"], "").Trim()))
                        {
                            DataRow dr = gridEstrutura.NewRow();

                            // Extrai os dados com segurança
                            string nomeApp = snull(dtFavoritos.Rows[i][0], "");
                            string empresaApp = snull(dtFavoritos.Rows[i]["empresa"], "");

                            // Busca instantânea no dicionário
                            string appKey = empresaApp + "\u001F" + nomeApp; // \u001F é um separador invisível
                            DataRow appInfo;
                            // A favourite with no matching application still gets a row, with
                            // blank Tipo and Nome Amigável.
                            dicApps.TryGetValue(appKey, out appInfo);

                            // Busca de pastas periféricas
                            string horaAtu = "";
                            string dataC = "";
                            // The dates come from the app's intranet folder. They stay blank when
                            // the folder does not exist.
                            string syspath = Path.Combine(mpath(empresaApp), "intranet", nomeApp);

                            if (Directory.Exists(syspath))
                            {
                                DirectoryInfo di = new DirectoryInfo(syspath);
                                horaAtu = di.LastWriteTime.ToString("dd/MM/yyyy HH:mm:ss");
                                dataC = di.CreationTime.ToString("dd/MM/yyyy HH:mm:ss");
                            }

                            // Preenche a linha na estrutura
                            dr[0] = nomeApp;
                            dr[2] = appInfo == null ? "" : snull(appInfo["tipomodulo"], "").Trim();
                            dr[1] = appInfo == null ? "" : snull(appInfo["amigavel"], "").Trim();
                            dr[3] = empresaApp;
                            dr[4] = horaAtu;
                            dr["Criado em"] = dataC;

                            gridEstrutura.Rows.Add(dr);
                        }
                    }

                    // Ordenação final
                    gridEstrutura.DefaultView.Sort = "Nome ASC";

                    return gridEstrutura;
                }
            }
            catch (Exception ex)
            {
                // i records how far the favourites loop got, to help locate the row that failed.
                ViewBag.MensagemNotificacao = BaseController.msg("Erro: " + ex.Message + "//" + i.ToString().Trim(), "erro");
            }

            return null;
        }


    }

}
