/*
 * Handles the dashboard settings screen: saving project options, color palettes, data-source
 * joins, per-user dashboard permissions, logo upload, project duplication and TV-mode access
 * links. Project options are saved to SQLite tables. Palettes are stored as one pipe-separated
 * string in a shared config_dashboard.ini under the TXTs folder, and joins and permissions are
 * stored as keys in the module's section of config_dashboard.ini. Each read-modify-write of an ini
 * value (palettes, joins) reads the whole string, edits it and writes it back, so the read and the
 * write belong together. SQL text is built by concatenation, with quoted values passed through
 * EscaparSql.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using BIWeb;
using TelleNo.Services;
using DevExpress.DashboardCommon;
using static Microsoft.VisualBasic.Strings;
using Array = System.Array;

namespace TelleNo.Architecture.Web.Controllers
{
public partial class ConfiguracoesDashboardWebController : BaseController
    {
        /// <summary>
        /// Turns a value into a SQLite string literal body by doubling single quotes, so "d'agua"
        /// becomes "d''agua"; null becomes an empty string instead of throwing.
        /// </summary>
        private static string EscaparSql(string valor)
        {
            return (valor ?? string.Empty).Replace("'", "''");
        }

        [HttpPost]
        public ActionResult Salvar([FromBody] SalvarInput Salvar)
        {
            try{
                // The field names must stay in the same order as the "$$"-separated values the
                // client sends, because each value is matched to a field purely by position.
                // cenarios_aut sits at index 20, which the code below reads directly.
                string vobj = "NomeProjeto,amigavel,HorasAtualizacao,MinutosAtualizacao,SegundosAtualizacao,";
                vobj += "HorasRodizio,MinutosRodizio,SegundosRodizio,charnot,parametrosdireto,GoogleMapsApiKey,GoogleMapId,";
                vobj += "BingMapsApiKey,BorderRadius,BoxShadow,lstgrupo,habilitarnomeh,ntitulo,AzureMapsApiKey,ordem,cenarios_aut,";
                vobj += "sair,lnav,lTempoAtualizacao,lTempoRodizio,ltempo,ltema,removerfiltro,novabi,ogerenciarpainel,oenviarporemail,oabrirprojeto,omaximizar,ovisualizar,oatualizar,oia,";
                vobj += "exportar,ismobile,ismobile0,desativar,nresponsivo,maiusculo,lgrade,nformatacao,enablesobfiltro,lExpandirMenuMobile,lfullscreen,lAtivarInformacaoPorComponente,";
                vobj += "lSalvarFiltroMestreEstacao,lUsarAutoSalvarCompartilharEstadoDashFiltro,lVoltarLayoutModoClassicoGlobal,lAplicarNovoLayoutProjeto,voltarformatacao,inspector,porusuario,olimpar,ocarregando,ocultarlivre,UsarAutoSalvarParametro,oiai,ocultarsetamenu,menucompacto";

                var vcampos = vobj.Split(",");
                // Splits the posted string into one value per field. Every field index is read
                // later, so fewer values than fields raises an index error, which the catch below
                // reports.
                var vdados = Microsoft.VisualBasic.Strings.Split(Salvar.dados, "$$");

                // Positions are found by name, so these three lookups keep working if fields are
                // reordered in the list above.
                var indiceLayout = Array.IndexOf(vcampos, "lAplicarNovoLayoutProjeto");
                var indiceBorderRadius = Array.IndexOf(vcampos, "BorderRadius");
                var indiceBoxShadow = Array.IndexOf(vcampos, "BoxShadow");

                // bool.TryParse ignores case, so "True" or "true" enables the new layout, while
                // "1", "sim" or a missing value do not.
                var campoMarcado = indiceLayout >= 0 && indiceLayout < vdados.Length &&
                                   bool.TryParse(vdados[indiceLayout], out var marcado) &&
                                   marcado;

                // With the new layout switched on, blank border-radius and box-shadow values are
                // replaced with flat defaults; values the user typed are kept.
                if (campoMarcado)
                {
                    if (indiceBorderRadius >= 0 && string.IsNullOrWhiteSpace(vdados[indiceBorderRadius]))
                    {
                        vdados[indiceBorderRadius] = "0";
                    }

                    if (indiceBoxShadow >= 0 && string.IsNullOrWhiteSpace(vdados[indiceBoxShadow]))
                    {
                        vdados[indiceBoxShadow] = "none !important; border: 0 !important; outline: none !important; border-radius: 0 !important;";
                    }
                }

                var vsql = "";
                for (int i = 0; i <= vcampos.Length - 1; i++) {
                    if(vcampos[i]!="thtml" && vcampos[i]!="cenarios_aut"){
                        var vdado = vdados[i];
                        if (vsql != "")
                            vsql+=",";

                        vsql += "'" + vdado + "'";
                    }
                }

                // Index 20 is cenarios_aut in the field list, a comma-separated list of users
                // allowed on the project.
                var vcenarios_aut = vdados[20];
                // Authorizations are replaced, not merged: every row for the project is deleted,
                // then one row is inserted per comma item. An empty list still yields one row with
                // an empty usuario.
                var vcAut = "Delete from autorizados where projeto='" + EscaparSql(vdados[0]) + "'";
                var vretC = rodascalar(vcAut, fconexaoup(), "sqlite");
                var vauts = vcenarios_aut.Split(',');
                foreach (string vaut in vauts){
                    var vsqlIn = "Insert into autorizados (projeto,usuario,empresa) values ('" + EscaparSql(vdados[0]) + "','" + EscaparSql(vaut) + "','" + EscaparSql(Session("lempresa")) + "')";
                    var vretIn = rodascalar(vsqlIn, fconexaoup(), "sqlite");
                }

                var vlogin = ContextManager.GetValue("login") ?? string.Empty;

                var vsql1 = "";
                // Starts at 1 so NomeProjeto (index 0) is never updated. It is only used as the
                // modulo key in the WHERE clause.
                for (int i = 1; i <= vcampos.Length - 1; i++) {
                    if(vcampos[i]!="thtml" && vcampos[i]!="cenarios_aut"){
                        var vdado = vdados[i];
                        if (vsql1 != "")
                            vsql1+=",";
                        // Column names come from the fixed list and values are escaped, giving
                        // pairs such as BorderRadius='0', joined by commas.
                        vsql1 += vcampos[i] + "='" + EscaparSql(vdado) + "'";
                    }
                }

                var vEmpresa = ContextManager.GetValue("lempresa") ?? string.Empty;

                // Only the row matching both the project name and the current session company is
                // updated.
                var vsql11 = "Update aplicativos set " + vsql1 + " where modulo='" + EscaparSql(vdados[0]) + "' and empresa='" + EscaparSql(vEmpresa) + "'";
                var vret1 = rodascalar(vsql11, fconexaoap(), "sqlite");
                grava_log("msg1", vret1, "", 1);

                // The code treats a non-empty return from rodascalar as an error message and sends
                // it back without applying the white background.
                if(vret1!="")
                    return Json(new { success = false, message = vret1 });

                var vaplicados = 0;
                // The bulk white-background step runs only when comFundoBranco is true, and its
                // count is added to the success message.
                if (Salvar.comFundoBranco == true) {
                    vaplicados = AplicarFundoBrancoEmTodosDashboards();
                }

                var vmsg = traduz("Salvo com sucesso!");
                if (Salvar.comFundoBranco == true)
                    vmsg += " Fundo branco aplicado em " + vaplicados.ToString() + " dashboard(s).";
    
                return Json(new { success = true, message = vmsg, aplicados = vaplicados });
            }catch (Exception e){
                return Json(new { success =false, message = "Erro ao salvar: " + e.Message });
            }
        }

        /// <summary>
        /// Sets the background color to white for every dashboard XML in the current module's
        /// DashboardWeb folder and returns how many were updated.
        /// </summary>
        private int AplicarFundoBrancoEmTodosDashboards()
        {
            var vmodulo = ContextManager.GetValue("modulo") ?? string.Empty;
            // The module comes from the request context; without one the caller's catch reports
            // the exception text.
            if (string.IsNullOrWhiteSpace(vmodulo))
                throw new InvalidOperationException("Projeto atual não identificado.");

            var vpastaProjeto = Path.GetFullPath(Path.Combine(mpath(), "intranet", vmodulo));
            var vpastaIntranet = Path.GetFullPath(Path.Combine(mpath(), "intranet"));
            // The separator is appended before the prefix test so that a sibling folder such as
            // "intranetX" does not count as inside "intranet". A module value such as "../x"
            // resolves outside the folder and is rejected.
            if (!vpastaProjeto.StartsWith(vpastaIntranet.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Caminho do projeto inválido.");

            var vpastaDashboards = Path.Combine(vpastaProjeto, "DashboardWeb");
            // A project without a DashboardWeb folder simply has nothing to update, so the method
            // returns 0.
            if (!Directory.Exists(vpastaDashboards))
                return 0;

            var varquivoFormatacao = Path.Combine(vpastaProjeto, "formatacao.ini");

            var vaplicados = 0;
            // Each file name becomes the ini section, so a.xml and b.xml write two sections in
            // formatacao.ini and the method returns 2.
            foreach (var varquivoDashboard in Directory.EnumerateFiles(vpastaDashboards, "*.xml"))
            {
                var vdashboardId = Path.GetFileNameWithoutExtension(varquivoDashboard);
                if (string.IsNullOrWhiteSpace(vdashboardId))
                    continue;

                wwrite(varquivoFormatacao, vdashboardId, "dashboard-color-background", "#FFFFFF", vpastaProjeto);
                vaplicados++;
            }

            return vaplicados;
        }

        [HttpPost]
        public IActionResult limparlog([FromBody] CenInput vdeletar)
        {
            //Cenario não importa! Mas mantive ele aqui.
            var vcenario = "geral";
            var vdashb = vdeletar.cenario;
            // Opening with append set to false creates or empties the general log file on every
            // call, whatever cenario was sent.
            StreamWriter AL = new StreamWriter(mpathr() + "/files/log_" + vcenario + ".txt", false);
            AL.Close();
            var vlogDashboard = mpathr() + "/files/log_" + vdashb + ".txt";
            // The per-dashboard log is emptied only when its path stays inside the files folder,
            // so a cenario holding "../" cannot reach other files.
            if (CaminhoDentroDaPasta(mpathr() + "/files", vlogDashboard))
            {
                StreamWriter AL2 = new StreamWriter(vlogDashboard, false);
                AL2.Close();
            }
            return Json(new { success = true});
        }


        [HttpPost]
        public IActionResult SalvarPaletaCores([FromBody] Prop dados) {
            var vcores = dados.cores;
            var vnomePaleta = dados.nomePaleta;
            // A missing name is rejected before anything is read or written.
            if (vnomePaleta == null){
                return Json(new { success = false, message = traduz("Paleta já existente!") });                
            }

            try
            {
                var vpastaconfig = mpathr() + "/TXTs";
                var vcoresJaAtribuidas = Trim(rread1(vpastaconfig + "/config_dashboard.ini", string.Empty, "paletas_cores", ""));
                // Appends one entry in the form "|name!color-color"; for example, an empty store
                // plus name Azul with colors #000 and #fff gives "|Azul!#000-#fff".
                var vnovaPaleta = vcoresJaAtribuidas + "|" + vnomePaleta + "!" + string.Join("-", vcores);

                System.IO.Directory.CreateDirectory(vpastaconfig);
                wwrite(vpastaconfig + "/config_dashboard.ini", string.Empty, "paletas_cores", vnovaPaleta, vpastaconfig);

                return Json(new { success = true});
            }
            catch (Exception e)
            {
                grava_log("Erro ao salvar", e.Message, "",0);

                return Json(new { success =false, message = traduz("Ocorreu um erro ao salvar a paleta!") });
            }
        }


        [HttpPost]
        public async Task<IActionResult> SalvarArquivoPaletaCores() {
            // Expects at least one uploaded file; only the first one is used.
            var varquivo = Request.Form.Files[0];

            if (varquivo is null || varquivo.Length == 0) {
                return Json(new { success = false, message = traduz("Arquivo inválido!") });
            }  

            var vlempresa = ContextManager.GetValue("lempresa") ?? string.Empty;   
            var queryParams = Request.Query["nome"];
            var nomePaleta = queryParams.ToString();

             // The palette name comes from the "nome" query parameter, not from the form body.
             if (string.IsNullOrEmpty(nomePaleta))
            {
                return BadRequest("Nome da paleta não fornecido.");
            }
            var content = "";
            var vpastaconfig = mpathr() + "/TXTs";
            var coresJaAtribuidas = Trim(rread1(vpastaconfig + "/config_dashboard.ini", string.Empty, "paletas_cores", ""));;
            using (var reader = new StreamReader(varquivo.OpenReadStream()))
            {
                var vconteudoArquivo = await reader.ReadToEndAsync();
                content = vconteudoArquivo;
                // The file is expected to hold colors separated by ";", so "#000;#fff" is stored
                // as "#000-#fff" under the given name.
                var novaPaleta = coresJaAtribuidas + "|" + nomePaleta + "!" + string.Join("-", content.Split(";"));

                System.IO.Directory.CreateDirectory(vpastaconfig);
                wwrite(vpastaconfig + "/config_dashboard.ini", string.Empty, "paletas_cores", novaPaleta, vpastaconfig);
            }

            return Json(new { success = true, message = traduz("Arquivo carregado!")});
        }


        [HttpPost]
        public ActionResult SalvarJuncaoFonteDados([FromBody] Prop dados) {
            var vempresa = dados.empresa;
            var vdashboard = dados.dashboard;
            var vdataSources = dados.dataSources;
            var vdataSourceName = dados.dataSourceName;
            var vcomponenteId = dados.componenteId;

            try
            {
                var vpasta = mpath();
                // Joins are kept per dashboard under the key "<dashboard>_juncaodatasources" in
                // the session module's section.
                var vjuncoesJaAtribuidas = Trim(rread1(vpasta + "/config_dashboard.ini", Session("modulo"), vdashboard + "_juncaodatasources", ""));
                // Each join is appended as "|name!componentId!source1,source2". Existing entries
                // are kept, so saving the same join twice stores it twice.
                var vNovaJuncao = vjuncoesJaAtribuidas + "|" + vdataSourceName + "!" + vcomponenteId + "!" + string.Join(",", vdataSources);

                wwrite(vpasta + "/config_dashboard.ini", Session("modulo"), vdashboard + "_juncaodatasources", vNovaJuncao, vpasta);
            }
            catch (Exception e)
            {
                grava_log("Erro ao salvar", e.Message, "",0);
            }

            return this.Ok(new { Success = true });
        }


        [HttpPost]
        public List<KeyAndValue> ObtenhaConexoesCompativeis([FromBody] Prop dados) {
            var conexoes = new List<KeyAndValue>();

            try
            {
                // Parâmetros obtidos da requisição
                var componentName = dados.componenteId;
                var dashboardId = dados.dashboardId;

                var empresa = ContextManager.GetValue("lempresa") ?? string.Empty;

                // The storage is opened on the current company and module's DashboardWeb folder so
                // that the dashboard definition can be loaded by id.
                var fonteDadosStorage = new UserSpecificDataSourceStorage(Directory.GetCurrentDirectory() + "/" + empresa + "/intranet/" + Session("modulo") + "/DashboardWeb", empresa, Session("login"), Session("modulo"), dashboardId, "", Session("adm"));
                var Dashboard = fonteDadosStorage.LoadObjDashboard(dashboardId); 
                // Only SQL data sources are considered, matched on ComponentName. A non-SQL or
                // unknown component yields an empty list.
                var component = Dashboard.DataSources.OfType<DevExpress.DashboardCommon.DashboardSqlDataSource>().FirstOrDefault(x=>x.ComponentName==componentName);
                
                if(component == null) {
                    return conexoes;
                }

                string currentConnectionName = component.ConnectionName;

                // Passo 2: Buscar o tipo da conexão atual
                var tipoAtualTable = ExecutaSQLDataTable(
                    "Select tipo from conexoes where nome='" + EscaparSql(currentConnectionName) + "' and empresa='" + EscaparSql(empresa) + "'", 
                    fconexaocon(), "sqlite");

                if (tipoAtualTable == null || tipoAtualTable.Rows.Count == 0)
                {
                    return conexoes;
                }

                // The stored type is normalized through acha_tipoc, and every candidate below goes
                // through the same call, so the two are compared in the same form.
                string tipoAtual = acha_tipoc( snull(tipoAtualTable.Rows[0]["tipo"], "") );

                // Passo 3: Buscar todas as conexões compatíveis com o tipo atual
                var conexoesCompativeisTable = ExecutaSQLDataTable(
                    "Select * from conexoes where empresa='" + EscaparSql(empresa) + "'", 
                    fconexaocon(), "sqlite");

                if (conexoesCompativeisTable != null)
                {
                    foreach (DataRow row in conexoesCompativeisTable.Rows)
                    {
                        string nome = snull(row["nome"], "");
                        string tipo = acha_tipoc(snull(row["tipo"], ""));

                        // Adiciona apenas conexões diferentes da atual que possuem o mesmo tipo
                        if (!string.IsNullOrEmpty(nome) && tipo == tipoAtual && !string.Equals(nome, currentConnectionName, StringComparison.OrdinalIgnoreCase))
                        {
                            var vKeyAndValue = new KeyAndValue();
                            vKeyAndValue.Key = nome;
                            vKeyAndValue.Value = nome;
                            conexoes.Add(vKeyAndValue);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                grava_log("Erro ObtenhaConexoesCompativeis", e.Message, "",0);
            }

            return conexoes;
        }


        [HttpPost]
        public List<KeyAndValue> ObtenhaFontesDadosPorDashboardId([FromBody] Prop dados) {
            try
            {
                // Parâmetros obtidos da requisição
                var dashboardId = dados.dashboardId;

                var fontesDados = new List<KeyAndValue>();
                var fonteDadosStorage = new UserSpecificDataSourceStorage(Directory.GetCurrentDirectory() + "/" + ContextManager.GetValue("lempresa") + "/intranet/" + Session("modulo") + "/DashboardWeb", Session("lempresa"), Session("login"), Session("modulo"), dashboardId, "", Session("adm"));
                var Dashboard = fonteDadosStorage.LoadObjDashboard(dashboardId); 

                // Key holds the data source's display Name and Value its ComponentName, which the
                // connection lookup above matches on.
                foreach(var dataSource in Dashboard.DataSources) {
                    var vKeyAndValue = new KeyAndValue();
                    vKeyAndValue.Key = dataSource.Name;
                    vKeyAndValue.Value = dataSource.ComponentName;
                    fontesDados.Add(vKeyAndValue);
                }
                return fontesDados;         
            }
            catch (Exception e)
            {
                grava_log("Erro ao salvar", e.Message, "",0);
            }

            return null;
        }
       

        [HttpPost]
        public List<KeyAndValue> ObtenhaPermissaoDashboardsPorUsuario([FromBody] Prop dados) {
            var vempresa = dados.empresa;
            var vdashboards = dados.listadashboards;
            var vusuario = dados.usuario;            

            try
            {
                var permissoes = new List<KeyAndValue>();
                
                var vpasta = mpath();
                // Empty dashboard ids are skipped. Each result pairs the dashboard with its stored
                // "<dashboard>_<usuario>_permissao" value.
                foreach (var dashboard in vdashboards) {
                    if (!string.IsNullOrEmpty(dashboard)) {
                        var vpermissao = Trim(rread1(vpasta + "/config_dashboard.ini", Session("modulo"), dashboard + "_" + vusuario + "_permissao", ""));   
                        var vKeyAndValue = new KeyAndValue();
                        vKeyAndValue.Key = dashboard;
                        vKeyAndValue.Value = vpermissao;

                        permissoes.Add(vKeyAndValue);
                    }
                }

                return permissoes;
            }
            catch (Exception e)
            {
                grava_log("Erro ao salvar", e.Message, "",0);
            }

            return null;
        }    

        
        [HttpPost]
        public ActionResult SalvarPermissaoDashboardPorUsuario([FromBody] Prop dados) {
            var vempresa = dados.empresa;
            var vdashboard = dados.dashboard;
            var vusuario = dados.usuario;
            var vpossuiPermissao = dados.possuiPermissao;

            try
            {
                
                var vpasta = mpath();
                // Stores the permission flag as sent, under the same key that the permission
                // lookup above reads.
                wwrite(vpasta + "/config_dashboard.ini", Session("modulo"), vdashboard + "_" + vusuario + "_permissao", vpossuiPermissao, vpasta);
            }
            catch (Exception e)
            {
                grava_log("Erro ao salvar", e.Message, "",0);
            }

            return this.Ok(new { Success = true });
        }


        [HttpPost]
        public ActionResult RemoverJuncaoFonteDados([FromBody] Prop dados) {
            var vempresa = dados.empresa;
            var vdashboard = dados.dashboard;
            var vDataSources = dados.dataSources_;
            var vdataSourceName = dados.dataSourceName;

            try
            {
                var vpasta = mpath();
                var vjuncoesJaAtribuidas = Trim(rread1(vpasta + "/config_dashboard.ini", Session("modulo"), vdashboard + "_juncaodatasources", ""));
                
                // Example: "|A!c1!x|B!c2!y" splits into "", "A!c1!x" and "B!c2!y". Matching B and
                // c2 stops at position 2, and the rewritten string is "|A!c1!x".
                var vjuncoes = vjuncoesJaAtribuidas.Split("|");
                var vposicao = 0;
                foreach (var vjuncao in vjuncoes){
                    if(!string.IsNullOrEmpty(vjuncao)){
                        string[] vsplit = vjuncao.Split("!");
                        var vNomeFonteDados = vsplit[0];
                        var vcomponenteId = vsplit[1];

                        // An entry matches when its first segment equals dataSources_ and its
                        // second segment equals dataSourceName. A segment without "!" throws, and
                        // the catch logs it.
                        if( ( vNomeFonteDados.Trim() ?? "" )==( vDataSources.Trim() ?? "" ) ){
                            if ( ( vcomponenteId.Trim() ?? "" )==( vdataSourceName ?? "" ) ){
                                break;
                            }
                        }
                    }
                    // The counter also advances on empty segments, so it stays equal to the index
                    // in the split array.
                    vposicao++;
                }
                
                List<string> vNovoStringConfigAtualizado = vjuncoes.ToList();
                // If nothing matched, the position equals the array length and RemoveAt throws.
                // The catch logs it and the stored value is left unchanged.
                vNovoStringConfigAtualizado.RemoveAt(vposicao);
                string vNovoConfigDaconfigJaAtualizado = string.Join("|", vNovoStringConfigAtualizado.ToArray());

                wwrite(vpasta + "/config_dashboard.ini", Session("modulo"), vdashboard + "_juncaodatasources", vNovoConfigDaconfigJaAtualizado, vpasta);
            }
            catch (Exception e)
            {
                grava_log("Erro ao salvar", e.Message, "",0);
            }

            return this.Ok(new { Success = true });
        }

        public string GenerateToken() {
            // Gera um token aleatório de tamanho variável entre 6 e 16 caracteres
            int tamanhoAleatorio = RandomNumberGenerator.GetInt32(6, 17); // Gera um valor entre 6 e 16
            if (tamanhoAleatorio < 6 || tamanhoAleatorio > 16)
                throw new ArgumentOutOfRangeException("length", "Length must be between 6 and 16.");

            char[] tokenArray = new char[tamanhoAleatorio];
            for (int i = 0; i < tokenArray.Length; i++)
            {
                // Each character is drawn at random from the chars string using the cryptographic
                // generator.
                tokenArray[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)]; // Seleciona um caractere aleatório da string de caracteres
            }
            return new string(tokenArray); // Retorna o token gerado como uma string
        }

        [HttpPost]
        public ActionResult btnTV_limpar([FromBody] BtnTvRequest data)
        {
            // Deletes the TV access file only if the resolved path stays inside the tv folder and
            // the file exists; the call reports success either way.
            var vcaminhoTv = mpathr() + "/tv/" + data.indeterminado;
            if (CaminhoDentroDaPasta(mpathr() + "/tv", vcaminhoTv) && System.IO.File.Exists(vcaminhoTv))
            {
                System.IO.File.Delete(vcaminhoTv);
            }
            return Json(new { success = true});
        }


        [HttpPost]
        public ActionResult btnTV_Click(string indeterminado = "", string random = ""){
            string vmodulo = Session("modulo");

            // Se não existir, crie os diretórios
            if (!Directory.Exists(mpathr() + "/tv"))
            {
                CreateDirectory1(mpathr() + "/tv");
            }

            string nome_arquivo_aleatorio = "";
            string caminho = "";
            string nome_arquivo = "";
            // random set to "sim" produces an alphanumeric token name that is retried until
            // unused. Otherwise a random positive integer name is used.
            if (random=="sim"){
                // Cria o token
                nome_arquivo_aleatorio = GenerateToken();

                // Se o arquivo existir cria outro token
                while (System.IO.File.Exists(mpathr() + "/tv/" + nome_arquivo_aleatorio)) {
                    nome_arquivo_aleatorio = GenerateToken();
                }
            }else{
                int ipa = 1;
                // Up to 200 integer names are tried. If every one already exists, ipa keeps its
                // starting value and the file is named "1".
                for (int tentativa = 1; tentativa<=200; tentativa++){
                    int ic = RandomNumberGenerator.GetInt32(1, int.MaxValue);
                    if (!System.IO.File.Exists(mpathr() + "/tv/" + ic.ToString())) {
                        ipa = ic;
                        break;
                    }
                }
                nome_arquivo_aleatorio = ipa.ToString();
            }

            caminho = mpathr() + "/tv/" + nome_arquivo_aleatorio;

            //Grava o nome do usuário e projeto nesse arquivo
            wwrite(caminho, "modulo", Session("modulo"), mpathr() + "/tv");
            wwrite(caminho, "lempresa", Session("lempresa"), mpathr() + "/tv");
            wwrite(caminho, "login", Cifra(Session("login"), ""), mpathr() + "/tv");
            wwrite(caminho, "senha", Cifra(Session("senha"), ""), mpathr() + "/tv");
            wwrite(caminho, "cockpit", "dashweb", mpathr() + "/tv");
            wwrite(caminho, "indeterminado", "sim", mpathr() + "/tv");

            // Records the most recent access file name for the module in modulos.ini under
            // "<module>_tv", replacing any earlier one.
            cwrite(mpath() + "/modulos.ini", vmodulo + "_tv", Trim(nome_arquivo_aleatorio), mpath());

            // Returns a relative link whose query is the access file name.
            return Json(new { success=true, message= "suaURL/modulos_passagem?" + Trim(nome_arquivo_aleatorio)});
        }

        
        [HttpPost]
        public List<KeyAndValue> ObtenhaJuncaoFonteDados(string[] dashboards) {
            try
            {
                var juncoes = new List<KeyAndValue>();
                
                var vpasta = mpath();
                // Only dashboards that have a non-empty join string are included in the result.
                foreach (var dashboard in dashboards) {
                    if (!string.IsNullOrEmpty(dashboard)) {
                        var vjuncoesJaAtribuidas = Trim(rread1(vpasta + "/config_dashboard.ini", Session("modulo"), dashboard + "_juncaodatasources", ""));

                        if (!string.IsNullOrEmpty(vjuncoesJaAtribuidas)) {
                            var vKeyAndValue = new KeyAndValue();
                            vKeyAndValue.Key = dashboard;
                            vKeyAndValue.Value = vjuncoesJaAtribuidas;

                            juncoes.Add(vKeyAndValue);
                        }
                    }
                }

                return juncoes;
            }
            catch (Exception e)
            {
                grava_log("Erro ao salvar", e.Message, "",0);
            }

            return null;
        }
        
            
        [HttpPost]
        public async Task<IActionResult> UploadLogo() {
            // vpos records the stage reached (0 before upload, 1 after upload, 2 after insert) so
            // the error message shows where a failure happened.
            var vpos = 0;
            try{
                var varquivo = Request.Form.Files[0];

                var arquivos = new List<string>();
                var vlempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                // GetFileName drops any directory part of the client's file name before it is used
                // in the path.
                var vnomearquivo = Path.GetFileName(varquivo.FileName);
                var vext = Path.GetExtension(vnomearquivo).ToLowerInvariant();
                // The extension is lowercased first, so "Logo.PNG" is accepted.
                if (vext != ".png" && vext != ".jpg" && vext != ".jpeg" && vext != ".gif" && vext != ".bmp" && vext != ".ico" && vext != ".webp"){
                    return Json(new { success = false, message = traduz("Somente arquivos de imagem são permitidos!") });
                }
                var caminho = mpathr() + "/wwwroot/images/" + vnomearquivo;   

                arquivos.Add(caminho);
                var queryParams = Request.Query["nome"];
                var vnome = queryParams.ToString();

                var vret = await sobe(caminho, varquivo);
                // sobe's return is treated as an error message when it is not empty.
                if(vret!=""){
                    return Json(new { success = false, message = traduz("Erro ao subir imagem: " + vret) });
                }

                vpos = 1;

                FileInfo fileInfo = new FileInfo(caminho);

                // A file that exists but has 0 bytes is reported as an error before the database
                // is touched.
                if (fileInfo.Exists)
                {
                    long fileSizeInBytes = fileInfo.Length;
                    if (fileSizeInBytes == 0)
                    {
                        return Json(new { success = false, message = "Arquivo subiu com 0 bytes!" });
                    }
                }

                // Inserts a row for the module name from the query string, then sets its image
                // column to the file name.
                var vsql = "Insert into aplicativos (modulo, quandocriou) values ('" + EscaparSql(vnome) + "', strftime('%Y-%m-%d %H:%M:%S','now','localtime'))";
                var vret1 = rodascalar(vsql, fconexaoap(), "sqlite");

                vpos = 2;

                var vsql1 = "Update aplicativos set image='" + EscaparSql(vnomearquivo) + "' where modulo='" + EscaparSql(vnome) + "' and empresa='" + EscaparSql(vlempresa) + "'";
                var vret2 = rodascalar(vsql1, fconexaoap(), "sqlite");

                if (vret2==""){
                    return this.Ok(new { Success = true});
                }else{
                    return Json(new { success = false, message = traduz("Erro ao subir imagem: " + vret2) });
                }
            } catch (Exception e) {
                // The exception message includes vpos, showing the stage reached.
                return Json(new { success = false, message = "Erro ao subir: " + e.Message + " posic: " + vpos.ToString() });
            }
        }
        

    

        [HttpPost]
        public ActionResult duplicar([FromBody] SalvarInput Salvar) {
            try {
                // Expects "company||module". Fewer than two parts raises an index error, which the
                // outer catch reports.
                var vdados = Salvar.dados.Split("||");
                var vempresa = vdados[0];
                var vmodulo = vdados[1];

                var vmodulo_atual = ContextManager.GetValue("modulo") ?? string.Empty;
                var vEmpresa_atual = ContextManager.GetValue("lempresa") ?? string.Empty;
                var vEmpresa = ContextManager.GetValue("lempresa") ?? string.Empty;

                //Se já existe o módulo duplicado!
                var vtab1 = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + EscaparSql(vmodulo) + "' and empresa='" + EscaparSql(vempresa) + "'", fconexaoap(), "sqlite");
                if (vtab1 != null) {
                    if (vtab1.Rows.Count > 0) {
                        return Json(new { success =false, message = traduz("Erro, aplicativo " + vmodulo + " já existe na empresa: " + vempresa) });
                    }
                }
                
                // Both names must be plain file names with no directory parts, and the target
                // company and module folders must resolve inside their parent folders.
                if (Path.GetFileName(vempresa) != vempresa || Path.GetFileName(vmodulo) != vmodulo ||
                    !CaminhoDentroDaPasta(mpathr(), mpathr() + "/" + vempresa) ||
                    !CaminhoDentroDaPasta(mpathr() + "/" + vempresa + "/intranet", mpathr() + "/" + vempresa + "/intranet/" + vmodulo)){
                    return Json(new { success =false, message = traduz("Erro, empresa ou aplicativo inválido!") });
                }

                //Verificar se a pasta da empresa existe
                if (!Directory.Exists(mpathr() + "/" + vempresa)){
                    return Json(new { success =false, message = traduz("Erro, empresa deve existir!") });
                }

                // The target company's files folder is created if missing, so the copy loop below
                // has somewhere to write.
                if (!Directory.Exists(mpathr() + "/" + vempresa + "/files")){
                    Directory.CreateDirectory(mpathr() + "/" + vempresa + "/files");
                }

                //Copia o diretório
                CopyDirectory(mpathr() + "/" + vEmpresa_atual + "/intranet/" + vmodulo_atual, mpathr() + "/" + vempresa + "/intranet/" + vmodulo, 0);

                string[] vlista = Directory.GetFiles(mpathr() + "/" + vEmpresa_atual + "/files/", "*.*");

                for (int ia = 0; ia <= vlista.Length - 1; ia++) {
                    try{
                        // InStr is 1-based and returns 0 when the text is absent, so only files
                        // whose path contains "_<current module>_" are copied.
                        if (InStr(vlista[ia], "_" + vmodulo_atual + "_", 0) > 0) {
                            var vcoisa = "";
                            // Scans from the end of the path for the last "/" and copies the file
                            // using the name from that position. For example, log_Vendas_x.txt
                            // copied to module Novo becomes log_Novo_x.txt.
                            for (int i = Len(vlista[ia]); i >= 1; i--) {
                                if (Mid(vlista[ia], i, 1) == "/") {
                                    vcoisa = Mid(vlista[ia], i + 1);
                                    System.IO.File.Copy(vlista[ia], mpathr() + "/" + vempresa + "/files/" + Mid(Replace(vlista[ia], "_" + vmodulo_atual + "_", "_" + vmodulo + "_", 1, -1, 0), i + 1), true);
                                    break;
                                }
                            }
                        }
                    }catch (Exception){
                    }
                }

                // Copies the module's row through a temporary table and rewrites company and
                // module before reinserting, so all other columns carry over. SELECT * means the
                // temporary table has the same column layout as the source.
                var vsql = "DROP TABLE IF EXISTS temporary_table; CREATE TEMPORARY TABLE temporary_table AS SELECT * FROM aplicativos WHERE modulo='" + EscaparSql(vmodulo_atual) + "' and empresa='" + EscaparSql(vEmpresa) + "';";
                vsql += "UPDATE temporary_table SET empresa='" + EscaparSql(vempresa) + "', modulo='" + EscaparSql(vmodulo) + "';";
                vsql += "INSERT INTO aplicativos SELECT * FROM temporary_table";

                var vret = ExecutaSQLScalar(vsql, fconexaoap(), "sqlite");

                // Each table step returns at its first error; folders, files and tables already
                // copied stay in place.
                if(vret!="")
                    return Json(new { success = false, message = traduz("Erro ao duplicar: " + vret)});

                vsql = "DROP TABLE IF EXISTS temporary_table; CREATE TEMPORARY TABLE temporary_table AS SELECT * FROM dicionario WHERE modulo='" + EscaparSql(vmodulo_atual) + "' and empresa='" + EscaparSql(vEmpresa) + "';";
                vsql += "UPDATE temporary_table SET empresa='" + EscaparSql(vempresa) + "', modulo='" + EscaparSql(vmodulo) + "';";
                vsql += "INSERT INTO dicionario SELECT * FROM temporary_table";

                vret = ExecutaSQLScalar(vsql, fconexaodic(), "sqlite");

                if(vret!="")
                    return Json(new { success = false, message = traduz("Erro ao duplicar dicionário: " + vret)});

                vsql = "DROP TABLE IF EXISTS temporary_table; CREATE TEMPORARY TABLE temporary_table AS SELECT * FROM cenarios WHERE modulo='" + EscaparSql(vmodulo_atual) + "' and empresa='" + EscaparSql(vEmpresa) + "';";
                vsql += "UPDATE temporary_table SET empresa='" + EscaparSql(vempresa) + "', modulo='" + EscaparSql(vmodulo) + "';";
                vsql += "INSERT INTO cenarios SELECT * FROM temporary_table";

                vret = ExecutaSQLScalar(vsql, fconexaocen(), "sqlite");

                if(vret!="")
                    return Json(new { success = false, message = traduz("Erro ao duplicar: " + vret)});  

                var vlogin = ContextManager.GetValue("login") ?? string.Empty;
                // Authorizes the current login on the new module in the target company.
                var vsql2 = "Insert into autorizados (usuario, projeto, empresa) values ('" + EscaparSql(vlogin) + "','" + EscaparSql(vmodulo) + "','" + EscaparSql(vempresa) + "')";
                var vret2 = rodascalar(vsql2, fconexaoup(), "sqlite");

                grava_log_operacoes("Usuario autorizado: ", "", empresa, "autorizado", vlogin + "/" + vmodulo);

                return Json(new { success = true, message = "Duplicado com sucesso!" });
            } catch (Exception e) {
                return Json(new { success =false, message = "Erro ao duplicar: " + e.Message });
            }
        }

        [HttpPost]
        public IActionResult Removeimagem()
        {
            try
            {
                // The module name comes from the "nome" query parameter.
                var nome = Request.Query["nome"];

                var lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                // Clears the image column only for the row matching the module and the current
                // session company.
                var vsql = "Update aplicativos set image='' where modulo='" + EscaparSql(nome) + "' and empresa='" + EscaparSql(lempresa) + "'";
                var vret2 = rodascalar(vsql, fconexaoap(), "sqlite");

                if (vret2=="")
                {
                    return this.Ok(new { Success = true});
                }
                else
                {
                    return Json(new { success = false, message = traduz("Erro ao subir imagem: " + vret2) });
                }
            }
            catch (Exception e)
            {
                // The error response here carries no message.
                return Json(new { Success = false});
            }
        }


        [HttpPost]
        public string ObtenhaPaletasCores() {
            try
            {
                var paletas = new List<KeyAndValue>();
                
                var vpastaconfig = mpathr() + "/TXTs";
                // Returns the raw stored palette string, such as "|Azul!#000-#fff", for the client
                // to parse; null on an error.
                return Trim(rread1(vpastaconfig + "/config_dashboard.ini", string.Empty, "paletas_cores", ""));
            }
            catch (Exception e)
            {
                grava_log("Erro ao salvar", e.Message, "",0);
            }

            return null;
        }


        [HttpPost]
        public IActionResult RemoverPaletaCor([FromBody] Prop dados) {                                             
            try
            {                
                var paletaParaSerApagada = dados.nomePaleta;
                
                var vpastaconfig = mpathr() + "/TXTs";
                var paletasJaAtribuidas = Trim(rread1(vpastaconfig + "/config_dashboard.ini", string.Empty, "paletas_cores", ""));
                
                var paletas = paletasJaAtribuidas.Split("|");
                var vposicao = 0;
                foreach (var vpaleta in paletas){
                    if(!string.IsNullOrEmpty(vpaleta)){
                        string[] vsplit = vpaleta.Split("!");
                        var vnomePaleta = vsplit[0];
                        var vcores = vsplit[1];

                        // Palettes are matched by trimmed name, and the first match wins.
                        if((vnomePaleta.Trim() ?? "") == (paletaParaSerApagada.Trim() ?? "" ) ){
                            break;
                        }
                    }

                    vposicao++;
                }
                
                List<string> vNovoConfigAtualizado = paletas.ToList();
                // With no match, RemoveAt throws at the array length. The catch logs it and the
                // stored palettes stay unchanged.
                vNovoConfigAtualizado.RemoveAt(vposicao);
                string vNovoConfigDaconfigJaAtualizado = string.Join("|", vNovoConfigAtualizado.ToArray());

                wwrite(vpastaconfig + "/config_dashboard.ini", string.Empty, "paletas_cores", vNovoConfigDaconfigJaAtualizado, vpastaconfig);
            }
            catch (Exception e)
            {
                grava_log("Erro ao salvar", e.Message, "",0);
            }

            // Success is reported even when removal failed and was only logged.
            return this.Ok(new { Success = true});
        }


        [HttpPost]
        public IActionResult ImportarPaletaCor([FromBody] Prop dados) {
            var paletaParaSerUtilizadoNoCenario = dados.nomePaleta;
                    
            var vpastaconfig = mpathr() + "/TXTs";
            // Stores only the chosen palette name in paleta_do_projeto.ini, replacing the previous
            // choice.
            wwrite(vpastaconfig + "/paleta_do_projeto.ini", string.Empty, "paletas_cores", paletaParaSerUtilizadoNoCenario, vpastaconfig);

            return this.Ok(new { Success = true});
        }

   
    }
}
