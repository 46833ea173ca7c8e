/*
 * Manages company records and their folders for the admin screens. The handlers clear a company's
 * logo or image, create or update a company row and its folder tree, store uploaded images, test a
 * connection string, copy a company's rows and folder under a new name, page through WhatsApp
 * receipts and request a token from a configured API. The removal and receipt-listing handlers
 * first pass the company name through ValidarAcessoEmpresa, which returns an empty string when
 * access is allowed. Most SQL runs through rodascalar, where an empty return means success and any
 * other text is the error sent back to the client.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using Microsoft.VisualBasic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.IIS;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using TelleNo.Services;
using System.Net.Http;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class EmpresasController : BaseController
    {
        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal, and turns null
        /// into an empty string. Example: D'Avila becomes D''Avila, which SQLite reads back as
        /// D'Avila.
        /// </summary>
        private static string SqlTexto(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Clears the logo column of one company after the access check. The rodascalar result is
        /// passed straight to the client as erromsg when it is not empty.
        /// </summary>
        [HttpPost]
        public ActionResult removelogotipoempresa([FromBody] EmpresasInput SalvarEmpresa)
        {
            string empresa = SalvarEmpresa.txtNomeEmpresa ?? string.Empty;
            string acesso = ValidarAcessoEmpresa(empresa);
            if (acesso != "") return Json(new { success = false, erromsg = acesso });
            // An empty string, not NULL, is what marks the logo as removed.
            string sqlstr="Update empresas set logotipoempresa='' where empresa='"+SqlTexto(empresa)+"'";
            string ret=rodascalar(sqlstr, fconexaoemp(), "sqlite");
            if (ret == "") { return Json(new {success= true});
              } else { return Json(new { success = false,erromsg=ret });
            }
        }

        /// <summary>
        /// Same flow as removelogotipoempresa, but it empties the imagemempresa column instead.
        /// </summary>
        [HttpPost]
        public ActionResult removeimagemempresa([FromBody] EmpresasInput SalvarEmpresa)
        {
            string empresa = SalvarEmpresa.txtNomeEmpresa ?? string.Empty;
            string acesso = ValidarAcessoEmpresa(empresa);
            if (acesso != "") return Json(new { success = false, erromsg = acesso });
            string sqlstr = "Update empresas set imagemempresa='' where empresa='" + SqlTexto(empresa) + "'";
            string ret = rodascalar(sqlstr, fconexaoemp(), "sqlite");
            if (ret == "") { return Json(new { success = true });
            }
            else { return Json(new { success = false, erromsg = ret });
            }
        }

      /// <summary>
      /// Returns an empty string when access is allowed, otherwise the message to show. With no
      /// company, only the session matters. With a company, the per-company rule in
      /// ValidarAcessoEmpresa applies.
      /// </summary>
      private string ValidarAcessoDiagnosticoMeta(string empresa)
      {
        // sem empresa: é a config geral (master); com empresa: a função por empresa
        if (string.IsNullOrEmpty(empresa))
        {
          // A session with login set and adm either empty or "sim" passes. Example: adm "nao" is
          // refused, and so is any session with no login.
          string adm = snull(Session("adm"), "");
          if ((adm != "" && adm != "sim") || snull(Session("login"), "") == "") return "Sem permissão para a configuração geral";
          return "";
        }
        return ValidarAcessoEmpresa(empresa);
      }

      /// <summary>
      /// Checks only format and returns the first message that fails. "v23.0" and "v23" pass,
      /// "23.0" and "v23.0.1" fail. The phone number ID needs at least one digit, so an empty value
      /// fails as well.
      /// </summary>
      private static string ValidarFormatoMeta(string versao, string phoneNumberId)
      {
        if (!new Regex("^v\\d+(\\.\\d+)?$").IsMatch(versao)) return "Versão da API inválida (formato esperado: v23.0)";
        if (!new Regex("^\\d+$").IsMatch(phoneNumberId)) return "Phone Number ID inválido (apenas números)";
        return "";
      }

      /// <summary>
      /// The name must be non-empty and hold only ASCII letters and digits, so it carries no quote
      /// or path character. After that, a logged-in user is needed. Users "adm" and "master", or a
      /// session with multi equal to "true" in any case, may use any company. Anyone else may use
      /// only the company in lempresa, compared without case. Example: with lempresa "Loja1", a
      /// request for "loja1" passes and "Loja2" is refused.
      /// </summary>
      private string ValidarAcessoEmpresa(string empresa)
      {
        if (string.IsNullOrEmpty(empresa) || new Regex("[^a-zA-Z0-9]").IsMatch(empresa)) return "Empresa inválida";
        string usuario = snull(Session("login"), "");
        if (string.IsNullOrEmpty(usuario)) return "Sem permissão para consultar esta empresa";
        bool podeGerenciar = usuario == "adm" || usuario == "master" || string.Equals(snull(Session("multi"), ""), "true", System.StringComparison.OrdinalIgnoreCase);
        if (!podeGerenciar && !string.Equals(snull(Session("lempresa"), ""), empresa, System.StringComparison.OrdinalIgnoreCase))
        {
          return "Sem permissão para consultar esta empresa";
        }
        return "";
      }

      /// <summary>
      /// Missing request fields fall back to status "", the last 7 days and page 1, with a fixed
      /// page size of 20. Every failure, including a refused access check, returns the same
      /// total/registros/erro shape, so the client can always read the response the same way.
      /// </summary>
      [HttpPost]
      public ActionResult ListarRecibosWhats([FromBody] ListarRecibosWhatsInput req)
      {
        try
        {
          string empresa = req?.empresa ?? "";
          string acesso = ValidarAcessoEmpresa(empresa);
          if (acesso != "") return Json(new { total = 0, registros = new List<object>(), erro = acesso });
          int total;
          // The lambda hands grava_log to the store as its logging callback. The out parameter
          // receives the full match count, while lista holds only the requested page.
          var lista = MetaStatusStore.Listar(fconexaowhats(), empresa, req?.status ?? "", req?.dias ?? 7, req?.pagina ?? 1, 20, out total, (msgx, entradax, empx) => grava_log(msgx, entradax, empx));
          // pageSize repeats the 20 passed to Listar, so the two values must change together.
          return Json(new
          {
            total = total,
            pageSize = 20,
            registros = lista.Select(i => new
            {
              data = i.Data,
              numero = i.Numero,
              origem = i.Origem,
              tipo = i.Tipo,
              resumo = i.Resumo,
              status = i.Status,
              statusData = i.StatusData,
              erroCodigo = i.ErroCodigo,
              erroDescricao = i.ErroDescricao
            })
          });
        }
        catch (Exception ex) { grava_log("ListarRecibosWhats", ex.Message, ""); return Json(new { total = 0, registros = new List<object>(), erro = "Erro ao consultar recibos" }); }
      }
      // Decodifica o campo de integração preservando '+' literal; repete o unescape enquanto o valor mudar (até 10 vezes).
      private static string DecodeCampoIntegracao(string valor)
      {
        string atual = valor ?? "";
        // Values encoded more than once are peeled one layer per pass. Example: "%2541" becomes
        // "%41", then "A", and the third pass sees no change and stops. The limit of 10 bounds the
        // work on strange input.
        for (int i = 0; i < 10; i++)
        {
          string proximo;
          // Any exception ends decoding and keeps the last value that decoded.
          try { proximo = System.Uri.UnescapeDataString(atual); }
          catch { break; }
          if (proximo == atual) break;
          atual = proximo;
        }
        return atual;
      }

      /// <summary>
      /// Creates a company or updates an existing one, depending on whether the INSERT succeeds.
      /// Before that, it rewrites the company's module flags. When the insert succeeds, it also
      /// builds the folder tree. When the insert returns any error text, the same values are
      /// written with an UPDATE instead.
      /// </summary>
      [HttpPost()]
       public ActionResult SalvarEmpresa([FromBody] EmpresasInput SalvarEmpresa)
        { EnsureNumerosWhatsAppProvedores();
         string empresa = SalvarEmpresa.txtNomeEmpresa ?? string.Empty;if (string.IsNullOrEmpty(empresa)) return Json(new { success = false ,erromsg="Nome da empresa requerida!"});
         string width = SalvarEmpresa.width;
         string height = SalvarEmpresa.height;
         string lstgrupoe = SalvarEmpresa.lstgrupoe;
         string texto_expiracao = SalvarEmpresa.texto_expiracao;
         string data_expiracao = SalvarEmpresa.data_expiracao;
         string txtsenha = SalvarEmpresa.txtsenha;
         string txtsenhaweb= SalvarEmpresa.txtsenhaweb;
         string qtdusuarios = SalvarEmpresa.qtdusuarios;
         // HttpUtility.UrlDecode turns '+' into a space and decodes only once. The integration
         // fields use DecodeCampoIntegracao instead, which keeps '+'.
         string txtStringConexao = System.Web.HttpUtility.UrlDecode(SalvarEmpresa.txtStringConexao);
         string txtStringConexaoWeb = System.Web.HttpUtility.UrlDecode(SalvarEmpresa.txtStringConexaoWeb);
         string ativar_expiracao = SalvarEmpresa.ativar_expiracao;
         // chatgpt is always empty here, so both the insert and the update write an empty value to
         // that column.
         string chatgpt = "";
         string exigirdias = SalvarEmpresa.exigirdias;
         string whatsappInstanciaKey = SalvarEmpresa.whatsappInstanciaKey;
         string gptkey=SalvarEmpresa.gptkey;
         string antkey = SalvarEmpresa.antkey;
         string geminikey = SalvarEmpresa.geminikey;
         string deepkey = SalvarEmpresa.deepkey;
         string dddlStringConexaoUsu = SalvarEmpresa.dddlStringConexaoUsu;
         string llanguage=SalvarEmpresa.llanguage;
         string modulos_aut = SalvarEmpresa.modulos_aut;
         string tipoIntegracaoWhatsApp = DecodeCampoIntegracao(SalvarEmpresa.tipoIntegracaoWhatsApp);
         string zapiUrl = DecodeCampoIntegracao(SalvarEmpresa.zapiUrl);
         string tokenfree = SalvarEmpresa.tokenfree;
         string zapiClientToken = DecodeCampoIntegracao(SalvarEmpresa.zapiClientToken);
         string zapiInstanceId = DecodeCampoIntegracao(SalvarEmpresa.zapiInstanceId);
         string zapiInstanceToken = DecodeCampoIntegracao(SalvarEmpresa.zapiInstanceToken);
         string metaPhoneNumberId = DecodeCampoIntegracao(SalvarEmpresa.metaPhoneNumberId);
         string metaAccessToken = DecodeCampoIntegracao(SalvarEmpresa.metaAccessToken);
         string metaWebhookVerifyToken = DecodeCampoIntegracao(SalvarEmpresa.metaWebhookVerifyToken);
         // A blank API version is stored as v23.0.
         string metaApiVersion = DecodeCampoIntegracao(SalvarEmpresa.metaApiVersion); if (string.IsNullOrWhiteSpace(metaApiVersion)) metaApiVersion = "v23.0";
         string metaAppSecret = DecodeCampoIntegracao(SalvarEmpresa.metaAppSecret);
         string metaTemplateAlerta = DecodeCampoIntegracao(SalvarEmpresa.metaTemplateAlerta);
         string metaTemplateIdioma = DecodeCampoIntegracao(SalvarEmpresa.metaTemplateIdioma);
         string metaWabaId = DecodeCampoIntegracao(SalvarEmpresa.metaWabaId);
         // Number fields keep only digits. Example: "+55 (11) 9999-0000" becomes "551199990000".
         // Because no quote can remain, these three values go into the SQL without SqlTexto.
         string zapiNumeroWhatsApp = Regex.Replace(DecodeCampoIntegracao(SalvarEmpresa.zapiNumeroWhatsApp) ?? "", @"\D", "");
         string metaNumeroWhatsApp = Regex.Replace(DecodeCampoIntegracao(SalvarEmpresa.metaNumeroWhatsApp) ?? "", @"\D", "");
         string uazapiUrl = DecodeCampoIntegracao(SalvarEmpresa.uazapiUrl);
         string uazapiInstanceToken = DecodeCampoIntegracao(SalvarEmpresa.uazapiInstanceToken);
         string uazapiNumeroWhatsApp = Regex.Replace(DecodeCampoIntegracao(SalvarEmpresa.uazapiNumeroWhatsApp) ?? "", @"\D", "");
         // Both stay empty, so a new row starts without images. The UPDATE branch does not touch
         // these columns, so images sent through UploadLogo and UploadImagem are kept.
         string logotipomarca = "";
         string imagelogomarca = "";

         try
          {
           if (empresa != null)
           {
            Regex rgx = new Regex("[^a-zA-Z0-9]");
            // Same character rule as ValidarAcessoEmpresa. The name becomes both a folder name and
            // a value in the SQL below.
            if (rgx.IsMatch(empresa)) return Json(new { success = false, erromsg = "Nome da empresa somente pode conter letras e numeros, sem acentos ou espaços!" }); // outro caso invalido.
            // Non-numeric sizes skip this check and are stored as sent. A numeric width or height
            // above 90 stops the save before anything is written.
            if (Information.IsNumeric(width??string.Empty) && Convert.ToInt32(width) > 90) { ViewBag.MensagemNotificacao = msg("Tamanho máximo: 90 x 90", "alerta2"); return Json(new { success = false, erromsg = "Tamanho máximo: 90 x 90"  }); }
            if (Information.IsNumeric(height ?? string.Empty) && Convert.ToInt32(height) > 90) { ViewBag.MensagemNotificacao = msg("Tamanho máximo: 90 x 90", "alerta2"); return Json(new { success = false, erromsg = "Tamanho máximo: 90 x 90" }); }

               // All module flags of the company are cleared first, then set to 'true' only for
               // the modules listed in modulos_aut. The list therefore replaces the previous set
               // completely. Empty entries, as in "vendas,,estoque", are skipped.
               string sqlStr = "Update aplicativos set fechado='' where empresa='" + empresa + "'";string retx = rodascalar(sqlStr, fconexaoap(), "sqlite");
               string[] XX = modulos_aut.Split(',');for (int i = 0, loopTo = XX.Length - 1; i <= loopTo; i++)
               {if (XX[i] != "") {sqlStr = "Update aplicativos set fechado='true' where empresa='" + empresa + "' and modulo='" + SqlTexto(XX[i]) + "'";string ret1 = rodascalar(sqlStr, fconexaoap(), "sqlite");}}
                 ContextManager.SetValue("dtdados", null);
                  // The column list and the VALUES list must stay in the same order. campo1 to
                  // campo5 always start empty.
                  sqlStr = @"
INSERT INTO empresas (
    empresa,
    qtdusuarios,
    ativar_expiracao,
    texto_expiracao,
    data_expiracao,
    image_width,
    image_height,
    empstring,
    empsenhastring,
    empsenhastringweb,
    empstringweb,
    emptipostring,
    logotipoempresa,
    imagemempresa,
    campo1,
    campo2,
    campo3,
    campo4,
    campo5,
    gptkey,
    exigirdias,
    lstgrupoe,
    chatgpt,
    whatsappInstanciaKey,
    antkey,
    geminikey,
    tokenfree,
    tipoIntegracaoWhatsApp,
    zapiUrl,
    zapiClientToken,
    zapiInstanceId,
    zapiInstanceToken,
    language,
    metaPhoneNumberId,
    metaAccessToken,
    metaWebhookVerifyToken,
    metaApiVersion,
    metaAppSecret,
    metaTemplateAlerta,
    metaTemplateIdioma,
    metaWabaId,
    uazapiUrl,
    uazapiInstanceToken,
    zapiNumeroWhatsApp,
    metaNumeroWhatsApp,
    uazapiNumeroWhatsApp,
    deepkey
) VALUES (
    '" + empresa + @"',
    '" + SqlTexto(qtdusuarios) + @"',
    '" + SqlTexto(ativar_expiracao) + @"',
    '" + SqlTexto(texto_expiracao) + @"',
    '" + SqlTexto(data_expiracao) + @"',
    '" + SqlTexto(width) + @"',
    '" + SqlTexto(height) + @"',
    '" + SqlTexto(txtStringConexao) + @"',
    '" + SqlTexto(txtsenha) + @"',
    '" + SqlTexto(txtsenhaweb) + @"',
    '" + SqlTexto(txtStringConexaoWeb) + @"',
    '" + SqlTexto(dddlStringConexaoUsu) + @"',
    '" + logotipomarca + @"',
    '" + imagelogomarca + @"',
    '',
    '',
    '',
    '',
    '',
    '" + SqlTexto(gptkey) + @"',
    '" + SqlTexto(exigirdias) + @"',
    '" + SqlTexto(lstgrupoe) + @"',
    '" + chatgpt + @"',
    '" + SqlTexto(whatsappInstanciaKey) + @"',
    '" + SqlTexto(antkey) + @"',
    '" + SqlTexto(geminikey) + @"',
    '" + SqlTexto(tokenfree) + @"',
    '" + SqlTexto(tipoIntegracaoWhatsApp) + @"',
    '" + SqlTexto(zapiUrl) + @"',
    '" + SqlTexto(zapiClientToken) + @"',
    '" + SqlTexto(zapiInstanceId) + @"',
    '" + SqlTexto(zapiInstanceToken) + @"',
    '" + SqlTexto(llanguage) + @"',
    '" + SqlTexto(metaPhoneNumberId) + @"',
    '" + SqlTexto(metaAccessToken) + @"',
    '" + SqlTexto(metaWebhookVerifyToken) + @"',
    '" + SqlTexto(metaApiVersion) + @"',
    '" + SqlTexto(metaAppSecret) + @"',
    '" + SqlTexto(metaTemplateAlerta) + @"',
    '" + SqlTexto(metaTemplateIdioma) + @"',
    '" + SqlTexto(metaWabaId) + @"',
    '" + SqlTexto(uazapiUrl) + @"',
    '" + SqlTexto(uazapiInstanceToken) + @"',
    '" + zapiNumeroWhatsApp + @"',
    '" + metaNumeroWhatsApp + @"',
    '" + uazapiNumeroWhatsApp + @"',
    '" + SqlTexto(deepkey) + @"'
)";
                    // An empty result means a new row was created. Any error text, for example
                    // from a row that already exists, leads to the UPDATE branch.
                    string ret = rodascalar(sqlStr, fconexaoemp(), "sqlite");
                    if (ret == "")
                    {
                     // If the company folder already exists, an error is returned and no folder or
                     // file is created.
                     if (Directory.Exists(mpathr() + "/" + empresa)) { ViewBag.MensagemNotificacao = msg(traduz("Atenção, pasta da Empresa já existe, verifique caixa alta/baixa."), "erro"); return Json(new { success = false, erromsg = traduz("Atenção, pasta da Empresa já existe!")}); }
                     // The single & evaluates both sides. When no password is sent but the
                     // connection string has the #senha# placeholder, a stored empsenhastring must
                     // be read from modulos.ini, and it must decrypt to something non-empty.
                     if(txtsenha==""&Strings.InStr(txtStringConexao??string.Empty,"#senha#")>0) 
                     { string esenha= read(mpath("") + "/" + empresa + "/modulos.ini", "empsenhastring", "", null, 0, null);
                         if (decifrar(esenha) == "") return Json(new { success = false, erromsg =traduz("Senha requerida!") });
                     }
                       // The company folder is created first, then its subfolders. modulos.ini is
                       // created empty and disposed at once so its file handle is released.
                       CreateDirectory1(mpathr() + "/" + empresa);
                       CreateDirectory1(mpathr() + "/" + empresa + "/files");
                       CreateDirectory1(mpathr() + "/" + empresa + "/intranet");
                       CreateDirectory1(mpathr() + "/" + empresa + "/upload");
                       CreateDirectory1(mpathr() + "/" + empresa + "/images");
                       System.IO.File.Create(mpathr() + "/" + empresa + "/modulos.ini").Dispose();
                       CreateDirectory1(mpathr() + "/" + empresa + "/cockpit");
                       CreateDirectory1(mpathr() + "/" + empresa + "/cockpit/ini");
                       CreateDirectory1(mpathr() + "/" + empresa + "/cockpit/templates");
                       ViewBag.MensagemNotificacao = msg("Empresa criada com sucesso!", "sucesso");
                       return Json(new { success = true });
                    }
                    else
                    {
                        // The UPDATE leaves out logotipoempresa, imagemempresa and campo1 to
                        // campo5, so those columns keep their stored values.
                        string sqlStr1 = @"Update empresas set qtdusuarios='"+ SqlTexto(qtdusuarios) +"',ativar_expiracao='"+ SqlTexto(ativar_expiracao) +"',texto_expiracao='"+
                            SqlTexto(texto_expiracao) +"',data_expiracao='"+ SqlTexto(data_expiracao) +"',image_width='"+ SqlTexto(width) +"',image_height='"+ SqlTexto(height) +
                              "',language='"+ SqlTexto(llanguage) +"',empstring='"+ SqlTexto(txtStringConexao) +"'," +
                              "empsenhastring='"+ SqlTexto(txtsenha) +"',empsenhastringweb='"+ SqlTexto(txtsenhaweb) +"',empstringweb='"+ SqlTexto(txtStringConexaoWeb) +"',emptipostring='"+ SqlTexto(dddlStringConexaoUsu) +
                              "',gptkey='" + SqlTexto(gptkey) +"',antkey='"+ SqlTexto(antkey) +"',geminikey='"+ SqlTexto(geminikey) +"',exigirdias='"+ SqlTexto(exigirdias) +"',lstgrupoe='"+ SqlTexto(lstgrupoe) +"',chatgpt='"+ chatgpt +
                              "',whatsappInstanciaKey='" + SqlTexto(whatsappInstanciaKey) +"',tipoIntegracaoWhatsApp='"+ SqlTexto(tipoIntegracaoWhatsApp) +"',zapiUrl='"+ SqlTexto(zapiUrl) +
                              "',zapiClientToken='"+ SqlTexto(zapiClientToken) +"',zapiInstanceId='"+ SqlTexto(zapiInstanceId) +"',zapiInstanceToken='"+ SqlTexto(zapiInstanceToken) +
                              "',zapiNumeroWhatsApp='"+ zapiNumeroWhatsApp +"',tokenfree='"+ SqlTexto(tokenfree) +"',metaPhoneNumberId='"+ SqlTexto(metaPhoneNumberId) +"',metaAccessToken='"+ SqlTexto(metaAccessToken) +"',metaWebhookVerifyToken='"+ SqlTexto(metaWebhookVerifyToken) +"',metaApiVersion='"+ SqlTexto(metaApiVersion) +"',metaAppSecret='"+ SqlTexto(metaAppSecret) +"',metaTemplateAlerta='"+ SqlTexto(metaTemplateAlerta) +"',metaTemplateIdioma='"+ SqlTexto(metaTemplateIdioma) +"',metaWabaId='"+ SqlTexto(metaWabaId) +"',metaNumeroWhatsApp='"+ metaNumeroWhatsApp +"',uazapiUrl='"+ SqlTexto(uazapiUrl) +"',uazapiInstanceToken='"+ SqlTexto(uazapiInstanceToken) +"',uazapiNumeroWhatsApp='"+ uazapiNumeroWhatsApp +"',deepkey='"+ SqlTexto(deepkey) +"' where empresa='" + empresa + "'";
                        string ret1 = rodascalar(sqlStr1, fconexaoemp(), "sqlite");
                        // Only the text returned by rodascalar decides failure here.
                        if (ret1 != "") {return Json(new { success = false, erromsg = ret1 }); }
                        return Json(new { success = true, erromsg = traduz("Salvo com sucesso!")});
                    }
               }
           }
           catch (Exception ex) { return Json(new { success = false, erromsg = traduz("Erro ao salvar empresa, verifique permissão da pasta! "+ex.Message)}); }
         return Json(new { success = true });
        }

        /// <summary>
        /// Reads the multipart form, buffers the file from field "logotipoempresa" in memory and
        /// passes its bytes as the first argument of GravaBlobempresa, for the company named in
        /// txtNomeEmpresa. Exceptions are swallowed. The client always gets 200, even when no file
        /// was sent or the save failed.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UploadLogo()
        {
          try
          {
            var form = await HttpContext.Request.ReadFormAsync();
            var file = form.Files.GetFile("logotipoempresa");
            if (file != null)
            {
              using (var memoryStream = new MemoryStream())
              {
                await file.CopyToAsync(memoryStream);
                var dl = new DataLayerBlobs();
                string txtNomeEmpresa = form["txtNomeEmpresa"].FirstOrDefault() ?? string.Empty;
                await dl.GravaBlobempresa(memoryStream.ToArray(), fconexaoemp(), txtNomeEmpresa);
              }
            }
          }
          catch (Exception ex) {}
          return Ok();
        }
        /// <summary>
        /// Same flow as UploadLogo, but it reads field "imagemempresa" and passes the bytes as the
        /// fourth argument, with null as the first.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UploadImagem()
        {
          try
          {
            var form = await HttpContext.Request.ReadFormAsync();
            var file = form.Files.GetFile("imagemempresa");
            if (file != null)
            {
              using (var memoryStream = new MemoryStream())
              {
                await file.CopyToAsync(memoryStream);
                var dl = new DataLayerBlobs();
                string txtNomeEmpresa = form["txtNomeEmpresa"].FirstOrDefault() ?? string.Empty;
                await dl.GravaBlobempresa(null, fconexaoemp(), txtNomeEmpresa, memoryStream.ToArray());
              }
            }
          }
          catch (Exception ex) {}
          return Ok();
        }

        /// <summary>
        /// Checks that a connection can be opened. It uses the desktop string by default, or the
        /// web string when testar is "2". acha_tipoc must map the selected type to a non-empty
        /// value, and oschema returning null counts as a failure.
        /// </summary>
        [HttpPost]
        public ActionResult btntestar([FromBody] EmpresasInput SalvarEmpresa)
        { 
         string empresa = SalvarEmpresa.txtNomeEmpresa ?? string.Empty;
         string txtStringConexao = System.Web.HttpUtility.UrlDecode(SalvarEmpresa.txtStringConexao);
         if (SalvarEmpresa.testar == "2") {txtStringConexao = System.Web.HttpUtility.UrlDecode(SalvarEmpresa.txtStringConexaoWeb);}
         string dtipostring = acha_tipoc(SalvarEmpresa.dddlStringConexaoUsu??string.Empty);
         if (string.IsNullOrEmpty(txtStringConexao)||string.IsNullOrEmpty(dtipostring)) return Json(new { success = false, erromsg = traduz("Selecione um tipo de conexão e uma string de conexão válida!") });
         try
          {
            string txtsenha = SalvarEmpresa.txtsenha;
            // For the web string, everything up to the first ';' is dropped. Example: "X;Data
            // Source=a.db" becomes "Data Source=a.db". A string that starts with ';' has x equal
            // to 0 and is left unchanged.
            string stringconn = txtStringConexao;if (SalvarEmpresa.testar == "2") {int x=stringconn.IndexOf(";"); if(x>0) stringconn=stringconn.Substring(x + 1);}
            string dschema = oschema(stringconn,dtipostring);   
            if (dschema==null) return Json(new { success = false, erromsg = traduz("Erro ao abrir conexão!")});            
          }
          catch (Exception ex) { return Json(new { success = false, erromsg = traduz("Erro ao abrir conexão: "+ex.Message)});}
         return Json(new { success = true });
        }

        /// <summary>
        /// Answers every call with an empty JSON object.
        /// </summary>
        [HttpPost]
        public ActionResult testar2([FromBody] EmpresasInput SalvarEmpresa)
        { 
         string empresa = SalvarEmpresa.txtNomeEmpresa ?? string.Empty;
          {return this.Ok(new { });}
        }

        /// <summary>
        /// Copies one company under a new name. empresaOrigem, taken from duplicarempresa, is the
        /// target name, and empresaBase, taken from txtNomeEmpresa, is the source. Every row of the
        /// source in four tables is reinserted with its empresa column replaced, and then the
        /// source folder is copied to the target folder.
        /// </summary>
        [HttpPost]
        public ActionResult btnduplicar([FromBody] EmpresasInput SalvarEmpresa)
        {
          try
          {
              // Captura os dados originais enviados
              string empresaOrigem = SalvarEmpresa.duplicarempresa;
              string empresaBase = SalvarEmpresa.txtNomeEmpresa;
              // Both names become folders under mpathr(): a name that is empty, "." or ".." or holds a
              // path separator would copy from or into a folder outside the company's own.
              bool nomePastaInvalido(string nome) => string.IsNullOrWhiteSpace(nome) || nome == "." || nome == ".." || nome.IndexOfAny(new[] { '/', '\\' }) >= 0 || nome.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0;
              if (nomePastaInvalido(empresaOrigem) || nomePastaInvalido(empresaBase))
                  return Json(new { success = false, erromsg = traduz("Nome de Empresa inválido.") });
              // The position of each name matches the switch below: index 0 uses the companies
              // connection, 1 applications, 2 connections and 3 users.
              string testarcombo = "Empresas,Aplicativos,Conexoes,User";
              string[] empresaarray = testarcombo.Split(',');

              // Percorre os valores do combo para duplicar de várias tabelas da mesma empresa base
              for (int i = 0; i <= empresaarray.Length - 1; i++)
              {
                string sstring;
                switch (i) {
                  case 0:sstring = fconexaoemp();break;
                  case 1: sstring = fconexaoap(); break;
                  case 2: sstring = fconexaocon(); break;
                  case 3: sstring = fconexaou(); break;
                  default: sstring = ""; break;}
                string selem = empresaarray[i];
                string mtabela = selem;
                // The fourth entry reads and writes the table usuarios rather than User.
                if (i == 3) { mtabela = "usuarios"; }
                string mSQL = "SELECT * from "+ mtabela +" WHERE empresa='" + SqlTexto(empresaBase) + "'";
                System.Data.DataTable eResult = ExecutaSQLDataTable(mSQL, sstring, "sqlite", "", "", 0, null, "", false);
       
                if (eResult != null)
                {
                    foreach (System.Data.DataRow item in eResult.Rows)
                    {
                        List<string> colunas = new List<string>();
                        List<string> valores = new List<string>();

                        foreach (System.Data.DataColumn col in eResult.Columns)
                        {
                            colunas.Add(col.ColumnName);

                            // The column match ignores case.
                            if (col.ColumnName.ToLower() == "empresa")
                            {
                                // Troca pelo novo nome
                                valores.Add($"'{empresaOrigem.Replace("'", "''")}'");
                            }
                            else
                            {
                                // NULL stays NULL, strings and dates are quoted with doubled
                                // quotes, and booleans become 1 or 0. Numbers use the invariant
                                // culture, so 3.5 is written as 3.5 rather than 3,5 under a
                                // Portuguese culture.
                                object valor = item[col];
                                if (valor == DBNull.Value)
                                    valores.Add("NULL");
                                else if (valor is string || valor is DateTime)
                                    valores.Add($"'{valor.ToString().Replace("'", "''")}'");
                                else if (valor is bool)
                                    valores.Add((bool)valor ? "1" : "0");
                                else
                                    valores.Add(Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture));
                            }
                        }

                        // The table name is bracketed and the column names are used exactly as the
                        // source table returned them.
                        string insertSql = $"INSERT INTO [{mtabela}] ({string.Join(",", colunas)}) " + $"VALUES ({string.Join(",", valores)});";

                        // The insert result is not checked, so a row that fails does not stop the
                        // copy of the other rows or tables.
                        string ret = rodascalar(insertSql, sstring, "sqlite");
                    }
                }
              }

              //COPIAR DIRETORIO
                string fileorigem = mpathr() + "/" + empresaBase;
                string filedestino =  mpathr() + "/" + empresaOrigem;
                // The folder copy runs only after all four tables have been processed.
                CopyDirectory(fileorigem, filedestino, 0);

                return Json(new { success = true }); 
          }
          catch (Exception ex)
          {
              return Json(new { success = false, erromsg = traduz("Erro ao duplicar: ") + ex.Message });
          }
        }
        
        /// <summary>
        /// Posts an empty request to the base URL from config.ini (whatsappapiurl, decrypted and
        /// trimmed) plus /api/{vempresa}/{nome}/generate-token. Example: vempresa "loja1" and nome
        /// "painel" give base + "/api/loja1/painel/generate-token". A non-success status returns
        /// the status code and body, and a reply without a token field is an error. This endpoint
        /// answers with sucesso/erro rather than success/erromsg.
        /// </summary>
        [HttpPost]
       public async Task<ActionResult> gerartoken([FromBody] NomeDashboardInput Salvar)
        {
          string nome = Salvar.Nome ?? string.Empty;
          string url = decifrar(cread(mpathr() + "/config.ini", "whatsappapiurl", "", 0), false, false, "").Trim();
          string vempresa = Salvar.vempresa ?? string.Empty;

          var client = new HttpClient();
          // A request that passes one minute throws TaskCanceledException, which falls into the
          // general catch and is reported as "Erro inesperado".
          client.Timeout = TimeSpan.FromMinutes(1);

          string fullUrl = url + "/api/" + vempresa + "/" + nome + "/generate-token";

          try
          {
            using (var request = new HttpRequestMessage(HttpMethod.Post, fullUrl))
            using (var response = await client.SendAsync(request))
            {
              string responseBody = await response.Content.ReadAsStringAsync();

              if (!response.IsSuccessStatusCode)
              {
                return Json(new
                {
                  sucesso = false,
                  erro = "Erro ao gerar token",
                  statusCode = (int)response.StatusCode,
                  detalhe = responseBody
                });
              }

              // A body that is not a JSON object makes JObject.Parse throw, which is also reported
              // through the general catch.
              var json = JObject.Parse(responseBody);

              if (json["token"] == null)
              {
                return Json(new
                {
                  sucesso = false,
                  erro = "Token não retornado pela API",
                  detalhe = responseBody
                });
              }

              string token = json["token"].ToString();

              return Json(new
              {
                sucesso = true,
                token = token
              });
            }
          }
          catch (HttpRequestException ex)
          {
            return Json(new
            {
              sucesso = false,
              erro = "Erro de comunicação com a API WhatsApp",
              detalhe = ex.Message
            });
          }
          catch (Exception ex)
          {
            return Json(new
            {
              sucesso = false,
              erro = "Erro inesperado",
              detalhe = ex.Message
            });
          }
        }
    }
}
