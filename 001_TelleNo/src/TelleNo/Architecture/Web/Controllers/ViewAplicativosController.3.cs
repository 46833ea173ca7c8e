using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Extensions.Configuration;

using System.Security.Claims;
using Hangfire;
using System.Dynamic;
using RestSharp;


namespace TelleNo.Architecture.Web.Controllers;

public partial class ViewAplicativosController : BaseController
{
    // Funções AJAX
    [HttpPost]
    public ActionResult AdicionarFavorito([FromBody] NomeDashboardInput AdicionarFavorito)
    {
        string campoempresa = "";
        int pos = Strings.InStr(AdicionarFavorito.Nome, "|||");
        if (pos > 0)
        {
            campoempresa = Strings.Mid(AdicionarFavorito.Nome, pos + 3) ?? "";
            AdicionarFavorito.Nome = Strings.Mid(AdicionarFavorito.Nome, 1, pos - 1);
            string comandoSQL = "insert into tfavoritos (empresa, projeto) values ('" + escapaSql(campoempresa) + "','" + escapaSql(AdicionarFavorito.Nome) + "')";
            string  erroSQL = rodascalar(comandoSQL, fconexaof(), "sqlite");
            if (erroSQL != "")
            {
                return Json( new { Success = false, Erro =  erroSQL });
            }
            else
            {
                return Json(new { Success = true });
            }
        } else {
            return Json(new { Success = true });
        }
    }

    [HttpPost]
    public ActionResult ExcluirAplicativo([FromBody] NomeDashboardInput excluirAplicativo)
    {
        string nomeApp = excluirAplicativo.Nome ?? "";
        string empresaItem = "";
        if (nomeApp.IndexOf("|||") > 0)
        {
            empresaItem = nomeApp.Split("|||")[1]; // Pega o valor após o '|||'
            nomeApp = nomeApp.Split("|||")[0];
        }
        else
        {
            empresaItem = excluirAplicativo.vempresa;
        }
        empresa = empresaItem;
       
        string[] appsArray = Strings.Split(nomeApp, ",");
        string[] empresasArray = Strings.Split(empresaItem, ",");

        // Percorrer os dois arrays
        for (int cont = 0; cont <= appsArray.Length-1; cont++)
        {
            string item = appsArray[cont];
            empresa = empresasArray[Math.Min(cont, empresasArray.Length - 1)];
            
            if (!string.IsNullOrEmpty(Strings.Trim(item)))
            {
                if (!nomeDePasta(item, false) || !nomeDePasta(empresa, true))
                {
                    return Json(new { Success = false, Erro = "Erro ao deletar aplicativo: nome de aplicativo ou empresa inválido" });
                }
                string diretorioBackup = mpathr() + "/BackupGeral/" + empresa + "/" + item + "/" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss");
                if (!Directory.Exists(diretorioBackup))
                {
                    Directory.CreateDirectory(diretorioBackup);
                }
                string diretorioOrigem = mpathr() + "\\"+empresa+"\\intranet\\"+item;
                CopyDirectory(diretorioOrigem, diretorioBackup, 0);
                string comandoSQL = "delete from aplicativos where modulo='" + escapaSql(item) + "' and empresa='" + escapaSql(empresa) + "'";
                string erroSQL = rodascalar(comandoSQL, fconexaoap(), "sqlite");
                if (erroSQL != "")
                {
                    return Json(new { Success = false, Erro = "Erro ao deletar aplicativo: " + erroSQL });
                }
                comandoSQL = "delete from tfavoritos where empresa = '" + escapaSql(empresa) + "' and projeto ='" + escapaSql(item) + "'";
                erroSQL = rodascalar(comandoSQL, fconexaof(), "sqlite");
                if (erroSQL != "")
                {
                    return Json(new { Success = false, Erro = "Erro ao deletar aplicativo: " + erroSQL });
                }
                if (Directory.Exists(mpath("") + "/intranet/" + item))
                {
                    Directory.Delete(mpath("") + "/intranet/" + item, true);
                }

                if (Directory.Exists(mpathr() + "/datasources/" + item))
                {
                    Directory.Delete(mpathr() + "/datasources/" + item, true);
                }

                if (Directory.Exists(mpathr() + "/TXTs/" + item))
                {
                    Directory.Delete(mpathr() + "/TXTs/" + item, true);
                }

                if (Directory.Exists(mpath("") + "/cockpit\\wincockpit\\" + item))
                {
                    Directory.Delete(mpath("") + "/cockpit\\wincockpit\\" + item, true);
                }

                if (System.IO.File.Exists(mpath("") + "/intranet/" + item + "/query.memo"))
                {
                    System.IO.File.Delete(mpath("") + "/intranet/" + item + "/query.memo");
                }
            }
        }
        return Json(new { Success = true, Mensagem  = "Aplicativo deletado com sucesso e backup realizado na pasta BackupGeral"});
    }

