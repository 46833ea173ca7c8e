/*
 * Helpers for the AI prompt features of the controller: flattening JSON into a DataTable, building
 * the prompt menu the page shows, resolving provider keys, saving rows to a SQLite table, drawing
 * bar charts as base64 PNG, ranking text chunks by cosine similarity, and reading spreadsheet
 * workbooks. loadprompts reads prompt files from two folders and, when no WhatsApp number is
 * known, reads recent history from the same whatsapp table that set_sqlite creates and fills. It
 * checks each path with CaminhoDentroDe before creating folders or reading files. The methods keep
 * no fields of their own; context comes from Session and the helpers of the other BaseController
 * parts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using SkiaSharp;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Controller
    {
        /// <summary>
        /// Turns JSON into one flat string-typed table. ReadXml splits nested objects into separate
        /// DataTables linked by relations and generated key columns. With an empty camporesult,
        /// every table is laid out side by side. Otherwise only the table with that name is copied.
        /// </summary>
        public DataTable JsonToDataTable(string jsonContent, string camporesult = "")
        {
             
              // Deserializar o conteúdo JSON em um objeto XmlNode
            XmlNode xmlNode = JsonConvert.DeserializeXmlNode("{records:{record:" + jsonContent + "}}");
            XmlReader reader = new XmlNodeReader(xmlNode);

            // Criar um conjunto de dados para armazenar os dados processados
            DataSet dataSet = new DataSet
            {
                // Desativar constraints para evitar problemas de chave estrangeira (foreign key constraint)
                EnforceConstraints = false
            };
            // Ler os dados XML para o conjunto de dados
            dataSet.ReadXml(reader);

            // Preparar uma lista para armazenar os nomes das colunas
            var allColumns = new List<string>();
            // Counts the tables already handled, so only the first table keeps bare column names
            // and later tables get prefixed ones.
            var y = 0;
            // Verificar se o parâmetro 'camporesult' está vazio ou nulo


            if (string.IsNullOrEmpty(camporesult))
            {
                 
                // Se estiver vazio, o processamento será aplicado no dataSet inteiro

                // Adicionar as colunas de todas as tabelas ao AllColumns
                foreach (DataTable table in dataSet.Tables)
                {
                    // remover pai filhos relação
                    while (table.ChildRelations.Count > 0)
                    {
                        // Relations and their constraints are stripped before any column is
                        // dropped, because a DataColumn that still takes part in a relation or
                        // constraint cannot be removed from its table.
                        DataRelation rel = table.ChildRelations[0];
                        dataSet.Tables[rel.ChildTable.TableName].Constraints.Remove(rel.RelationName);
                        dataSet.Relations.Remove(rel);
                    }

                    // Each Remove shrinks ParentRelations, so index 0 is taken again until the
                    // collection is empty.
                    while (table.ParentRelations.Count > 0)
                    {
                        dataSet.Relations.Remove(table.ParentRelations[0]);
                    }

                    // limpa restrições de nulidade - primary key
                    table.Constraints.Clear();

                    // Remover a coluna "Record_Id" da tabela, se existir
                    int columnIndex = table.Columns.IndexOf("Record_Id");
                    // Only an exact Record_Id column is physically removed; IndexOf returns -1
                    // when there is none.
                    if (columnIndex != -1)
                    {
                        table.Columns.RemoveAt(columnIndex);
                    }




                    // Adicionar as colunas restantes ao AllColumns
                    foreach (DataColumn dc in table.Columns)
                    {
                        // Later tables get "TableName/ColumnName" headers, for example
                        // address/street, so their names do not collide with the first table's.
                        if (y > 0)
                        {
                            // This filter only keeps such names out of the header list; any
                            // matching column stays in the table and still appears in its
                            // ItemArray.
                            if (!dc.ColumnName.ToLower().Contains("record_id"))
                            {
                                allColumns.Add((table.TableName + "/" + dc.ColumnName));
                            }
                         }
                         else
                        {
                            if (!dc.ColumnName.ToLower().Contains("record_id"))
                            {
                                allColumns.Add((dc.ColumnName));
                            }

                        }
                    }
                    y = y + 1;
                }

                // Criar uma nova tabela de dados para armazenar os dados combinados
                DataTable combinedTable = new DataTable();

                // Adicionar as colunas ao combinedTable
                foreach (string column in allColumns)
                {
                    // Columns.Add with only a name creates string columns, matching the string
                    // values copied below.
                    combinedTable.Columns.Add(column);
                }

                // Inicializar o índice da tabela atual
                int j = 0;

                // Percorrer cada tabela no conjunto de dados original
                foreach (DataTable table in dataSet.Tables)
                {
                    // Any failure while copying a table is rethrown as InvalidOperationException
                    // with the original exception as inner, which stops the whole conversion.
                    try
                    {

                        // Obter o número de linhas na tabela atual
                        int count5 = dataSet.Tables[table.TableName].Rows.Count;

                        // Percorrer cada linha na tabela atual
                        for (int k = 0; k <= (count5 - 1); k++)
                        {
                            // Criar uma nova linha para armazenar os dados combinados
                            DataRow combinedRow = combinedTable.NewRow();

                            // Criar uma lista para armazenar os valores combinados das colunas
                            List<string> rowValues = new List<string>();
                            DataRow originalRow = table.Rows[k];

                            // Adicionar valores vazios para as colunas da tabela anterior, se aplicável
                            if (j > 0)
                            {
                                // j is the number of columns already used by earlier tables. For
                                // example, if the first table has 3 columns, each row of the
                                // second starts with 3 empty strings, so its values fall under its
                                // own headers.
                                for (int i = 1; i <= (j); i++)
                                {
                                    rowValues.Add("");
                                }
                            }

                            // Percorrer cada item na linha original e adicionar seus valores à lista de valores combinados
                            foreach (var item in originalRow.ItemArray)
                            {
                                // DBNull becomes an empty string, so every copied cell is text.
                                if (item != DBNull.Value)
                                {
                                    rowValues.Add(item.ToString());
                                }
                                else
                                {
                                    rowValues.Add("");

                                }

                            }

                            // Definir os valores combinados na nova linha
                            combinedRow.ItemArray = rowValues.ToArray();

                            // Adicionar a nova linha à tabela combinada
                            combinedTable.Rows.Add(combinedRow);
                        }

                        // Atualizar o índice j com base no número de colunas na tabela atual
                        j = j + dataSet.Tables[table.TableName].Columns.Count;
                    }
                    catch (Exception ex)
                    {
                        // Propagar o erro em caso de exceção
                        throw new InvalidOperationException("Erro ao adicionar json: " + ex.Message, ex);
                    }
                }

                // Each source row yields its own output row, so rows from different tables never
                // share a line; each row is blank in the other tables' columns.
                return combinedTable; // Retornar a tabela combinada
            }
            else
            {
               
                // Caso contrário, usar o campo 'camporesult' como o retorno

                // Lista para armazenar os nomes das colunas
                var ColunasList = new List<string>();

                // Obter a tabela desejada pelo nome especificado em 'camporesult'
                var resulttable = dataSet.Tables[camporesult];

                // Inicializar o contador
                int count3 = 0;
                // Verificar se a tabela possui relações filhas
                while (resulttable.ChildRelations.Count > 0)
                {
                    // Obter a primeira relação filha da tabela
                    DataRelation rel = resulttable.ChildRelations[0];

                    // Remover a restrição (constraint) associada à relação filha na tabela filha
                    dataSet.Tables[rel.ChildTable.TableName].Constraints.Remove(rel.RelationName);

                    // Remover a relação do conjunto de dados (dataSet)
                    dataSet.Relations.Remove(rel);
                }

                // Verificar se a tabela possui relações pais
                while (resulttable.ParentRelations.Count > 0)
                {
                    // Remover a relação pai da tabela do conjunto de dados (dataSet)
                    dataSet.Relations.Remove(resulttable.ParentRelations[0]);
                }

                // Limpar todas as restrições (constraints) da tabela
                resulttable.Constraints.Clear();




                // Remover a coluna "Record_Id" da tabela, se existir
                int columnIndex3 = resulttable.Columns.IndexOf("Record_Id");
                // camporesult must name a table that ReadXml produced, such as record for the
                // wrapper element; otherwise the Tables indexer returns null and the relation loop
                // above throws outside any try.
                if (columnIndex3 != -1)
                {
                    resulttable.Columns.RemoveAt(columnIndex3);
                }

                // Percorrer cada coluna na tabela 'resulttable' ou o resultado da JSON
                foreach (DataColumn column in resulttable.Columns)
                {
                    // count3 is only incremented after this loop, so it is 0 for every column and
                    // both branches add the bare name.
                    if (count3 > 0)
                    {
                        if (!column.ColumnName.ToLower().Contains("record_id"))
                        {
                            ColunasList.Add((column.ColumnName ));
                        }
                    }
                    else
                    {
                        if (!column.ColumnName.ToLower().Contains("record_id"))
                        {
                            ColunasList.Add(( column.ColumnName));

                        }
                    }
                }

                count3 = count3 + 1;

                // Criar uma nova tabela de dados para armazenar os dados extraídos com base na coluna especificada
                DataTable combinedTable = new DataTable();

                // Adicionar colunas a partir da lista de colunas ao Combinedtable
                foreach (string column in ColunasList)
                {
                    // The output has exactly the named table's columns, minus names containing
                    // record_id.
                    combinedTable.Columns.Add(column);
                }

                // Inserir os dados nas colunas específicas começando pelo campo especificado no 'camporesult'

                // Obter os dados do resultTable para inserir no Combinedtable
                int count4 = dataSet.Tables[camporesult].Rows.Count;

                // Preencher o 'combinedTable' com os dados extraídos da coluna ou campo específico do [camporesult']   
                for (int k = 0;k <= (count4 -1); k++)
                {
                    // Executar o bloco atual dentro de um try
                    try
                    {
                        // Criar uma nova linha Combinedrow ela tera a quantidade de colunass iguais ao jsontable resultante na tabela 'combinedTable'
                        DataRow combinedRow = combinedTable.NewRow();

                        // Criar uma lista para armazenar os valores combinados das colunas
                        List<string> rowValues = new List<string>();

                        // Obter a linha de  dados da consulta especificada em json
                        DataRow originalRow = resulttable.Rows[k];


                        // Percorrer cada item na linha original e adicionar seus valores à lista de valores combinados
                        foreach (var item in originalRow.ItemArray)
                        {
                            // A row that fails is reported through Interaction.MsgBox and then
                            // skipped, so copying goes on with the next row, unlike the other
                            // branch, which rethrows.
                            if (item != DBNull.Value)
                            {
                                rowValues.Add(item.ToString());
                            }
                            else
                            {
                                rowValues.Add("");

                            }

                        }

                        // Definir os valores combinados na nova linha
                        combinedRow.ItemArray = rowValues.ToArray();

                        // Adicionar a nova linha à tabela combinada
                        combinedTable.Rows.Add(combinedRow);


                    }
                    catch (Exception ex)
                    {
                        // Exibir uma mensagem de erro em caso de exceção
                        Interaction.MsgBox("Erro ao adicionar json: " + ex.Message);
                    }



                }

                // Only the chosen table's own rows come back; data from its parent or child tables
                // is not joined in.
                return combinedTable; // Retornar a tabela combinada

            };





        }

        /// <summary>
        /// Builds the prompt data returned to the page. The text of a per-item .prompt file goes
        /// into result. Lines of a per-dashboard list file become HTML links in prompts, a numbered
        /// plain list, and "Nome|Prompt" entries appended to the caller's listaprompts. When no
        /// WhatsApp number is known, up to three history entries are appended.
        /// </summary>
        [HttpPost]
        public Retornor loadprompts([FromBody] Idados dados, List<string> listaprompts, string whats = "")
        {
            // Session values take precedence; the request body fills only those that are empty.
            Retornor retornor = new Retornor();
            string itemname = dados.itemname;
            string dashid = dados.dashid;
            var modulo = Session("modulo");
            var lempresa = Session("lempresa");
            var login = Session("login");
            var msisdn = Session("whatsapp");
            if (string.IsNullOrEmpty(modulo)) { modulo = dados.modulo; };
            if (string.IsNullOrEmpty(lempresa)) { lempresa = dados.lempresa; };
            if (string.IsNullOrEmpty(login)) { login = dados.login; };
            if (string.IsNullOrEmpty(msisdn)) { msisdn = dados.whatsapp; };

            var dirintranet = mpath("") + "/intranet";
            var diraddpath = dirintranet + "/" + modulo + "/prompts";
            // The prompts folder must resolve inside the intranet folder. With dirintranet
            // /app/intranet and modulo ../x, the path resolves to /app/x/prompts, the check fails,
            // and no folder is created or file read.
            bool dirpromptvalido = CaminhoDentroDe(dirintranet, diraddpath);

            if (dirpromptvalido && !Directory.Exists(diraddpath))
            {
                Directory.CreateDirectory(diraddpath);
            }

            var dirprompt = diraddpath;
            // The item file is <dashid>_<itemname>.prompt and is checked again against the folder,
            // so dashid or itemname cannot point elsewhere.
            diraddpath = diraddpath + "/" + dashid + "_" + itemname + ".prompt";
            string resultado = "";
            string saidatela = "";
            string wdados = "";
            var lordem = 0;
            if (dirpromptvalido && CaminhoDentroDe(dirprompt, diraddpath) && System.IO.File.Exists(diraddpath))
            {
                StreamReader readerl1 = new StreamReader(diraddpath, Encoding.UTF8);
                // Lines are joined with CRLF, without a separator before the first one; a blank
                // first line leaves resultado empty, so the next line is appended without one.
                while (readerl1.Peek() != -1)
                {
                    if (!string.IsNullOrEmpty(resultado)){
                        resultado += "\r\n" + readerl1.ReadLine();

                    }
                    else
                    {
                        resultado += readerl1.ReadLine();

                    }
                }
                // The reader is not in a using block, so this Close is what releases the file
                // handle.
                readerl1.Close();
            }


            var dirbase = "" + mpathr() + "/";
            var dirPathprompts = dirbase + lempresa + "" + "/intranet/" + modulo + "/prompts";
            // The second folder sits under mpathr()/<lempresa>/intranet/<modulo>/prompts and must
            // resolve inside the mpathr base.
            bool dirPathvalido = CaminhoDentroDe(dirbase, dirPathprompts);

            if (dirPathvalido && !Directory.Exists(dirPathprompts))
            {
                Directory.CreateDirectory(dirPathprompts);
            }

            // One list file per module and dashboard: prompts_<modulo>_<dashid>.txt.
            string filePath = dirPathprompts + "/" + "prompts_" + modulo + "_" + dashid + ".txt";

            if (dirPathvalido && CaminhoDentroDe(dirPathprompts, filePath) && System.IO.File.Exists(filePath))
            {


                // Lê todo o conteúdo do arquivo
                string[] linhas = System.IO.File.ReadAllLines(filePath);

                // First-match flag, so the heading div is written once, just before the first
                // link, and not at all when no line qualifies.
                bool t = true ;

                // Processa cada linha
                for (int i = 0; i < linhas.Length; i++)
                {
                    if (linhas[i].Trim() != "")
                    {
                        // Every non-blank line must hold a '|'; without one, Split(...)[1] throws
                        // IndexOutOfRangeException, which is not caught here.
                        var Nome = linhas[i].Split("|")[0].Trim();
                        var Prompt = linhas[i].Split("|")[1].Trim();

                        if ((itemname != null) && (itemname != ""))
                        {
                            // The filter compares itemname with the second field, the prompt text,
                            // not the name. For example, the line "Vendas|total" is listed for
                            // itemname total. An empty itemname lists every line.
                            var itemname2 = linhas[i].Split("|")[1].Trim();
                            if (itemname == itemname2)
                            {

                                if (t )
                                {
                                    t = false;
                                   saidatela += "<div style='font-size: 14px; font-weight: bold; color: #444; margin-bottom: 4px;'>🧭 Escolha uma opção <span style='font-size: 12px;'>(clique no link!)</span></div>";
                                } 

                                // Nome and Prompt are placed into the onclick call and the link
                                // text exactly as read from the file.
                                saidatela += "<a href='#' class='prompt-link' style='font-size: 12px;' onclick='usarPrompt(\"" + Nome + "\", \"" + Prompt + "\")'>" + Nome + "</a><br/>";
                                lordem = lordem + 1;

                                // lordem numbers the kept entries from 1, giving lines such as "1.
                                // Vendas" in wdados.
                                wdados = wdados + lordem.ToString() + ". " + Nome + System.Environment.NewLine;

                                // Each entry is rebuilt from the trimmed parts, so spaces around
                                // the '|' are dropped.
                                listaprompts.Add(Nome + "|" + Prompt);

                            }
                        }
                        else
                        {

                            if (t)
                            {
                                t = false;
                                saidatela += "<div style='font-size: 14px; font-weight: bold; color: #444; margin-bottom: 4px;'>🧭 Escolha uma opção <span style='font-size: 12px;'>(clique no link!)</span></div>";
                            }

                            saidatela += "<a href='#' class='prompt-link' style='font-size: 12px;' onclick='usarPrompt(\"" + Nome + "\", \"" + Prompt + "\")'>" + Nome + "</a><br/>";

                            lordem = lordem + 1;

                            wdados = wdados + lordem.ToString() + ". " + Nome + System.Environment.NewLine;

                            listaprompts.Add(Nome + "|" + Prompt);

                        }


                    }

                }

                // verificar massa - buscar histórico para montar lista de prompts

                //verifica se whatsapp esta prensenteS
                if (string.IsNullOrEmpty(msisdn))
                {
                    // Without a WhatsApp number, the login becomes the history key. With one, the
                    // method returns at once with prompts and wprompts only; status, result and
                    // ocultarlivre are not set on that path.
                    msisdn = login;
                } else
                
                {
                    retornor.prompts = saidatela;
                    retornor.wprompts = wdados;
                    return retornor;
                }

                // Takes the three newest rows whose key starts with prompt_ plus the number or
                // login. set_sqlite stores data as yyyy-MM-dd HH:mm:ss, so sorting the text
                // matches time order. Any % or _ in the value still acts as a LIKE wildcard.
                var sqlstring = "Select dados, outro from whatsapp where chave like ('prompt_" + EscaparSql(msisdn) + "%') order by data desc limit 3"; 

                var dt = ExecutaSQLDataTable(sqlstring, fconexaowhats(), "sqlite");
                if (dt != null)
                {

                    if ( dt.Rows.Count > 0)
                    { 
                        saidatela += "<div style='font-size: 14px; font-weight: bold; color: #444; margin-top: 6px; margin-bottom: 3px;'>📜 Histórico</div>";

                        for (int z = 0; z <= (dt.Rows.Count - 1); z++)
                        {


                            // History text is encoded with JavaScriptEncoder for the onclick
                            // arguments and with HtmlEncode for the visible link text.
                            var prompt = snull(dt.Rows[z]["dados"],"");
                            var promptid = snull(dt.Rows[z]["outro"],"");
                            
                              saidatela += "<a href='#' class='prompt-link' style='font-size: 12px;' onclick=\"usarPrompt('" + System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(prompt) + "','" + System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(promptid) + "','nao')\">" + System.Net.WebUtility.HtmlEncode(prompt) + "</a><br/><br/>";

                        }
                    }

                }

            }

            // status is true when either the .prompt text or the menu HTML has non-blank content;
            // the history heading alone is enough.
            if ((!string.IsNullOrEmpty(Strings.Trim(resultado))) || (!string.IsNullOrEmpty(Strings.Trim(saidatela))))
            {
                retornor.status = true;
            }
            else
            {
                retornor.status = false;
            }


            // ocultarlivre is sent only when readap returns exactly "true"; otherwise it is left
            // unset.
            if (readap("ocultarlivre", modulo, "") == "true")
            {
                retornor.ocultarlivre = "true";
            }
            // wprompts is filled only on the early return above.
            retornor.prompts = saidatela;
            retornor.result = resultado;
            return retornor;
        }



        /// <summary>
        /// The company setting wins; if it is blank or the literal "false", the chatgpt entry of
        /// config.ini, passed through decifrar, is returned instead.
        /// </summary>
        public string fchatgpt()
        {
            var lempresa = Session("lempresa");
            var chatgpt = reademp("chatgpt", lempresa);
            if (string.IsNullOrEmpty(Strings.Trim(chatgpt)) || (chatgpt == "false"))
            {
                chatgpt = decifrar(cread(mpathr() + "/config.ini", "chatgpt", "", 0), false, false, "");
            }
            return chatgpt;

        }
        /// <summary>
        /// Resolution order is user setting, then company setting, then config.ini. Blank or
        /// "false" counts as missing at each level. Empty arguments are replaced by the session's
        /// company and login.
        /// </summary>
        public string fgptplus(string lempresa, string llogin)
        {

            var vlempresa = lempresa;
            var vllogin = llogin;
            if (string.IsNullOrEmpty(lempresa))
            {
                vlempresa = Session("lempresa");
            }
            if (string.IsNullOrEmpty(llogin))
            {
                vllogin = Session("login");
            }

            var gptplus = readu("gptplus", vllogin);
            if (string.IsNullOrEmpty(Strings.Trim(gptplus)) || (gptplus == "false"))
            {
                gptplus = reademp("gptplus", vlempresa);
            }
            if (string.IsNullOrEmpty(Strings.Trim(gptplus)) || (gptplus == "false"))
            {
                gptplus = decifrar(cread(mpathr() + "/config.ini", "gptplus", "", 0), false, false, "");
            }
            return gptplus;

        }
        /// <summary>
        /// Same user, company, config.ini order, but here the literal "undefined" counts as
        /// missing. A non-empty Session chaveia then overrides whatever was found, even a user key.
        /// </summary>
        public string fantkey(string lempresa, string llogin)
        {
            var vlempresa = lempresa;
            var vllogin = llogin;

            if (string.IsNullOrEmpty(lempresa))
            {
                vlempresa = Session("lempresa");
            }
            if (string.IsNullOrEmpty(llogin))
            {
                vllogin = Session("login");
            }
            var antkey = readu("antkey", vllogin);
            if (string.IsNullOrEmpty(Strings.Trim(antkey)) || (antkey == "undefined"))
            {
                antkey = reademp("antkey", vlempresa);
            }
            if (string.IsNullOrEmpty(Strings.Trim(antkey)) || (antkey == "undefined"))
            {
                antkey = decifrar(cread(mpathr() + "/config.ini", "antkey", "", 0), false, false, "");
            }

            // This override runs last, so a session key set for the current session beats every
            // stored setting.
            if (!string.IsNullOrEmpty(Session("chaveia")))
            {
                antkey = Session("chaveia");
            }



            return antkey;

        }
        /// <summary>
        /// Same resolution and chaveia override as fantkey, reading the geminikey setting.
        /// </summary>
        public string fgeminikey(string lempresa, string llogin)
        {
            var vlempresa = lempresa;
            var vllogin = llogin;

            if (string.IsNullOrEmpty(lempresa))
            {
                vlempresa = Session("lempresa");
            }
            if (string.IsNullOrEmpty(llogin))
            {
                vllogin = Session("login");
            }
            var geminikey = readu("geminikey", vllogin);
            if (string.IsNullOrEmpty(Strings.Trim(geminikey)) || (geminikey == "undefined"))
            {
                geminikey = reademp("geminikey", vlempresa);
            }
            if (string.IsNullOrEmpty(Strings.Trim(geminikey)) || (geminikey == "undefined"))
            {
                geminikey = decifrar(cread(mpathr() + "/config.ini", "geminikey", "", 0), false, false, "");
            }

            if (!string.IsNullOrEmpty(Session("chaveia")))
            {
                geminikey = Session("chaveia");
            }



            return geminikey;

        }
        /// <summary>
        /// Same resolution and chaveia override as fantkey, reading the deepkey setting.
        /// </summary>
        public string fdeepkey(string lempresa, string llogin)
        {
            var vlempresa = lempresa;
            var vllogin = llogin;

            if (string.IsNullOrEmpty(lempresa))
            {
                vlempresa = Session("lempresa");
            }
            if (string.IsNullOrEmpty(llogin))
            {
                vllogin = Session("login");
            }
            var deepkey = readu("deepkey", vllogin);
            if (string.IsNullOrEmpty(Strings.Trim(deepkey)) || (deepkey == "undefined"))
            {
                deepkey = reademp("deepkey", vlempresa);
            }
            if (string.IsNullOrEmpty(Strings.Trim(deepkey)) || (deepkey == "undefined"))
            {
                deepkey = decifrar(cread(mpathr() + "/config.ini", "deepkey", "", 0), false, false, "");
            }

            if (!string.IsNullOrEmpty(Session("chaveia")))
            {
                deepkey = Session("chaveia");
            }



            return deepkey;

        }
        /// <summary>
        /// Same resolution and chaveia override as fantkey, reading the gptkey setting.
        /// </summary>
        public string fgptkey(string lempresa, string llogin)
        {
            var vlempresa = lempresa;
            var vllogin = llogin;

            if (string.IsNullOrEmpty(lempresa))
            {
                vlempresa = Session("lempresa");
            }
            if (string.IsNullOrEmpty(llogin))
            {
                vllogin = Session("login");
            }
            var gptkey = readu("gptkey", vllogin);
            if (string.IsNullOrEmpty(Strings.Trim(gptkey)) || (gptkey == "undefined"))
            {
                gptkey = reademp("gptkey", vlempresa);
            }
            if (string.IsNullOrEmpty(Strings.Trim(gptkey)) || (gptkey == "undefined"))
            {
                gptkey = decifrar(cread(mpathr() + "/config.ini", "gptkey", "", 0), false, false, "");
            }

            if (!string.IsNullOrEmpty(Session("chaveia")))
            {
                gptkey = Session("chaveia");
            }



            return gptkey;

        }
        /// <summary>
        /// Read only from config.ini through decifrar; there is no user or company level for this
        /// setting.
        /// </summary>
        public string iafabricante()
        {

            var iafabricante = decifrar(cread(mpathr() + "/config.ini", "iafabricante", "", 0), false, false, "");
            return iafabricante;

        }

        /// <summary>
        /// Doubles single quotes so a value stays inside its SQL literal, so O'Neil becomes
        /// O''Neil; null becomes an empty string.
        /// </summary>
        private static string EscaparSql(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Reports whether caminho resolves to a location under pastaBase. Both paths go through
        /// Path.GetFullPath, so .. segments are resolved before comparing. An empty argument stands
        /// for the current directory.
        /// </summary>
        private static bool CaminhoDentroDe(string pastaBase, string caminho)
        {
            // The trailing separator keeps sibling folders from matching: /app/intra is not
            // accepted for base /app/in. It also means a path equal to the base itself returns
            // false.
            var baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(pastaBase) ? "." : pastaBase)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var caminhoCompleto = Path.GetFullPath(string.IsNullOrEmpty(caminho) ? "." : caminho);
            // Ordinal comparison is case-sensitive, so a path that differs from the base only in
            // letter case is rejected.
            return caminhoCompleto.StartsWith(baseCompleta, StringComparison.Ordinal);
        }

        /// <summary>
        /// Stores a row keyed by chave, inserting it or, when the insert gives a result,
        /// overwriting dados, data and outro of the existing row.
        /// </summary>
        public void set_sqlite(string chave, string txt, string dt = "", string outro = "")
        {
            // The default timestamp uses a sortable text format, which the date ordering in
            // loadprompts relies on.
            if (string.IsNullOrEmpty(dt)) dt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // cria tabela caso não exista
            var sql1 = "CREATE TABLE IF NOT EXISTS whatsapp (\r\n            chave TEXT PRIMARY KEY,\r\n            dados TEXT,\r\n            data TEXT,\r\n            outro TEXT\r\n        )";

            // The table is created on demand at every call, so callers need no setup step first.
            var retorno = ExecutaSQLScalar(sql1, fconexaowhats(), "sqlite");


            var sql = "Insert into whatsapp values ('" + EscaparSql(chave) + "','" + EscaparSql(txt) + "','" + EscaparSql(dt) + "','" + EscaparSql(outro) + "')";

            // chave is the primary key, so inserting a duplicate key fails; the code treats any
            // non-empty result of the insert as the signal to run the UPDATE instead.
            var retorno2 = ExecutaSQLScalar(sql, fconexaowhats(), "sqlite");
            if (retorno2 != "")
            {
                sql = "Update whatsapp set dados = '" + EscaparSql(txt) + "',data='" + EscaparSql(dt) + "',outro='" + EscaparSql(outro) + "' where chave='" + EscaparSql(chave) + "'";
                retorno2 = ExecutaSQLScalar(sql, fconexaowhats(), "sqlite");



            }



        }

        /// <summary>
        /// Copies the pairs into a new dictionary and hands it to
        /// GraficoService.GerarGraficoBase64; ToDictionary throws ArgumentNullException when dados
        /// is null.
        /// </summary>
        public static string ProcessarGrafico1D(Dictionary<string, double> dados, string largura)
        {
            Dictionary<string, double> dadosUnificados = dados.ToDictionary(kv => kv.Key, kv => kv.Value);

            return GraficoService.GerarGraficoBase64(dadosUnificados, largura);
        }





        /// <summary>
        /// Draws a grouped bar chart: outer keys are series, inner keys are categories, and each
        /// category gets one bar per series. The result is a base64 PNG.
        /// </summary>
        public static string ProcessarGrafico2D(Dictionary<string, Dictionary<string, double>> dados, string vlargura)
        {

            if (vlargura == null || vlargura == "")
            {
                vlargura = "1200";

            }
            // The width is parsed with the invariant culture and truncated, so "800.5" gives 800;
            // text that is not a number throws FormatException. The height is fixed at 500.
            int width = (int)Convert.ToDouble(vlargura, CultureInfo.InvariantCulture);
            int height = 500;
            int padding = 30;
            int barSpacing = 10;
            // Groups widen with the number of series. With 3 series, groupSpacing is 120, so
            // groups start at x = 70, 200 and 330, and bars inside a group sit 40 px apart and are
            // 30 px wide.
            int groupSpacing = (padding + barSpacing) * dados.Count;

            using (var bitmap = new SKBitmap(width, height))
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);

                var textPaint = new SKPaint { Color = SKColors.Black, TextSize = 22, IsAntialias = true };
                var barPaintBase = new SKPaint { Color = SKColors.LightGray, Style = SKPaintStyle.Fill };

                List<SKColor> barColors = new List<SKColor>
    {
        SKColors.SteelBlue, SKColors.DarkOrange, SKColors.MediumSeaGreen, SKColors.MediumVioletRed
    };

                List<string> series = dados.Keys.ToList();
                List<string> categorias = dados.Values.SelectMany(d => d.Keys).Distinct().OrderBy(m => m).ToList();
                // Max throws InvalidOperationException when no series holds any value.
                double maxValor = dados.Values.SelectMany(x => x.Values).Max();

                for (int i = 0; i < categorias.Count; i++)
                {
                    string categoria = categorias[i];
                    float x = 70 + i * (groupSpacing + barSpacing);

                    for (int j = 0; j < series.Count; j++)
                    {
                        string serie = series[j];
                        if (dados[serie].ContainsKey(categoria))
                        {
                            double valor = dados[serie][categoria];
                            // Bars scale against the largest value up to 400 px. A value equal to
                            // the maximum gives height 400 at y = 60; half the maximum gives 200
                            // at y = 260, with every bar ending 40 px above the bottom.
                            float barHeight = (float)((valor / maxValor) * 400);
                            float barX = x + j * (padding + barSpacing);
                            float barY = height - barHeight - 40;

                            // Colors repeat every four series, so a fifth series reuses the first
                            // color.
                            var barPaint = new SKPaint { Color = barColors[j % barColors.Count], Style = SKPaintStyle.Fill };
                            canvas.DrawRect(barX, barY, padding, barHeight, barPaint);
                        }
                    }

                    // Category labels are drawn at the group's left edge, 10 px above the bottom,
                    // in sorted category order.
                    canvas.DrawText(categoria, x, height - 10, textPaint);
                }

                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    // Only the base64 text of the PNG is returned, without a data URI prefix.
                    return Convert.ToBase64String(data.ToArray());
                }
            }
        }

        /// <summary>
        /// Retorna os K chunks mais similares ao embedding da pergunta.
        /// </summary>
        private static List<string> GetTopKSimilarChunks(float[] query, List<(string, float[])> chunks, int k)
        {
            // Tupla para armazenar chunk e similaridade
            List<(string texto, double similaridade)> resultados = new List<(string, double)>();

            foreach (var (texto, embedding) in chunks)
            {
                // Calcula similaridade cosseno
                double dot = 0, normA = 0, normB = 0;
                // The loop runs over the query's length, so each chunk embedding must be at least
                // that long.
                for (int i = 0; i < query.Length; i++)
                {
                    dot += query[i] * embedding[i];
                    normA += query[i] * query[i];
                    normB += embedding[i] * embedding[i];
                }
                // Example: query [1,0] and chunk [1,1] give dot 1 and norms 1 and √2, so
                // similarity ≈ 0.707. An all-zero vector yields NaN, which CompareTo sorts below
                // every number and so places last here.
                double similaridade = dot / (Math.Sqrt(normA) * Math.Sqrt(normB));

                resultados.Add((texto, similaridade));
            }

            // Ordena por similaridade descrescente e pega os top K
            resultados.Sort((a, b) => b.similaridade.CompareTo(a.similaridade));
            List<string> topK = new List<string>();
            // A k larger than the number of chunks returns all of them; a k of zero or less
            // returns an empty list. List.Sort is not stable, so equal scores may come back in any
            // order.
            for (int i = 0; i < Math.Min(k, resultados.Count); i++)
            {
                topK.Add(resultados[i].texto);
            }

            return topK;

        }



        /// <summary>
        /// Turns a query result into a short sentence. A row sequence gives its count plus the
        /// first row's values joined with "; ". A single DataRow gives its values. Anything else
        /// uses ToString.
        /// </summary>
        private string InterpretarResultado(object valor)
        {
            if (valor == null) return "Resultado: nulo.";

            if (valor is IEnumerable<DataRow> linhas)
            {

                // An empty sequence makes First() throw InvalidOperationException after Count()
                // has already enumerated it once.
                return $"Retornou {linhas.Count()} linha(s). Exemplo: " + string.Join("; ", linhas.First().ItemArray);
            }

            if (valor is DataRow linha)
            {
                return "Resultado: " + string.Join("; ", linha.ItemArray);
            }

            return "Resultado: " + valor.ToString();
        }
        /// <summary>
        /// The listed suffixes are removed whole first; then any other parentheses lose only their
        /// brackets. "Vendas (Sum)" becomes "Vendas", while "Custo (USD)" becomes "Custo USD".
        /// Reversing the order would leave "Sum" behind.
        /// </summary>
        private string NormalizarNome(string nome)
        {
            return nome
                .Replace("(Sum)", "")
                .Replace("(Average)", "")
                .Replace("(a)", "")
                .Replace("(%)", "")
                .Replace("(Month)", "")
                .Replace("(Day-Month-Year)", "")
                .Replace("(", "")
                .Replace(")", "")
                .Trim();
        }

        /// <summary>
        /// The "\\r" and "\\n" literals are two-character backslash escapes, not line breaks, so an
        /// escaped newline inside a JSON string such as a\nb collapses to ab. Real line breaks are
        /// kept, apart from those at the ends, which Trim removes.
        /// </summary>
        private string SanitizeJson(string raw)
        {
            return raw
                .Replace("**", "") // remove negrito markdown
                .Replace("\\r", "")
                .Replace("\\n", "")
                .Trim();
        }



        /// <summary>
        /// Dumps every sheet as plain text: a "== Aba: name ==" heading, one line per row with cell
        /// values joined by commas, and a blank line after each sheet. Numbers come out as stored,
        /// for example dates as serial numbers.
        /// </summary>
        private string ReadAllSheetsAsText(string path)
        {
            var sb = new StringBuilder();
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                WorkbookPart wbPart = doc.WorkbookPart;
                Sheets sheets = wbPart.Workbook.Sheets;

                foreach (Sheet sheet in sheets)
                {
                    sb.AppendLine($"== Aba: {sheet.Name} ==");
                    WorksheetPart wsPart = (WorksheetPart)wbPart.GetPartById(sheet.Id);
                    var rows = wsPart.Worksheet.GetFirstChild<SheetData>().Descendants<Row>();

                    foreach (Row row in rows)
                    {
                        var cells = row.Descendants<Cell>();
                        bool first = true;
                        foreach (Cell cell in cells)
                        {
                            string value = cell.CellValue?.InnerText ?? "";
                            // Shared-string cells hold an index into the workbook's string table,
                            // which is looked up here to get the actual text.
                            if (cell.DataType?.Value == CellValues.SharedString)
                            {
                                value = wbPart.SharedStringTablePart.SharedStringTable.ChildElements[int.Parse(value)].InnerText;
                            }
                            // Cells absent from the file are not padded, so a row holding only A1
                            // and C1 prints as "a,c". Commas inside values are not quoted.
                            sb.Append(first ? value : "," + value);
                            first = false;
                        }
                        sb.AppendLine();
                    }
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads every sheet into a DataTable keyed by sheet name. The first row becomes column
        /// names and later rows become data, with every value trimmed.
        /// </summary>
        public Dictionary<string, DataTable> ReadAllSheetsAsDataTables(string path)
        {
            var result = new Dictionary<string, DataTable>();

            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                WorkbookPart wbPart = doc.WorkbookPart;
                SharedStringTable sharedStrings = wbPart.SharedStringTablePart?.SharedStringTable;
                var sheets = wbPart.Workbook.Sheets.Cast<Sheet>();

                foreach (Sheet sheet in sheets)
                {
                    DataTable dt = new DataTable();
                    WorksheetPart wsPart = (WorksheetPart)wbPart.GetPartById(sheet.Id);
                    var rows = wsPart.Worksheet.Elements<SheetData>().First().Elements<Row>().ToList();

                    // A sheet with no rows gets no entry in the result.
                    if (rows.Count == 0) continue;

                    // Cabeçalho
                    Row headerRow = rows[0];
                    foreach (Cell cell in headerRow.Elements<Cell>())
                    {
                        // Headers are placed by their column letter, not by their order in the
                        // row, and missing columns are filled with unnamed ones. Headers A and C
                        // therefore give three columns, the middle one keeping its default name.
                        int colIndex = GetColumnIndex(cell.CellReference);
                        string headerValue = GetCellValue(cell, sharedStrings, sheet.Name).Trim();

                        if (string.IsNullOrWhiteSpace(headerValue))
                            headerValue = $"Coluna{colIndex + 1}";

                        while (dt.Columns.Count <= colIndex)
                            dt.Columns.Add();

                        // A blank header becomes Coluna plus its 1-based position. Two headers
                        // with the same name make this assignment throw DuplicateNameException.
                        dt.Columns[colIndex].ColumnName = headerValue;
                    }


                    // Dados
                    for (int i = 1; i < rows.Count; i++)
                    {
                        Row row = rows[i];
                        object[] values = new object[dt.Columns.Count];

                        foreach (Cell cell in row.Elements<Cell>())
                        {
                            string cellRef = cell.CellReference?.Value ?? "";
                            int index = GetColumnIndex(cellRef);

                            // Cells to the right of the last header column are dropped, and cells
                            // missing from the row stay null in the array.
                            if (index < dt.Columns.Count)
                                values[index] = GetCellValue(cell, sharedStrings, sheet.Name).Trim();
                        }

                        // Rows are added in file order without reading RowIndex, so a spreadsheet
                        // row the file omits leaves no empty DataRow behind.
                        dt.Rows.Add(values);
                    }
                    result[sheet.Name] = dt;
                }

                return result;
            }
        }
        /// <summary>
        /// Reads the leading letters as a base-26 number and returns a zero-based index: "B12"
        /// gives 1, "Z" gives 25, and "AB" gives 1×26+2−1 = 27. A reference with no letters gives
        /// -1.
        /// </summary>
        private int GetColumnIndex(string cellRef)
        {
            string colRef = new string(cellRef.TakeWhile(char.IsLetter).ToArray());
            int index = 0;
            foreach (char c in colRef)
                index = index * 26 + (c - 'A' + 1);
            return index - 1;
        }

    }

}
