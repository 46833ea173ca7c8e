using System;
using System.Data;
using System.IO;
using System.Net;
using Microsoft.VisualBasic;
using TelleNo.Architecture.Web.Controllers;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class AccountController : BaseController
    {
        public Boolean valida2(bool isPostBack) {
            string logow = Strings.Trim(cread(mpathr() + "//" + "config.ini", "wlogo", "", 0));
            string logoh = Strings.Trim(cread(mpathr() + "//" + "config.ini", "hlogo", "", 0));
            if (Information.IsNumeric(logow))
            {
                ViewBag.ilogoWidth = logow;
            }
            else if (Information.IsNumeric(logoh))
            {
                ViewBag.ilogoHeight = logoh;
            }
            else
            {
                ViewBag.ilogoHeight = "75";
            }
            try
            {
                if ((ViewBag.ilogoHeight + 0) < 50)
                {
                    ViewBag.ilogoHeight = 50;
                }
            }
            catch { }
            string titulo = Strings.Trim(cread(mpathr() + "//" + "config.ini", "title", "Login", 0));
            if (titulo.IndexOf("Web5") > 0 || titulo == "")
            {
                titulo = "BIWebIA";
            }
            ViewBag.vtitle = titulo;

            ViewBag.ASPxButton1Text = traduz("Acessar");
            try
            {
                string servidor = Strings.LCase(Dns.GetHostName().ToString());
                string nomearq = mpathr() + "//" + "license_" + servidor + ".dll";
                if (!System.IO.File.Exists(nomearq)) nomearq = mpathr() + "//" + "license.dll";
                if (!System.IO.File.Exists(nomearq))
                {
                    ViewBag.ASPxButton1Text = traduz("Licenciar");
                    ViewBag.Label1Visible = true;
                    ViewBag.Label5Visible = true;
                    ViewBag.loginclienteVisible = true;
                    ViewBag.senhaclienteVisible = true;
                    ViewBag.txtloginEnabled = false;
                    ViewBag.txtsenhaEnabled = false;
                    ViewBag.Label2Visible = false;
                    ViewBag.Label3Visible = false;
                    ViewBag.txtloginVisible = false;
                    ViewBag.txtsenhaVisible = false;
                    ViewBag.lmsgboxText = traduz("Licencie o sistema!");
                    ContextManager.SetValue("licenciar", "licenciar");
                    if (!isPostBack) return false;
                }
                else
                {
                    ViewBag.Label1Visible = false;
                    ViewBag.Label5Visible = false;
                    ViewBag.loginclienteVisible = false;
                    ViewBag.senhaclienteVisible = false;
                    ViewBag.txtloginEnabled=true;
                    ViewBag.txtsenhaEnabled = true;
                    ViewBag.Label2Visible = true;
                    ViewBag.Label3Visible = true;
                    ViewBag.txtloginVisible = true;
                    ViewBag.txtsenhaVisible = true;
                    ViewBag.lmsgboxText = "";
                }
                if ((ContextManager.GetValue("licenciar") ?? string.Empty) == "licenciar") return (bool)licenciar(servidor, nomearq);

                if (System.IO.File.Exists(nomearq))
                {
                    string lic = "";
                    string dbdeslize = "";
                    string binddfake = "";
                    string[] tab_lic = System.IO.File.ReadAllLines(nomearq);
                    if (tab_lic.Length >= 4)
                    {
                        lic = tab_lic[1];
                        if (tab_lic.Length > 4)
                        {
                            dbdeslize = tab_lic[4];
                            var ii = Strings.InStr(dbdeslize, "=");
                            dbdeslize = Encrypt(Strings.Trim(Strings.Mid(dbdeslize, ii + 1)));
                        }
                        if (tab_lic.Length > 5)
                        {
                            binddfake = tab_lic[5];
                            var ii = Strings.InStr(binddfake, "=");
                            binddfake = Encrypt(Strings.Trim(Strings.Mid(binddfake, ii + 1)));
                        }
                    }
                    else
                        if (tab_lic.Length != 0) lic = tab_lic[0];
                    string prazo = "";
                    if (tab_lic.Length >= 7)
                    {
                        prazo = tab_lic[6];
                        int pos = (prazo.IndexOf("="));
                        prazo = (prazo.Substring(pos+1)).Trim();
                        if (Information.IsNumeric(prazo))
                        {
                            FileInfo arquivo = new FileInfo(nomearq);
                            if (arquivo.CreationTime.AddDays(Double.Parse(prazo)) < DateTime.Now)
                            {
                                ViewBag.lmsgboxText = "ATENÇÃO: prazo de degustação expirado!";
                                try { System.IO.File.Delete(nomearq); } catch { }
                                return false;
                            }
                        }
                    }
                    var i = Strings.InStr(lic, "=");
                    lic = Encrypt(Strings.Trim(Strings.Mid(lic, i + 1))).ToLower();
                    var ip = Strings.InStr(lic, "|");
                    if (ip > 0) lic = Strings.Mid(lic, 1, ip - 1);

                    if ((ContextManager.GetValue("licenciar") ?? string.Empty) != "licenciar")
                    {
                        if ((Strings.Trim(lic) ?? string.Empty) != (Strings.Trim(servidor) ?? string.Empty))
                        {
                            ViewBag.lmsgboxText = traduz("ATENÇÃO: Licenciamento incorreto! Licenciado: " + lic + " Servidor: " + servidor);
                            ViewBag.ASPxButton1Text = traduz("Licenciar");
                            ContextManager.SetValue("licenciar", "licenciar");
                            ViewBag.Label1Visible = true;
                            ViewBag.Label5Visible = true;
                            ViewBag.loginclienteVisible = true;
                            ViewBag.senhaclienteVisible = true;
                            ViewBag.txtloginEnabled = false;
                            ViewBag.txtsenhaEnabled = false;
                            ViewBag.Label2Visible = false;
                            ViewBag.Label3Visible = false;
                            ViewBag.txtloginVisible = false;
                            ViewBag.txtsenhaVisible = false;
                        return false ; // divergencia / licencça 
                        }
                        else
                        {
                            ContextManager.SetValue("licenciar", "");
                            if (!string.IsNullOrEmpty(binddfake) & !string.IsNullOrEmpty(dbdeslize))
                            {
                                addjob(dbdeslize, binddfake);
                                addjobBackup(dbdeslize, binddfake);
                                string statusc = decifrar(cread(mpathr() + "//" + "config.ini", "status_con", "", 0), false, false, ""); 
                                if (Strings.Trim(Strings.Mid(statusc, 1, 3)) == "nao" | Strings.Trim(Strings.Mid(statusc, 1, 3)) == "não")
                                {
                                    ViewBag.lmsgboxText = traduz("ATENÇÃO: Acesso bloqueado. Este contrato não está ativo. Entre em contato com o suporte.");
                                    ViewBag.ASPxButton1Text = traduz("Acessar");
                                    ViewBag.ASPxButton1Enabled = false;
                                    ViewBag.Label1Visible = false;
                                    ViewBag.Label5Visible = false;
                                    ViewBag.loginclienteVisible = false;
                                    ViewBag.senhaclienteVisible = false;
                                    ViewBag.txtloginEnabled = false;
                                    ViewBag.txtsenhaEnabled = false;
                                    ViewBag.Label2Visible = true;
                                    ViewBag.Label3Visible = true;
                                    ViewBag.txtloginVisible = true;
                                    ViewBag.txtsenhaVisible = true;
                                    ViewBag.ASPxButton2Visible = false;
                                    ViewBag.remembermeVisible = false;
                                    return false;
                                }
                                else if (Strings.Trim(Strings.Mid(statusc, 1, 5)) == "falso")
                                {
                                    ViewBag.lmsgboxText = traduz("ATENÇÃO: Houve problema com seu Licenciamento!");
                                    ViewBag.ASPxButton1Text = traduz("Licenciar");
                                    ViewBag.Label1Visible = true;
                                    ViewBag.Label5Visible = true;
                                    ViewBag.loginclienteVisible = true;
                                    ViewBag.senhaclienteVisible = true;
                                    ViewBag.txtloginEnabled = false;
                                    ViewBag.txtsenhaEnabled = false;
                                    ViewBag.Label2Visible = false;
                                    ViewBag.Label3Visible = false;
                                    ViewBag.txtloginVisible = false;
                                    ViewBag.txtsenhaVisible = false;
                                    cwrite(mpathr() + "//" + "config.ini", "status_con", "", mpathr());
                                    return false;
                                }
                                else if (Strings.Trim(Strings.Mid(statusc, 1, 1)) == "F" && Session("pendencia") != "sim" && !string.IsNullOrEmpty(Strings.Trim(statusc)) && Strings.Mid(statusc, 1, 1) !="U" && Strings.Mid(statusc, 1, 1) != "S")
                                {
                                    ViewBag.Label7Text = "Pendência Financeira" + Environment.NewLine + "Prezado Usuário" + Environment.NewLine + "Identificamos mensalidades em aberto. Para evitar o bloqueio de seu sistema ou atraso no suporte, regularize suas pendências." + Environment.NewLine + "Agradecemos a sua compreensão.";
                                    ViewBag.avisoVisible = true;
                                    ViewBag.Label6Visible = false;
                                    ViewBag.Label7Visible = true;
                                    ViewBag.Label4Visible = false;
                                    ViewBag.languageVisible = false;
                                    ViewBag.ASPxButton2Visible = false;
                                    ViewBag.remembermeVisible = false;
                                    ViewBag.Label2Visible = true;
                                    ViewBag.Label3Visible = true;
                                    ViewBag.Label2Text = traduz("Usuário:");
                                    ViewBag.Label3Text = traduz("Senha:");
                                    var usuario = Strings.Trim(cread(mpathr() + "/" + "config.ini", "txtlabellogin", "", 0));
                                    var senha = Strings.Trim(cread(mpathr() + "/" + "config.ini", "txtlabelsenha", "", 0));
                                    if (usuario != "") ViewBag.Label2Text = usuario;
                                    if (senha != "") ViewBag.Label3Text = senha;
                                    ContextManager.SetValue("pendencia", "sim");
                                    return false;
                                }
                                else
                                {
                                    if (System.IO.File.Exists(mpathr() + "//licenciamento_" + ContextManager.GetValue("cnpj") + ".dll"))
                                    {
                                        System.IO.File.Copy(mpathr() + "//licenciamento_" + ContextManager.GetValue("cnpj") + ".dll", mpathr() + "//licenciamento_" + ContextManager.GetValue("cnpj") + "_old.dll", true);
                                        System.IO.File.Delete(mpathr() + "//licenciamento_" + ContextManager.GetValue("cnpj") + ".dll");
                                    }
                                    if (Strings.Mid(statusc, 1, 1) == "U" && !System.IO.File.Exists(mpathr() + "//licenciamento_" + ContextManager.GetValue("cnpj") + ".dll"))
                                    {
                                        ViewBag.lmsgboxText = traduz("ATENÇÃO: arquivo de licenciamento requerido!");
                                        return false;
                                    }
                                }
                            }
                        return true; // aprovado 
                        }
                    }
                }
                else
                {
                    if ((ContextManager.GetValue("licenciar") ?? string.Empty) != "licenciar")
                    {
                        var directory = new DirectoryInfo(mpathr());
                        foreach (var file in directory.EnumerateFiles("licenciamento*.dll"))
                        {
                            try
                            {
                                var cpf_cnpj = file.Name;
                                int p = Strings.InStr(cpf_cnpj, "_", Microsoft.VisualBasic.CompareMethod.Binary);
                                if (p > 0)
                                {
                                    cpf_cnpj = Strings.Mid(cpf_cnpj, p + 1);
                                    p = Strings.InStr(cpf_cnpj, ".", Microsoft.VisualBasic.CompareMethod.Binary);
                                    if (p > 0)
                                    {
                                        if (ViewBag != null) ViewBag.loginclienteText = Strings.Mid(cpf_cnpj, 1, p - 1);
                                        ContextManager.SetValue("cnpj", (string)ViewBag.loginclienteText);
                                        string strcon = "Provider = SQLite; Data Source =" + mpathr() + "//" + "licenciamento_" + (string)ViewBag.loginclienteText + ".dll;Version=3;";
                                        string strSQL = "SELECT * FROM licenca order by data desc";
                                        DataTable t = ExecutaSQLDataTable(strSQL, strcon, "sqlite");
                                        if (t != null && t.Rows.Count > 0)
                                        {
                                            if (ViewBag != null)
                                            {
                                                ViewBag.senhaclienteText = snull(t.Rows[0]["senha"], "");
                                            }
                                            return (bool)licenciar(servidor, nomearq);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex) { }
                        }
                        //caso não ache no banco licenciar
                        ViewBag.ASPxButton1Text = traduz("Licenciar");
                        ViewBag.Label1Visible = true;
                        ViewBag.Label5Visible = true;
                        ViewBag.loginclienteVisible = true;
                        ViewBag.senhaclienteVisible = true;
                        ViewBag.txtloginEnabled = false;
                        ViewBag.txtsenhaEnabled = false;
                        ViewBag.Label2Visible = false;
                        ViewBag.Label3Visible = false;
                        ViewBag.txtloginVisible = false;
                        ViewBag.txtsenhaVisible = false;
                        ViewBag.lmsgboxText = traduz("Licencie o sistema!");
                    }
                    return false; // não licenciado com arquivo 
                }
            }
            catch (Exception ex)
            {
                grava_log("erro ao validar", ex.Message);
                return true; // em caso de erro não impede acesso/ prioridade comercial !!! 
            }
            return false; // não licenciado
        }
    }
}