    // Métodos

    private static string escapaSql(string valor)
    {
        return (valor ?? "").Replace("'", "''");
    }

    private static bool nomeDePasta(string nome, bool permiteVazio)
    {
        if (string.IsNullOrEmpty(nome))
        {
            return permiteVazio;
        }
        string aparado = nome.Trim();
        return aparado != "." && aparado != ".."
            && nome.IndexOfAny(new[] { '/', '\\' }) < 0
            && nome.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    public IActionResult carrega_app_ordenado(string login, string vempresa)
    {
        bool resposta = EhRequisicaoIPhone(); // se não mandar, é do Android

        string gautorizados = "";
        string linha1 = "[";
        string adm = "";
        DataTable tabela = ExecutaSQLDataTable("Select * from usuarios where usuario='" + escapaSql(login) + "'", fconexaou(), "sqlite");
        if (tabela != null && tabela.Rows.Count > 0)
        {
            gautorizados = snull(tabela.Rows[0]["gautorizados"], "");
            adm = snull(tabela.Rows[0]["adm"], "");
        }

        string aux2 = "";
        string comando = "Select * from autorizados where usuario='" + escapaSql(login) + "' and empresa='" + escapaSql(vempresa) + "'";
        DataTable tabv = ExecutaSQLDataTable(comando, fconexaoup(), "sqlite");

        if (tabv != null)
        {
            for (int i = 0; i < tabv.Rows.Count; i++)
            {
                if (aux2 != "")
                {
                    aux2 += ",";
                }

                aux2 += snull(tabv.Rows[i]["projeto"], "");
            }
        }
        if (ContextManager.GetValue("dashs") != null && ContextManager.GetValue("dashs") != "")
        {
            aux2 = ContextManager.GetValue("dashs") ?? "";
        }

        if (tabv == null || aux2 == "")
        {
            tabv = ExecutaSQLDataTable("Select * from aplicativos where empresa='" + escapaSql(vempresa) + "'", fconexaoap(), "sqlite");
            for (int i = 0; i < tabv.Rows.Count; i++)
            {
                if (aux2 != "")
                {
                    aux2 += ",";
                }

                aux2 += snull(tabv.Rows[i]["modulo"], "");
            }
        }

        if (aux2 != "")
        {
            if (ContextManager.GetValue("dashs") != null && ContextManager.GetValue("dashs") != "")
            {
                aux2 = ContextManager.GetValue("dashs") ?? "";
            }

            string[] FinalColumns = null;
            string cond = "";
            if (!string.IsNullOrEmpty(Strings.Trim(aux2)))
            {
                FinalColumns = Strings.Split(aux2, ",");

                if (FinalColumns != null)
                {
                    for (int i = 0; i < FinalColumns.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(Strings.Trim(cond)) && i > 0)
                        {
                            cond += ",";
                        }

                        cond = cond + "'" + escapaSql(Strings.Trim(FinalColumns[i])) + "'";
                    }
                }

                if (!string.IsNullOrEmpty(Strings.Trim(cond)))
                {
                    cond = " and modulo in (" + cond + ")";
                }
            }

            string comandoi = "Select lstgrupo from aplicativos where empresa='" + escapaSql(vempresa) + "'" + cond + " group by lstgrupo";
            DataTable tabgrupo = ExecutaSQLDataTable(comandoi, fconexaoap(), "sqlite");
            string atualgrupo = "";
            if (tabgrupo != null)
            {
                for (int i = 0; i < tabgrupo.Rows.Count; i++)
                {
                    var ag = snull(tabgrupo.Rows[i][0], "");
                    if (string.IsNullOrEmpty(ag))
                    {
                        ag = "Geral";
                    }
                    if (!string.IsNullOrEmpty(Strings.Trim(ag)) && atualgrupo.IndexOf(ag) == -1)
                    {
                        if (!string.IsNullOrEmpty(Strings.Trim(atualgrupo)))
                        {
                            atualgrupo += ",";
                        }
                        atualgrupo += Strings.Trim(ag);
                    }
                }
            }
            //primeiro temos que ordenar a atualgrupo conforme a ordem dos dados do arquivo modulos.ini que
            // tem a chave nomegrupo_ordemg
            string[] d_grupo=Strings.Split(atualgrupo, ",");

            string[] ordenar_grupos = new string[1001];

            string mgr, retgr;
            for (int i = 0; i <= d_grupo.Length - 1; i++)
            {
                if (!string.IsNullOrEmpty(Strings.Trim(d_grupo[i])))
                {
                    mgr = Strings.Trim(read(mpath("") + "/modulos.ini", Strings.Trim(d_grupo[i]) + "_ordemg", "", null, 0, null));
                    if (!Information.IsNumeric(mgr))
                    {
                        mgr = "999";
                    }
                    if (!string.IsNullOrEmpty(Strings.Trim(ordenar_grupos[int.Parse(mgr)])))
                    {
                        ordenar_grupos[int.Parse(mgr)] = ordenar_grupos[int.Parse(mgr)] + ",";
                    }
                    ordenar_grupos[int.Parse(mgr)] = ordenar_grupos[int.Parse(mgr)] + Strings.Trim(d_grupo[i]);
                    atualgrupo = Strings.Replace(atualgrupo, Strings.Trim(d_grupo[i]), "", 1) ?? "";
                }
            }
            retgr = "";
            for (int i = 0; i <= 1000; i++)
            {
                if (!string.IsNullOrEmpty(Strings.Trim(ordenar_grupos[i])))
                {
                    if (!string.IsNullOrEmpty(Strings.Trim(retgr)))
                    {
                        retgr += ",";
                    }
                    retgr += ordenar_grupos[i];
                }
            }
            if (!string.IsNullOrEmpty(Strings.Trim(retgr)))
            {
                atualgrupo = retgr +","+ atualgrupo;
            }

            string[] modulos_vetor = Strings.Split(atualgrupo, ",");

            string[] menut = Strings.Split(gautorizados, ",");
            string combogrupo = ContextManager.GetValue("lempresa") ?? "";
            int pos = 0;
            string menudestino = null;
            string[] nprojgr = new string[101];
            string[] menutd = new string[101];
            string comandof = "Select * from aplicativos where empresa='" + escapaSql(vempresa) + "'" + cond;
            DataTable tabp = ExecutaSQLDataTable(comandof, fconexaoap(), "sqlite");
            if (tabp != null && tabp.Rows.Count > 0)
            {
                for (int contg = 0; contg <= tabp.Rows.Count - 1; contg++)
                {
                    var p_modulo = snull(tabp.Rows[contg]["modulo"], "");
                    var p_nome = snull(tabp.Rows[contg]["amigavel"], "");;
                    if (p_nome == "") p_nome = p_modulo;
                    if (!string.IsNullOrEmpty(Strings.Trim(p_modulo)))
                    {
                        string desativar = snull(tabp.Rows[contg]["desativar"], "");;
                        this.modulo = Strings.Trim(p_modulo);
                       
                        if (!string.IsNullOrEmpty(Strings.Trim(modulo)))
                        {
                            menudestino = "default?modulo=" + modulo;
                            string tipo;
                            tipo = snull(tabp.Rows[contg]["tipomodulo"], "");

                            if (tipo == "Dashboard")
                            {
                                menudestino = "defaultw?modulo=" + modulo;
                            }
                            else if (tipo == "BI")
                            {
                                if (string.Equals(login, "master", StringComparison.OrdinalIgnoreCase))
                                {
                                    menudestino = "DefaultBI_js?modulo=" + modulo;
                                }
                                else if (snull(tabp.Rows[contg]["ngrafico"],"") == "sim")
                                {
                                    menudestino = "default?modulo=" + modulo + "&naografico=sim";
                                }
                                else
                                {
                                    menudestino = "default?modulo=" + modulo;

                                }
                            }
                            else if (tipo == "BI_js")
                            {
                                    if (!string.Equals(login, "master", StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }
                                    menudestino = "DefaultBI_js?modulo=" + modulo;
                            }
                            else if (tipo == "Dashboard Web")
                            {
                                menudestino = "modulos_passagem?modulo=" + modulo;
                            }
                            else if (string.Equals(tipo, "AuditorFinanceiro", StringComparison.OrdinalIgnoreCase))
                            {
                                menudestino = "AuditorFinanceiro?modulo=" + Uri.EscapeDataString(modulo);
                            }

                            else if (tipo == "Relatorio")
                            {
                                menudestino = "Report?modulo=" + modulo;
                            }
                            else if (tipo == "Editar Tabela")
                            {
                                menudestino = "form_edit?modulo=" + modulo;
                            }
                            else if (tipo == "Mapa")
                            {
                                menudestino = "defaultmapas?modulo=" + modulo;
                            }
                            else if (tipo == "Upload")
                            {
                                menudestino = "upload?modulo=" + modulo;
                            }
                            else if (tipo == "Link")
                            {
                                menudestino = snull(tabp.Rows[contg]["nurl"], "");
                                if (menudestino.IndexOf('?') < 0) menudestino += "?";
                            }
          
                            string novologin = Cifra(login, "").Replace("+", "||");
                            string novasenha = Cifra(Request.Query["password"].ToString(), "").Replace("+", "||");
                            if(resposta)
                            {
                                novologin = Uri.EscapeDataString(novologin);
                                novasenha = Uri.EscapeDataString(novasenha);
                            }

                            menudestino += "&modo=cliente&login=" + novologin + "&senha=" + novasenha + "&versao=V8";
                            pos += 1;

                            if (resposta)
                            {
                                grava_log(
                                    "ViewAplicativos iPhone item",
                                    "empresa=" + vempresa + "; nome=" + p_nome,
                                    "modulo=" + p_modulo
                                    + "; tipo=" + tipo
                                    + "; destino=" + (menudestino.Split('?')[0] ?? "")
                                    + "; trace=" + HttpContext.TraceIdentifier,
                                    1
                                );
                            }

                            if (linha1 != "" && linha1.Length > 1)
                            {
                                linha1 += ",";
                            }

                            linha1 += $"{{\"name\":\"{p_nome}\",\"link\":\"{menudestino}&lempresa={vempresa}\",\"modulo\":\"{p_modulo}\",\"lempresa\":\"{vempresa}\",\"adm\":\"{adm}\"}}";
                        }
                    }
                }
            }

        }

        linha1 += "]";
        return Content(linha1, "application/json; charset=utf-8");
    }

    public DateTime proximoreal(string dat)
    {
        return Convert.ToDateTime(Strings.Mid(dat, 7, 2) + "/" + System.Threading.Thread.CurrentThread.CurrentCulture.Calendar.GetMonth(DateTime.Now).ToString() + "/" + System.Threading.Thread.CurrentThread.CurrentCulture.Calendar.GetYear(DateTime.Now).ToString());
    }
    
    public DataTable recarrega(string vempresa, string login)
    {
        if (vempresa == null) vempresa = "";

        string senha1 = ContextManager.GetValue("senha") ?? string.Empty;

        if (Request.Query["listapermissao"] == "true")
        {
            // Zerar as permissões
            string comando = rodascalar("delete from permissoes", fconexaoper(), "sqlite");
            string comandoNomesCol = "";
            string emps = reademps();

            if (vempresa != "" && vempresa != "Selecione uma empresa")
            {
                emps = vempresa;
            }

            string[] empresas_explode = emps.Split(",");
            System.Array.Sort(empresas_explode);

            // montar as permissões usando os buscadores de usuário e grupos externos
            grava_log("empresas permissoes", emps,"",1);
            for (int i = 0; i < empresas_explode.Length; i++)
            {
                string auxEmpTemp = "";
                if (Request.Query["listapermissao"] == "true"){
                    auxEmpTemp = empresas_explode[i].Trim();
                } else {
                    auxEmpTemp = vempresa;
                }

                string sqlext = obtem_externo("sql_externocad", auxEmpTemp);
                string connsql = obtem_externo("conexao_externo",ContextManager.GetValue("lempresa") ?? "");
                string provedor = obtem_externo("tipo_externo",ContextManager.GetValue("lempresa") ?? "").ToLower();
                string provedormet = acha_tipoc(provedor);
                if ((Strings.InStr(Strings.LCase( provedor), "postgre") > 0 || Strings.InStr(Strings.LCase(provedor), "postgreclient") > 0) && Strings.InStr(Strings.LCase(connsql), "provider=") == 0)
                {
                    connsql += ";provider=postgreSQL";
                }
                else if ((Strings.InStr(Strings.LCase(provedor), "oracle") > 0 || Strings.InStr(Strings.LCase(provedor), "oracleclient") > 0 || Strings.InStr(Strings.LCase(provedor), "mysql") > 0 || Strings.InStr(Strings.LCase(provedor), "mysqlclient") > 0) && Strings.InStr(Strings.LCase(connsql), "direct") == 0)
                {

                    connsql = connsql + ";Direct=True;provider=" + Strings.Replace(provedor, "client", "");
                }

                if (sqlext != "" && connsql != "" && provedor != "")
                {
                    sqlext = sqlext.Replace("#login#", escapaSql(login));
                    sqlext = sqlext.Replace("#senha#", escapaSql(senha1));
                    comandoNomesCol = " where empresa='" + escapaSql(auxEmpTemp) + "'";
                    sqlext += comandoNomesCol;

                    DataTable conss = ExecutaSQLDataTable(sqlext, connsql.Replace("path", mpathr()), provedormet);
                    if (conss != null)
                    {
                        for (int dci = 0; dci <= conss.Rows.Count - 1; dci++)
                        {
                            string cavalo = conss.Rows[dci]["login"].ToString();
                            lista_permissao(cavalo, auxEmpTemp);
                        }
                    }
                }
                else
                {
                    comandoNomesCol = "Select * from usuarios where (empresa='" + escapaSql(auxEmpTemp) + "' or empresa='" + escapaSql(Cifra(auxEmpTemp,"")) + "')";
                    DataTable conssd = ExecutaSQLDataTable(comandoNomesCol, fconexaou(), "sqlite");
                    if (conssd != null)
                    {
                        for (int dci = 0; dci <= conssd.Rows.Count - 1; dci++)
                        {
                            string cavalo = snull(conssd.Rows[dci]["usuario"], "");
                            if (cavalo.Trim() != "")
                            {
                                grava_log("usuario", cavalo,"",1);
                                string wcavalo = readu("expirar", cavalo).Trim();
                                if (!(Information.IsDate(wcavalo) && DateTime.Today >= DateTime.Parse(wcavalo)))
                                {
                                    lista_permissao(cavalo, auxEmpTemp);
                                }
                            }
                        }
                    }
                }
            }

            //montar lista_permissao
            respwrite("Banco de dados de permissões gerado!");
            return null;
        }
        else
        {
            int posic = 0;
            try
            {
                DataTable tabela = new DataTable();
                tabela.Columns.Add("Nome");
                tabela.Columns.Add("Nome Amigável");
                tabela.Columns.Add("Tipo");
                tabela.Columns.Add("Empresa");
                tabela.Columns.Add("Grupo");
                tabela.Columns.Add("Atualizado em");
                tabela.Columns.Add("Criado em");
                string cond = "";
                string modulos_aut = readu("modulos_aut", login).Trim();
                string final = Session("dashs");
                if (!string.IsNullOrEmpty(final))
                {
                    modulos_aut = final;
                }

                string[] FinalColumns = null;
                if (!string.IsNullOrEmpty(Strings.Trim(modulos_aut)))
                {
                    FinalColumns = Strings.Split(modulos_aut, ",");
                }

                string cond2 = "";
                string cond3 = "";
                string cond4 = "";
                
                if (!string.IsNullOrEmpty(Strings.Trim(modulos_aut)) && FinalColumns != null)
                {
                    for (int i0 = 0; i0 <= FinalColumns.Length - 1; i0++)
                    {
                        if (!string.IsNullOrEmpty(Strings.Trim(cond2)) & i0 > 0)
                        {
                            cond2 += ",";
                        }
                        if (!string.IsNullOrEmpty(Strings.Trim(cond3)) & i0 > 0)
                        {
                            cond3 += ",";
                        }
                        cond2 = cond2 + "'" + escapaSql(Strings.Trim(FinalColumns[i0])) + "'";
                        cond3 = cond3 + "'" + escapaSql(Cifra(Strings.Trim(FinalColumns[i0]), "")) + "'";
                    }

                    if (!string.IsNullOrEmpty(Strings.Trim(cond2)))
                    {
                        cond = " and (modulo in (" + cond2 + ") or modulo in (" + cond3 + "))";
                        cond4 = " and (modulo in (" + cond + ") or modulo in (" + cond3 + "))";
                    }
                }
                else if (Session("adm")  != "sim" && cread(mpathr() + "/config.ini", "somentecomcenario", "", 0) == "true" & Session("login") != "adm" & Session("login") != "master" & Session("multi") != "true")
                {
                    cond4 = " and 1=0";
                    cond = " and 1=0";
                }
                
                string campos = "";
                if (vempresa != "Selecione uma empresa")
                {
                    campos = " where empresa='" + escapaSql(vempresa) + "'";
                }
                else
                {
                    campos = " where empresa<>''";
                }

                string comandoNomesCol = "SELECT modulo as Nome, amigavel as 'Nome Amigável', tipomodulo as Tipo, empresa as Empresa, lstgrupo as Grupo from aplicativos " + campos + cond + " order by modulo";
                DataTable tabp = ExecutaSQLDataTable(comandoNomesCol, fconexaoap(), "sqlite");
                if (tabp != null)
                {
                    for (int d = 0; d <= tabp.Rows.Count - 1; d++)
                    {
                        posic = d;
                        if (snull(tabp.Rows[d][0], "")  != "" & !string.IsNullOrEmpty(snull(tabp.Rows[d][3], "").Trim()))
                        {
                            DataRow rrow = tabela.NewRow();
                            string cavalo = snull(tabp.Rows[d][0], "");
                            string datap = "";
                            string datac = "";
                            string path = System.IO.Path.Combine(
                                mpath(snull(tabp.Rows[d][3], "")),
                                "intranet",
                                cavalo
                            );
                            if (Directory.Exists(path))
                            {
                                var infoDir = new DirectoryInfo(path);
                                datap = infoDir.LastWriteTime.ToString("dd/MM/yyyy HH:mm:ss");
                                datac = infoDir.CreationTime.ToString("dd/MM/yyyy HH:mm:ss");
                            }

                            rrow[0] = cavalo;
                            rrow[2] = snull(tabp.Rows[d][2], "");
                            rrow[1] = snull(tabp.Rows[d][1], "");
                            rrow[3] = snull(tabp.Rows[d][3], "");
                            rrow[4] = snull(tabp.Rows[d][4], "");
                            rrow[5] = datap;
                            rrow["Criado em"] = datac;
                            tabela.Rows.Add(rrow);
                        }
                    }

                    tabela.DefaultView.Sort = "Nome ASC";
                    tabela = tabela.DefaultView.ToTable();
                    return tabela;
                }
            }
            catch (Exception ex)
            { 
                base.ViewBag.MensagemNotificacao = msg("Erro: " + ex.Message + "//" + posic.ToString().Trim(), "erro");
            }
        }

        return null;
    }
    public int lista_permissao(string vlogin, string vvempresa)
    {
        int TLPR = 0;
        TLPR = 0;
        int posip = 0;
        string vempori = vvempresa;
        try
        {
            string tnomecol = "";
            string vempresa = vvempresa;
            tnomecol = "";
            string comandoNomesCol = "Select * from aplicativos where empresa='" + escapaSql(vvempresa) + "' and lstgrupo<>''";
            DataTable tabp = ExecutaSQLDataTable(comandoNomesCol, fconexaoap(), "sqlite");
            if (tabp != null)
            {
                for (int d = 0; d <= tabp.Rows.Count - 1; d++)
                {
                    var p_modulo = snull(tabp.Rows[d][0], "");
                    if (!string.IsNullOrEmpty(Strings.Trim(p_modulo)))
                    {
                        if (!string.IsNullOrEmpty(Strings.Trim(tnomecol)))
                        {
                            tnomecol += ",";
                        }
                        tnomecol += Strings.Trim(p_modulo);
                    }
                }
            }
                     

            posip = 1;
            ContextManager.SetValue( "dtdados", null);
            
            string vusermod = Strings.Trim(readu("modulos_aut", vlogin));
            string cav2 = Strings.Trim(readu("gautorizados", vlogin)) + ",";
            string[] FinalColumns = null;
            if (!string.IsNullOrEmpty(Strings.Trim(vusermod)))
            {
                FinalColumns = Strings.Split(vusermod, ",");
            }
            string[] tnomecol1 = Strings.Split(tnomecol, ",");
            string[] tnomecol2 = Strings.Split(tnomecol, ",");

            string[] tnomecol12 = Strings.Split(cav2, ",");
            string cond = "";
            if (FinalColumns != null && !string.IsNullOrEmpty(Strings.Trim(vusermod)))
            {
                for (int d = 0; d <= FinalColumns.Length - 1; d++)
                {
                    if (!string.IsNullOrEmpty(Strings.Trim(cond)) & d > 0)
                    {
                        cond += ",";
                    }
                    cond = cond + "'" + escapaSql(Strings.Trim(FinalColumns[d])) + "'";
                }

                if (!string.IsNullOrEmpty(Strings.Trim(cond)))
                {
                    cond = " and modulo in (" + cond + ")";
                }
            }

            string comando = "Select * from aplicativos where empresa='" + escapaSql(vvempresa) + "'" + cond + " order by modulo, empresa";
            string mgrupoap = "Geral";
            posip = 3;
            bool achou = false;
            DataTable tabv = ExecutaSQLDataTable(comando,fconexaoap().Replace("path", mpathr()), "sqlite");

            if (tabv != null)
            {
                for (int cont = 0; cont <= tabv.Rows.Count - 1; cont++)
                {
                    string auxNomeContTempVLPTemp = snull(tabv.Rows[cont]["modulo"], "");
                    if (!string.IsNullOrEmpty(Strings.Trim(Strings.LCase(auxNomeContTempVLPTemp))))
                    {
                        achou = true;
                        
                        mgrupoap = snull(tabv.Rows[cont]["lstgrupo"], "") ?? string.Empty;
                        if (string.IsNullOrEmpty(Strings.Trim(mgrupoap)))
                        {
                            mgrupoap = "Geral";
                        }
                        
                        bool achou_grupo = false;
                        bool vvv = true;
                        
                        if (string.IsNullOrEmpty(vusermod) & !string.IsNullOrEmpty(Strings.Replace(cav2, ",", "")))
                        {
                            vvv = false;
                        }

                        for (int contt = 0; contt <= tnomecol12.Length - 1; contt++)
                        {
                            if (tnomecol12[contt] == mgrupoap & string.IsNullOrEmpty(vusermod))
                            {
                                achou_grupo = true;
                                break;
                            }
                        }

                       
                        if (achou_grupo | vvv)
                        {
                            posip = 4;
                            string p_modulo = auxNomeContTempVLPTemp;
                            string modulo = auxNomeContTempVLPTemp;

                            string p_nome = snull(tabv.Rows[cont]["tipomodulo"], "");
                            var nome_amigavel = snull(tabv.Rows[cont]["amigavel"], "");
                            if (string.IsNullOrEmpty(Strings.Trim(nome_amigavel)))
                            {
                                nome_amigavel = p_modulo;
                            }

                            posip = 5;
                            if (p_nome == "BI" || p_nome == "BI_js")
                            {
                                insere(vvempresa, vlogin, nome_amigavel,  p_modulo, "", "BI");
                                TLPR++;
                            }
                            else
                            {
                                string dashboardsFolderPath = mpathr().Replace("/", "/") + "/" + vvempresa + "/intranet/" + p_modulo + "/DashboardWeb";
                               
                                if (Directory.Exists(dashboardsFolderPath))
                                {
                                    bool achou3 = false;
                                    string sessionMpath0 = mpathr()+"/"+vempori+"/intranet/"+ p_modulo;
                                    List<DashboardsOrder> abas = ObtenhaDashboardIdsPorProjeto(sessionMpath0, p_modulo);
                                    if (abas.Count > 0)
                                    {
                                        foreach (DashboardsOrder aba in abas)
                                        {
                                            achou3 = false;
                                            string permissaointra = Strings.Trim(rread1(mpath(vvempresa) + "/config_dashboard.ini", modulo, aba.Id + "_" + vlogin + "_permissao", ""));
                                            grava_log("abas: " + vlogin, permissaointra.ToString(), aba.Id,1);
                                          
                                            if (permissaointra == "True" || permissaointra == "true") {
                                                
                                                insere(vvempresa, vlogin, nome_amigavel, p_modulo, aba.Name, "dash web");
                                                TLPR++;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        insere(vvempresa, vlogin, nome_amigavel, p_modulo, nome_amigavel, "dash web");
                                        TLPR++;
                                    }
                                }
                                
                            }
                        }
                        else
                        {
                            if(mgrupoap == null){
                                mgrupoap = "";
                            }
                            grava_log("nao achou grupo: ", mgrupoap, "",1);
                        }
                    }

                    if (!achou)
                    {
                        grava_log("nao achou", vvempresa, vlogin, 1);
                    }
                }
            }
        }
        catch (Exception)
        { 
            grava_log("Erro lista_permissao: posic ", Strings.Trim(posip.ToString()),"",0);
        }
        return TLPR;
    }
}
