using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers;

public partial class AccountController : BaseController
{
    /// <summary>
    /// Checks the login and password held in ViewBag.txtloginText / ViewBag.txtsenhaText (set by
    /// both Login actions before they call it) and, when they are right, makes the session and
    /// returns the next screen from apos_validar. Returns null to stay on the login screen with
    /// ViewBag.lmsgboxText set; the app login (app=true or token=true on a GET) gets JSON instead.
    /// A wrong password counts in incorretos/&lt;login&gt;.ini under the day's "_incorretos" key, which
    /// apos_validar resets; from the third one on the day the login is refused.
    /// </summary>
    [NonAction]
    public IActionResult valida()
    {
        string login = Strings.Trim(Convert.ToString(ViewBag.txtloginText) ?? "");
        string senha = Convert.ToString(ViewBag.txtsenhaText) ?? "";
        bool app = EhLoginAppOuToken();

        IActionResult Falha(string mensagem)
        {
            ViewBag.lmsgboxText = mensagem;
            return app && HttpMethods.IsGet(Request.Method) ? RetornoFalhaLoginMobile(mensagem) : null;
        }

        if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(senha))
            return Falha(traduz("Digite o Usuário e a Senha!"));
        // The login names a file under incorretos/, so one that could climb out of it is refused.
        if (!ValidaDados(login) || login.IndexOfAny(new[] { '/', '\\' }) >= 0 || login.Contains(".."))
            return Falha(traduz("Usuário ou senha incorretos!"));

        string pastaIncorretos = Directory.GetCurrentDirectory() + "//incorretos";
        string arq = pastaIncorretos + "/" + login + ".ini";
        string chave = DateTime.Now.ToString("yyyyMMdd") + "_incorretos";
        int.TryParse(decifrar(Strings.Trim(cread(arq, chave, ""))), out int incorretos);
        if (incorretos >= 3)
            return Falha(traduz("Acesso bloqueado: login ou senha incorretos 3 vezes! Contate o administrador."));

        if (!ws())
            return Falha(Convert.ToString(ViewBag.lmsgboxText) ?? "");

        DataTable dt1 = new DataTable();
        using (var db = new SQLiteConnection(fconexaou()))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "Select * from usuarios where usuario=@usuario";
            cmd.Parameters.AddWithValue("@usuario", login);
            using var da = new SQLiteDataAdapter(cmd);
            da.Fill(dt1);
        }

        bool autenticado = false;
        string empresa = "", adm = "", perfil = "";
        if (dt1.Rows.Count > 0)
        {
            DataRow r = dt1.Rows[0];
            string pass = snull(r["pass"], "");
            autenticado = senha == pass || senha == decifrar(pass, false, false, "");
            empresa = snull(r["empresa"], "");
            adm = snull(r["adm"], "");
            perfil = dt1.Columns.Contains("perfil") ? snull(r["perfil"], "") : "";
        }
        else
        {
            // Not in the user table: a login of an outside user registry, or of the Active
            // Directory domain when one is set.
            SituacaoUsuarioExterno situacao = ConsultarOrigemUsuarioExterno(login, senha);
            if (situacao == SituacaoUsuarioExterno.Indisponivel)
                return Falha(traduz("Cadastro externo de usuários indisponível, tente novamente!"));
            if (situacao == SituacaoUsuarioExterno.Encontrado)
            {
                DataTable ext = AutenticarUsuarioExterno(login, senha);
                if (ext != null && ext.Rows.Count > 0)
                {
                    autenticado = true;
                    empresa = ext.Columns.Contains("empresa") ? Strings.Trim(snull(ext.Rows[0]["empresa"], "")) : "";
                    adm = ext.Columns.Contains("adm") ? Strings.Trim(snull(ext.Rows[0]["adm"], "")) : "";
                    perfil = ext.Columns.Contains("perfil") ? Strings.Trim(snull(ext.Rows[0]["perfil"], "")) : "";
                }
            }
            else
            {
                string dominio = decifrar(Strings.Trim(cread(mpathr() + "/config.ini", "dominio_ad", "", 0)), false, false, "");
                if (!string.IsNullOrEmpty(dominio) && AutenticarUsuario(dominio, login, senha))
                {
                    autenticado = true;
                    adm = "nao";
                }
            }
            dt1 = null;
        }

        if (!autenticado)
        {
            Directory.CreateDirectory(pastaIncorretos);
            cwrite(arq, chave, Cifra((incorretos + 1).ToString(), ""), "");
            grava_log("login incorreto", login, (incorretos + 1).ToString(), 0);
            return Falha(traduz("Usuário ou senha incorretos!"));
        }

        if (dt1 != null && dt1.Rows.Count > 0)
        {
            DataRow r = dt1.Rows[0];
            string inativo = dt1.Columns.Contains("inativo") ? Strings.LCase(Strings.Trim(snull(r["inativo"], ""))) : "";
            if (inativo == "true" || inativo == "sim" || inativo == "on")
                return Falha(traduz("Usuário inativo!"));
            if (dt1.Columns.Contains("expirar") && TryLerDataValida(snull(r["expirar"], ""), out DateTime expira) && expira < DateTime.Today)
                return Falha(traduz("Acesso expirado! Contate o administrador."));
            string idioma = dt1.Columns.Contains("language") ? Strings.Trim(snull(r["language"], "")) : "";
            if (!string.IsNullOrEmpty(idioma))
                ContextManager.SetValue("idioma", selidioma(idioma));
        }

        if (string.IsNullOrEmpty(Convert.ToString(ViewBag.ctx)))
            ViewBag.ctx = ContextManager.GetRequestedContextId(HttpContext);
        ContextManager.SetValue("login", login);
        // The user's own company wins over one asked for in the query (?lempresa=); a user with
        // none (AD, outside registry) keeps the one asked for.
        if (!string.IsNullOrEmpty(Strings.Trim(empresa)))
            ContextManager.SetValue("lempresa", Strings.Trim(empresa));
        ContextManager.SetValue("adm", adm);
        ContextManager.SetValue("perfil", perfil);
        ViewBag.txtloginText = login;

        GarantirEstruturaAlertasNoLogin();

        IActionResult proxima = apos_validar(login, dt1);
        if (proxima == null)
            return Falha(Convert.ToString(ViewBag.lmsgboxText) ?? "");
        if (app)
        {
            string resposta = System.Text.Json.JsonSerializer.Serialize(
                new { status = "true", valid = "true", msg = "", ctx = ContextManager.GetCurrentCtx(), empresa = ContextManager.GetValue("lempresa"), adm });
            return Content(resposta, "application/json; charset=utf-8");
        }
        return proxima;
    }

    /// <summary>
    /// Runs the login query of the outside user registry (sql_externo, conexao_externo,
    /// tipo_externo of the general settings or of a company) with #login# and #senha# filled in; a
    /// returned row authenticates the user.
    /// </summary>
    private DataTable AutenticarUsuarioExterno(string login, string senha)
    {
        foreach (string emp in Strings.Split("Geral," + reademps(), ","))
        {
            string cod = Strings.Trim(emp);
            if (string.IsNullOrEmpty(cod)) continue;
            string sql = obtem_externo("sql_externo", cod);
            string conexao = obtem_externo("conexao_externo", cod);
            string tipo = obtem_externo("tipo_externo", cod);
            if (string.IsNullOrWhiteSpace(sql) || string.IsNullOrWhiteSpace(conexao) || string.IsNullOrWhiteSpace(tipo)) continue;
            sql = sql.Replace("#login#", login.Replace("'", "''"));
            sql = obtem_externo("chavecripto", "nao") == "true"
                ? sql.Replace("#senha#", passwordEncryptSHA(senha))
                : sql.Replace("#senha#", senha.Replace("'", "''"));
            DataTable dt = ExecutaSQLDataTable(sql, conexao.Replace("path", mpathr()), acha_tipoc(tipo));
            if (dt != null && dt.Rows.Count > 0) return dt;
        }
        return null;
    }
}
