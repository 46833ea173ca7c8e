/*
 * Stores admin settings and lists AI chat models. Tooltip text is kept in a plain text file.
 * Appearance, e-mail and feature settings go into a SQLite config table as key/value rows. The
 * save action pairs a "||"-separated payload by position with a comma-separated key list, and the
 * "acao" query value picks that list. ModelosIa reads the provider's API key from the same config
 * table, calls one of four per-provider listing methods and trims the result to recent chat
 * models. The remaining actions save uploaded asset files and logos, and private helpers build
 * dropdown lists that keep a stored value selected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace TelleNo.Architecture.Web.Controllers
{
  public partial class ConfiguracoesController : BaseController
  {
    /// <summary>
    /// Replaces or appends one "Campo: Texto" line in tooltips.txt by reading the whole file,
    /// rewriting matching lines and writing it all back. Example: with lines "nome: A" and "idade:
    /// B", Campo "nome" and Texto "X", the file becomes "nome: X" and "idade: B"; with Campo "cpf"
    /// it gains a third line "cpf: X".
    /// </summary>
    [HttpPost]
    public JsonResult SalvarTooltip([FromBody] TooltipModel model)
    {
      // The inner catch returns a "mensagem" property, while this outer one returns "erro", so
      // callers can get either shape on failure.
      try
      {
        try
        {
          // Both candidate paths come from the process working directory, not the web root, so
          // which file is found depends on where the app was started.
          var directoryPath = Directory.GetCurrentDirectory();
          var rootPath = Path.Combine(directoryPath, "tooltips.txt");
          var wwwrootPath = Path.Combine(directoryPath, "wwwroot", "tooltips.txt");

          // Prioridade para o da raiz, caso nao exista, usa o do wwwroot
          var filePath = System.IO.File.Exists(rootPath) ? rootPath : wwwrootPath;

          // If neither file exists, the wwwroot path is chosen and an empty line set is used, so
          // the first save creates that file with a single line.
          var lines = System.IO.File.Exists(filePath) ? System.IO.File.ReadAllLines(filePath) : new string[0];
          var found = false;

          var newLines = new List<string>();
          foreach (var line in lines)
          {
            // The ":" appended to Campo stops a key from matching a longer key that shares its
            // prefix, so "nome:" does not match "nomeX:". Every matching line is replaced, so
            // duplicate entries all receive the new text.
            if (line.Trim().StartsWith(model.Campo + ":"))
            {
              // The rewritten line uses the fixed ": " separator and loses any leading whitespace
              // the old line had.
              newLines.Add(model.Campo + ": " + model.Texto);
              found = true;
            }
            else
            {
              newLines.Add(line);
            }
          }

          if (!found)
          {
            newLines.Add(model.Campo + ": " + model.Texto);
          }

          // WriteAllLines overwrites the whole file with the rebuilt list.
          System.IO.File.WriteAllLines(filePath, newLines);
        }
        catch (Exception ex)
        {
          return Json(new { sucesso = false, mensagem = "Erro ao salvar: " + ex.Message });
        }
        return Json(new { sucesso = true });
      }
      catch (Exception ex)
      {
        return Json(new { sucesso = false, erro = ex.Message });
      }
    }


    /// <summary>
    /// Admin-only save of settings. The client posts one string whose "||"-separated segments are
    /// matched by index to the names in campos. Each pair is inserted into the config table, with
    /// an update as fallback. Any validation failure returns before the write loop begins.
    /// </summary>
    [HttpPost]
    public ActionResult SalvarAparencia([FromBody] IConfig Salvar)
    {
      if ( Session("adm") != "sim" )
      {
        return Unauthorized();
      }

      grava_log("fconexaoc", fconexaoc(), "", 1);
      // The order of names in campos is a contract with the client: segment i of the payload is
      // stored under name i, so inserting or removing a name shifts every value after it.
      var campos = "fontegrupo,aligngrupo,fontetitulo,alinhamento,themes";
      campos += ",wlogo,hlogo,title,biweb,loadingname,loadingsave,loadingtransp,nmodoa,tamletragrupo,tamletratitulo,fsizen,fsize,fname";
      campos += ",cardcolorlogin,cardcolor,cardcolormodulos,cardcolormoduloscabec,corletragrupo,corletratitulo,fundo,letra,letragrupo,txtlabellogin,txtlabelsenha,cancelarcolor,saircolor,corletratitulofo,language";
      campos += ",ModernMenuColumnCount,ModernMenuProjectAlign,ModernMenuGroupFontFamily,ModernMenuGroupTextColor,ModernMenuGroupFontSize,ModernMenuGroupTitleAlign,ModernMenuCardTitleFontSize,ModernMenuCardBackgroundColor,ModernMenuCardTextColor,url1,url2";
      campos += ",base64ImageWidth,base64ImageHeight,base64ImageDpi";


      // Checkbox-style keys are appended after the text keys, and each one stores whatever string
      // the client sends at its position.
      string check = "btransp,rdbMenuBotaoAltern,rdbMenuArvore,ocultar1w,ocultar2w,licenciado,licenciadoo,nimagem,ocultar3,ocultar1,esqueceu,backup,asenha,appsair,appsenha,ocultarBotaoWhatsApp";
      check += ",vload,alignCenter,alignright,xgrupo,boldgrupo,italicgrupo,underlinegrupo,boldtitulo,italictitulo,underlinetitulo,esquerda,alignLeft,collapse,rdbMenuModern";
      check += ",ModernMenuHideGroups,ModernMenuGroupBold,ModernMenuGroupItalic,ModernMenuGroupUnderline,ModernMenuCardTitleBold,ModernMenuCardTitleItalic,ModernMenuCardTitleUnderline,MenuGroupsStartOpen";
      campos += ","+check;

      // For acao=email the list is replaced, not extended, so only these six keys can be written.
      if ( Request.Query["acao"] == "email" )
      {
        campos = "eservidor,elogin,eporta,esenha,eassunto,ssl";
      }


      if ( Request.Query["acao"] == "funcionalidades" )
      {
        // Feature settings also replace the list. Each concatenated piece ends with a comma so
        // that names do not run together, and esqueceu and backup appear here as well as in the
        // default list.
        campos = "linkexpirar,tutorial,urlmodulos,";
        campos += "url_WS,chave_WS,chavepropria_WS,contrachave_ws,perm_query,perm_result,perm_msg,";
        campos += "perm_tipo,perm_conexao,perm_empresa,tcompartilhar,gptkey,exigirdias,antkey,geminikey,ddlTipoIntegracaoWhatsApp,zapiUrl,zapiClientToken,zapiInstanceId,zapiInstanceToken,uazapiUrl,uazapiInstanceToken,metaPhoneNumberId,metaAccessToken,metaWebhookVerifyToken,metaApiVersion,modelogpt,modeloant,modelogemini,deepkey,modelodeep,msessao,";
        campos += "mlog,laplicacao,loginsenhaadm,habilitar,somentecomcenario,nlink,psessao,liberarcaracter,";
        campos += "ealterarsenha,compartilhar,cbaceite,naurl,ativar_WS,perm_querylogin,desativaria,esqueceu,backup,df2,bcumulativo,modoside,tres,lderruba,desativarcachedashboard";
        campos += ",metaAppSecret,metaWabaId,metaTemplateAlerta,metaTemplateIdioma,esforcogpt";
      }







      grava_log("salvou1", "", "", 1);
      // A null dados becomes "", and "".Split("||") gives one empty element, so only the first key
      // receives an empty value.
      var a = campos.Split(',');
      var b = (Salvar.dados ?? "").Split("||");
      if ( Request.Query["acao"] == "funcionalidades" )
      {
        // Effort is checked only when the esforcogpt segment is non-blank. The model comes from
        // the modelogpt segment, or a built-in default when that is blank, and the effort must be
        // one of the values DashboardIaModelOptions.Efforts returns for that model.
        int indiceEsforco = Array.IndexOf(a, "esforcogpt");
        int indiceModeloOpenAI = Array.IndexOf(a, "modelogpt");

        if ( indiceEsforco >= 0 && indiceEsforco < b.Length && !string.IsNullOrWhiteSpace(b[indiceEsforco]) )
        {
          string modeloOpenAI = indiceModeloOpenAI >= 0 && indiceModeloOpenAI < b.Length
              ? b[indiceModeloOpenAI]
              : "";

          if ( string.IsNullOrWhiteSpace(modeloOpenAI) )
          {
            modeloOpenAI = "gpt-5.6-luna";
          }

          var esforcosPermitidos = DashboardIaModelOptions.Efforts(modeloOpenAI);

          if ( !esforcosPermitidos.Contains(b[indiceEsforco]) )
          {
            return Json(new { sucesso = false, mensagem = "Nível de raciocínio incompatível com o modelo OpenAI." });
          }
        }
      }
      // When segment 45 of a feature save equals "true", a termo.pdf file must already exist in
      // the upload folder under mpathr(); otherwise nothing is stored.
      if ( Request.Query["acao"] == "funcionalidades" && b.Length > 45 && b[45] == "true" && !System.IO.File.Exists(mpathr() + "/wwwroot/upload/termo.pdf") )
      {
        return Json(new { sucesso = false, mensagem = traduz("arquivo PDF de aceite requerido!") });
      }
      // Segment 35 is pushed to ContextManager under "log" before the write loop, so it takes
      // effect even if a later database write fails.
      if ( Request.Query["acao"] == "funcionalidades" && b.Length > 35 )
      {
        ContextManager.SetValue("log", b[35]);
      }

      grava_log("salvou2", "", "", 1);
      // The loop ends at the shorter of the two arrays: extra payload segments are ignored, and
      // keys with no segment keep their stored value.
      for (int i = 0, loopTo = a.Length - 1; i <= loopTo; i++)
      {
        if ( i >= b.Length )
          break;
        var ab = b[i];
        var c = "";
        // The image size settings are normalized before storage. For example, width "5000" becomes
        // "4096", "50" becomes "100", and "abc" or blank becomes "".
        if (a[i] == "base64ImageWidth")
        {
          ab = NormalizeOptionalInteger(ab, 100, 4096);
        }
        else if (a[i] == "base64ImageHeight")
        {
          ab = NormalizeOptionalInteger(ab, 100, 4096);
        }
        else if (a[i] == "base64ImageDpi")
        {
          ab = NormalizeOptionalInteger(ab, 72, 600);
        }

        // Each backup save is recorded in the operations log with the raw submitted value.
        if ( a[i] == "backup" )
        {

          grava_log_operacoes(Session("login"), "Backup automatico", "", b[i].ToString(), "");
        }

        // A blank password segment for esenha or proxyPassword is skipped, so saving a form with
        // an empty password field leaves the stored password unchanged.
        if ( !((a[i] == "proxyPassword" || a[i] == "esenha") && b[i] == "") )
        {
          // Compatibilidade: antigo nome 'ddltipoIntegracaoWhatsApp' vs novo 'ddlTipoIntegracaoWhatsApp'
          string chave = a[i] == "ddlTipoIntegracaoWhatsApp" ? "ddltipoIntegracaoWhatsApp" : a[i];
          // Single quotes are doubled so the value can sit inside a SQL string literal.
          var valorSql = ab.Replace("'", "''");
          var a1 = "Insert into config (key,value) values ('" + chave + "','" + valorSql + "')";
          // A non-empty return from rodascalar on the insert is treated as the row not being
          // inserted (for example, the key already exists), and that triggers the update below.
          c = rodascalar(a1, fconexaoc(), "sqlite");
          if ( c != "" )
          {
            var b2 = "Update config set value='" + valorSql + "' where key='" + chave + "'";
            var c1 = rodascalar(b2, fconexaoc(), "sqlite");
            // An update failure returns at once, but keys written earlier in the loop stay
            // written.
            if ( c1 != "" )
            {
              return Json(new { sucesso = false, mensagem = c1 });
            }
          }
        }
      }

      if ( Request.Query["acao"] == "funcionalidades" )
      {
        // Reloads the expiration preference so ContextManager reads the value just stored.
        ContextManager.ReloadExpirationPreference();
      }

      grava_log("salvou3", "", "", 1);
      return Json(new { sucesso = true, mensagem = traduz("Salvo com sucesso!") });
    }

    /// <summary>
    /// Returns "" for blank or non-numeric input and otherwise clamps to [minimum, maximum]. Values
    /// outside the int range fail TryParse and also become "", for example "99999999999".
    /// </summary>
    private static string NormalizeOptionalInteger(string value, int minimum, int maximum)
    {
      if (string.IsNullOrWhiteSpace(value))
      {
        return string.Empty;
      }

      if (!int.TryParse(value, out var parsed))
      {
        return string.Empty;
      }

      return Math.Clamp(parsed, minimum, maximum).ToString();
    }



    /// <summary>
    /// Admin-only. Validates the provider name, reads the matching API key from the config table,
    /// runs the provider's listing method on the thread pool and returns the model ids, plus effort
    /// options per model for OpenAI.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> ModelosIa(string provedor)
    {
      if ( Session("adm") != "sim" )
      {
        return Unauthorized();
      }

      var permitidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      {
          "openai",
          "anthropic",
          "gemini",
          "deepseek"
      };

      // A null provider becomes "" and is rejected here, which also keeps the later
      // ToLowerInvariant calls off a null value.
      if ( !permitidos.Contains(provedor ?? "") )
      {
        return BadRequest(new { erro = "Provedor de IA inválido." });
      }

      var res = ExecutaSQLDataTable("Select * from config", fconexaoc(), "sqlite");

      // With an empty config table the response holds only "modelos", with no "opcoesPorModelo"
      // property.
      if ( res == null || res.Rows.Count == 0 )
      {
        return Json(new
        {
          modelos = Array.Empty<string>()
        });
      }

      string chave;

      switch (provedor.ToLowerInvariant())
      {
        case "openai":
          chave = le_config("gptkey", res, "key", "value");
          break;

        case "anthropic":
          chave = le_config("antkey", res, "key", "value");
          break;

        case "gemini":
          chave = le_config("geminikey", res, "key", "value");
          break;

        case "deepseek":
          chave = le_config("deepkey", res, "key", "value");
          break;

        default:
          chave = string.Empty;
          break;
      }

      // Task.Run keeps the blocking HTTP calls off the request thread. The listing methods catch
      // their own exceptions, so a bad key or network error yields an empty or partial list, not
      // an error response.
      List<string> modelos = await Task.Run(() =>
      {
        switch (provedor.ToLowerInvariant())
        {
          case "openai":
            return ListAvailableModelsGPT(chave);

          case "anthropic":
            return ListAvailableModels(chave);

          case "gemini":
            return ListAvailableModelsGemini(chave);

          case "deepseek":
            return ListAvailableModelsDeep(chave);

          default:
            return new List<string>();
        }
      });



      Dictionary<string, string[]> opcoesPorModelo;
      if (provedor.Equals("openai", StringComparison.OrdinalIgnoreCase))
      {
        // ToDictionary is case-sensitive, while the OpenAI list is already deduplicated
        // case-insensitively, so no duplicate key can reach it.
        opcoesPorModelo = modelos.ToDictionary(
              id => id,
              id => DashboardIaModelOptions.Efforts(id)
          );
      }
      else
      {
        opcoesPorModelo = new Dictionary<string, string[]>();
      }

      return Json(new { modelos, opcoesPorModelo });
    }

    /// <summary>
    /// Lists Gemini models with the key passed as a query parameter and a 15-second timeout. It
    /// keeps only unique ids that support generateContent, belong to the 3.x or 2.5 lines, and are
    /// not specialized, experimental or versioned variants.
    /// </summary>
    public List<string> ListAvailableModelsGemini(string apiKey)
    {
      var retorno = new List<string>();

      if ( string.IsNullOrWhiteSpace(apiKey) )
      {
        return retorno;
      }

      try
      {
        var client = new RestClient("https://generativelanguage.googleapis.com");
        var request = new RestRequest($"/v1beta/models?key={apiKey.Trim()}", Method.Get);

        request.Timeout = TimeSpan.FromSeconds(15);

        var response = client.Execute(request);

        // A non-success status or empty body returns the empty list without throwing.
        if (!response.IsSuccessful || string.IsNullOrWhiteSpace(response.Content))
        {
          return retorno;
        }

        var content = Newtonsoft.Json.Linq.JObject.Parse(response.Content);

        if ( content["error"] != null )
        {


          // The exception is caught by this method's own catch, which returns the list collected
          // so far (empty at this point).
          throw new Exception(content["error"]?["message"]?.ToString() ?? "Erro ao consultar os modelos do Gemini.");
        }

        var models = content["models"] as Newtonsoft.Json.Linq.JArray;

        if ( models == null )
        {
          return retorno;
        }

        foreach (var item in models)
        {
          var nomeCompleto = item["name"]?.ToString()?.Trim();

          if ( string.IsNullOrWhiteSpace(nomeCompleto) )
          {
            continue;
          }

          // O endpoint retorna IDs no formato "models/gemini-3.1-pro-preview".
          // Para chamadas REST, o id esperado costuma ser apenas "gemini-3.1-pro-preview".
          var id = nomeCompleto.Replace("models/", "").Trim();
          // Matching uses a lower-case copy, while the id added to the result keeps its original
          // casing.
          var idLower = id.ToLowerInvariant();

          var supportedMethods = item["supportedGenerationMethods"] as Newtonsoft.Json.Linq.JArray;

          // A model is kept only if "generateContent" appears in its supportedGenerationMethods,
          // compared case-insensitively; a missing array excludes it.
          bool suportaConversa =
              supportedMethods != null &&
              supportedMethods.Any(method =>
                  string.Equals(method?.ToString(), "generateContent", StringComparison.OrdinalIgnoreCase));

          if ( !suportaConversa )
          {
            continue;
          }

          // Mantém somente a ÚLTIMA geração: Gemini 3.x e Gemini 2.5.
          // Isso remove Gemini 1.x, Gemini 2.0 e qualquer geração antiga retornada pela API.
          bool ehUltimaGeracao =
              idLower.StartsWith("gemini-3") ||
              idLower.StartsWith("gemini-2.5");

          if ( !ehUltimaGeracao )
          {
            continue;
          }

          // Remove modelos especializados que não funcionam bem em chat básico.
          var termosExcluidos = new[]
          {
                "image",
                "imagen",
                "tts",
                "speech",
                "audio",
                "live",
                "native-audio",
                "embedding",
                "aqa",
                "vision",
                "robotics",
                "computer-use",
                "omni",
                "veo",
                "lyria"
            };

          // Terms are matched as substrings anywhere in the id. For example,
          // "gemini-2.5-flash-image" is dropped by "image", and any id containing "live" is
          // dropped too.
          bool excluido = termosExcluidos.Any(termo => idLower.Contains(termo));

          if ( excluido )
          {
            continue;
          }

          // Remove aliases/experimentais que podem mudar de comportamento e gerar erro em produção.
          bool ehExperimental =
              idLower.Contains("-exp") ||
              idLower.Contains("experimental");

          if ( ehExperimental )
          {
            continue;
          }

          // Remove versões datadas/instáveis, terminadas em data ou em número de versão.
          // Mantém os aliases oficiais, como:
          // gemini-3.1-pro-preview
          // gemini-2.5-pro
          // gemini-2.5-flash
          bool ehVersaoDatada = System.Text.RegularExpressions.Regex.IsMatch(
              idLower,
              @"-(\d{8}|\d{4}-\d{2}-\d{2}|\d{3})$"
          );

          if ( ehVersaoDatada )
          {
            continue;
          }

          // Deduplicates case-insensitively, keeping the first spelling returned.
          if ( !retorno.Contains(id, StringComparer.OrdinalIgnoreCase) )
          {
            retorno.Add(id);
          }
        }

        // Sorts by the rank from ModelOrderGemini, then alphabetically ignoring case within equal
        // ranks.
        return retorno
            .OrderBy(ModelOrderGemini)
            .ThenBy(model => model, StringComparer.OrdinalIgnoreCase)
            .ToList();
      }
      catch
      {
        return retorno;
      }
    }

    /// <summary>
    /// Ranks Gemini ids for display, with the first matching test winning. Example:
    /// "gemini-3.1-flash-lite-preview" fails the flash test at 21 because it contains "lite", is
    /// not exactly "gemini-3.1-flash-lite", and so gets 31 from the "flash-lite" test. Ids from
    /// other lines get 100, and blank ids get 999.
    /// </summary>
    private int ModelOrderGemini(string model)
    {
      if ( string.IsNullOrWhiteSpace(model) )
      {
        return 999;
      }

      var m = model.ToLowerInvariant();

      // Última geração Gemini 3.x
      if ( m == "gemini-3.1-pro-preview" ) return 0;
      if ( m.StartsWith("gemini-3") && m.Contains("pro") ) return 10;

      if ( m == "gemini-3.5-flash" ) return 20;
      if ( m.StartsWith("gemini-3") && m.Contains("flash") && !m.Contains("lite") ) return 21;

      if ( m == "gemini-3.1-flash-lite" ) return 30;
      if ( m.StartsWith("gemini-3") && m.Contains("flash-lite") ) return 31;

      // Última geração Gemini 2.5
      if ( m == "gemini-2.5-pro" ) return 40;
      if ( m == "gemini-2.5-flash" ) return 50;
      if ( m == "gemini-2.5-flash-lite" ) return 60;
      if ( m.StartsWith("gemini-2.5") ) return 70;

      return 100;
    }
    /// <summary>
    /// Lists OpenAI models using bearer authentication and a 15-second timeout. It keeps unique ids
    /// from a prefix allow-list, then removes specialized, "nano" and date-suffixed ids, and sorts
    /// with DashboardIaModelOptions.Order.
    /// </summary>
    public static List<string> ListAvailableModelsGPT(string apiKey)
    {
      var retorno = new List<string>();

      if ( string.IsNullOrWhiteSpace(apiKey) )
      {
        return retorno;
      }

      try
      {
        var client = new RestClient("https://api.openai.com");
        var request = new RestRequest("/v1/models", Method.Get);

        request.Timeout = TimeSpan.FromSeconds(15);
        request.AddHeader("Authorization", $"Bearer {apiKey.Trim()}");

        var response = client.Execute(request);

        if (!response.IsSuccessful || string.IsNullOrWhiteSpace(response.Content))
        {
          return retorno;
        }

        var content = Newtonsoft.Json.Linq.JObject.Parse(response.Content);

        if ( content["error"] != null )
        {
          var mensagemErro =
              content["error"]?["message"]?.ToString()
              ?? "Erro ao consultar os modelos da OpenAI.";

          throw new Exception(mensagemErro);
        }

        var models = content["data"] as Newtonsoft.Json.Linq.JArray;

        if ( models == null )
        {
          return retorno;
        }

        foreach (var item in models)
        {
          var id = item["id"]?.ToString()?.Trim();

          if ( string.IsNullOrWhiteSpace(id) )
          {
            continue;
          }

          var idLower = id.ToLowerInvariant();

          // These are prefix tests, so "o3" also admits ids such as "o3-mini", and "gpt-5" admits
          // "gpt-5.1".
          bool ehUltimaGeracaoDeTexto =
              idLower == "gpt-6-astra" ||
              idLower.StartsWith("gpt-5") ||
              idLower.StartsWith("gpt-4.1") ||
              idLower.StartsWith("o3") ||
              idLower.StartsWith("o4");

          if ( !ehUltimaGeracaoDeTexto )
          {
            continue;
          }

          var termosExcluidos = new[]
          {
                "image",
                "audio",
                "realtime",
                "transcribe",
                "tts",
                "speech",
                "computer-use",
                "search",
                "moderation",
                "embedding",
                "whisper",
                "vision-preview",
                "codex",
                "instruct"
            };

          // For example, "gpt-5-codex" is dropped by "codex"; "gpt-4.1-nano" passes this step but
          // is dropped by the "nano" check below.
          bool excluido = termosExcluidos.Any(termo => idLower.Contains(termo));

          if ( excluido )
          {
            continue;
          }

          // Remove modelos ajustados/personalizados que não devem aparecer na lista oficial do Dashboard.
          bool ehModeloAjustado = idLower.StartsWith("ft:");

          if ( ehModeloAjustado )
          {
            continue;
          }

          bool ehVariante = idLower.Contains("nano");

          if ( ehVariante )
          {
            continue;
          }

          // The date-suffix test runs only for ids not already added. Unlike the Gemini filter, it
          // matches only a trailing -YYYY-MM-DD pattern.
          if ( !retorno.Contains(id, StringComparer.OrdinalIgnoreCase) )
          {
            // Remove SOMENTE snapshots datados/instáveis:
            // gpt-5-2025-08-07
            // gpt-5-mini-2025-08-07
            //
            // Mantém aliases oficiais:
            // gpt-5
            // gpt-5-mini
            // gpt-5.1
            // gpt-5.2
            // gpt-4.1
            // gpt-4.1-mini
            bool ehVersaoDatada = System.Text.RegularExpressions.Regex.IsMatch(
                idLower,
                @"-\d{4}-\d{2}-\d{2}$"
            );

            if ( ehVersaoDatada )
            {
              continue;
            }

            retorno.Add(id);
          }
        }

        // Sorts by the shared rank from DashboardIaModelOptions.Order, then alphabetically
        // ignoring case.
        return retorno
            .OrderBy(DashboardIaModelOptions.Order)
            .ThenBy(m => m, StringComparer.OrdinalIgnoreCase)
            .ToList();
      }
      catch
      {
        return retorno;
      }
    }


    /// <summary>
    /// Returns a new list on each call, so callers can add items without affecting other lists.
    /// </summary>
    private List<SelectListItem> CriarListaVazia()
    {
      return new List<SelectListItem>();
    }

    /// <summary>
    /// Builds dropdown items from model ids: it trims them, drops blanks, removes case-insensitive
    /// duplicates (the first spelling wins), sorts with the default string comparer and marks the
    /// saved value selected. Example: ["b", "A", "a"] with saved "c" becomes "c" (selected)
    /// followed by "A" and "b".
    /// </summary>
    private List<SelectListItem> CriarListaModelos(
    IEnumerable<string> modelos,
    string valorSelecionado
)
    {
      string selecionado = valorSelecionado?.Trim() ?? "";

      var lista = (modelos ?? Enumerable.Empty<string>())
          .Where(x => !string.IsNullOrWhiteSpace(x))
          .Select(x => x.Trim())
          .Distinct(StringComparer.OrdinalIgnoreCase)
          .OrderBy(x => x)
          .Select(x => new SelectListItem
          {
            Text = x,
            Value = x,
            Selected = string.Equals(x, selecionado, StringComparison.OrdinalIgnoreCase)
          })
          .ToList();

      // Se o modelo salvo no banco não estiver disponível na lista atual,
      // mantém ele como opção selecionada para não mostrar item em branco.
      if ( selecionado.Length > 0 &&
           !lista.Any(x => string.Equals(x.Value, selecionado, StringComparison.OrdinalIgnoreCase)) )
      {
        // Inserted at index 0, so the stored value shows first and selected even when the provider
        // no longer lists it.
        lista.Insert(0, new SelectListItem
        {
          Text = selecionado,
          Value = selecionado,
          Selected = true
        });
      }

      return lista;
    }
    /// <summary>
    /// Offers three fixed alignment choices. The saved value is trimmed and compared
    /// case-insensitively, and an unknown value leaves none of the three selected.
    /// </summary>
    private List<SelectListItem> CriarListaAlinhamentoMenuModerno(string valorSelecionado)
    {
      string selecionado = valorSelecionado?.Trim() ?? "";

      return new List<SelectListItem>
        {
            new SelectListItem
            {
                Value = "Esquerda",
                Text = "Esquerda",
                Selected = selecionado.Equals("Esquerda", StringComparison.OrdinalIgnoreCase)
            },
            new SelectListItem
            {
                Value = "Direita",
                Text = "Direita",
                Selected = selecionado.Equals("Direita", StringComparison.OrdinalIgnoreCase)
            },
            new SelectListItem
            {
                Value = "Centro",
                Text = "Centro",
                Selected = selecionado.Equals("Centro", StringComparison.OrdinalIgnoreCase)
            }
        };
    }

    /// <summary>
    /// Copies each font item into a new SelectListItem, so the input items are not modified.
    /// Selected is set by comparing Value case-insensitively, and a null source gives an empty
    /// list.
    /// </summary>
    private List<SelectListItem> CriarListaFontesMenuModerno(IEnumerable<SelectListItem> fontes, string valorSelecionado)
    {
      string selecionado = valorSelecionado?.Trim() ?? "";

      return (fontes ?? Enumerable.Empty<SelectListItem>())
        .Select(x => new SelectListItem
        {
          Text = x.Text,
          Value = x.Value,
          Selected = string.Equals(x.Value, selecionado, StringComparison.OrdinalIgnoreCase)
        })
        .ToList();
    }

    /// <summary>
    /// Lists DeepSeek models with bearer authentication and a 15-second timeout. It keeps unique
    /// "deepseek-v4" ids that contain none of the excluded terms, sorted by ModelOrderDeepSeek.
    /// </summary>
    public List<string> ListAvailableModelsDeep(string key)
    {
      var retorno = new List<string>();

      if ( string.IsNullOrWhiteSpace(key) )
      {
        return retorno;
      }

      try
      {
        var client = new RestClient("https://api.deepseek.com");
        var request = new RestRequest("/v1/models", Method.Get);

        request.Timeout = TimeSpan.FromSeconds(15);
        request.AddHeader("Authorization", $"Bearer {key.Trim()}");

        var response = client.Execute(request);

        if ( !response.IsSuccessful || string.IsNullOrWhiteSpace(response.Content) )
        {
          return retorno;
        }

        var content = Newtonsoft.Json.Linq.JObject.Parse(response.Content);

        if ( content["error"] != null )
        {
          throw new Exception(content["error"]?["message"]?.ToString() ?? "Erro ao consultar os modelos da DeepSeek.");
        }

        var models = content["data"] as Newtonsoft.Json.Linq.JArray;

        if ( models == null )
        {
          return retorno;
        }

        foreach (var item in models)
        {
          var id = item["id"]?.ToString()?.Trim();

          if ( string.IsNullOrWhiteSpace(id) )
          {
            continue;
          }

          var idLower = id.ToLowerInvariant();

          bool ehUltimaGeracao =
              idLower.StartsWith("deepseek-v4");

          if ( !ehUltimaGeracao )
          {
            continue;
          }

          var termosExcluidos = new[]
          {
                "embedding",
                "rerank",
                "audio",
                "image",
                "vision",
                "moderation",
                "search",
                "transcribe",
                "tts"
            };

          bool excluido = termosExcluidos.Any(termo => idLower.Contains(termo));

          if ( excluido )
          {
            continue;
          }

          if ( !retorno.Contains(id, StringComparer.OrdinalIgnoreCase) )
          {
            retorno.Add(id);
          }
        }

        return retorno
            .OrderBy(ModelOrderDeepSeek)
            .ThenBy(m => m, StringComparer.OrdinalIgnoreCase)
            .ToList();
      }
      catch
      {
        return retorno;
      }
    }

    /// <summary>
    /// Ranks "deepseek-v4-pro" first (0), then "deepseek-v4-flash" (10), then any other v4 id (20).
    /// Other ids get 100, and blank ids get 999.
    /// </summary>
    private int ModelOrderDeepSeek(string model)
    {
      if ( string.IsNullOrWhiteSpace(model) )
      {
        return 999;
      }

      var m = model.ToLowerInvariant();

      if ( m == "deepseek-v4-pro" ) return 0;
      if ( m == "deepseek-v4-flash" ) return 10;
      if ( m.StartsWith("deepseek-v4") ) return 20;

      return 100;
    }

    /// <summary>
    /// Lists Anthropic models with a version header and an x-api-key header. Unlike the other
    /// listing methods, it applies no filter, deduplication or sorting, and adds every returned id
    /// in order.
    /// </summary>
    public List<string> ListAvailableModels(string key)
    {
      var retorno = new List<string>();

      if ( string.IsNullOrEmpty(key) )
      {
        return retorno;
      }

      try
      {
        var client =
            new RestClient("https://api.anthropic.com");

        var request =
            new RestRequest("/v1/models", Method.Get);

        request.Timeout = TimeSpan.FromSeconds(15);

        request.AddHeader(
            "anthropic-version",
            "2023-06-01");

        if ( !string.IsNullOrEmpty(key) )
        {
          request.AddHeader("x-api-key", key);

          var response =
              client.Execute(request);

          // There is no success check before parsing, so an empty or non-JSON body throws, and the
          // catch below returns the list collected so far.
          var content =
              Newtonsoft.Json.Linq.JObject.Parse(
                  response.Content);

          if (content["type"]?.ToString() == "error")
          {
            throw new Exception(
                $"Erro: {content["error"]?["message"]}");
          }

          var models =
              content["data"] as
              Newtonsoft.Json.Linq.JArray;

          // If the response has no "data" array, the loop throws and the catch returns an empty
          // list.
          foreach (var item in models)
          {
            retorno.Add(
                item["id"]?.ToString());
          }


        }

        return retorno;
      }
      catch
      {
        return retorno;
      }
    }

    /// <summary>
    /// Saves the first uploaded file (up to 10 MB, with anti-forgery token) and records it as an
    /// ArquivoItem. Replies are JSON arrays of [success, message]. When mondeps is "sim" and
    /// upload_folders.json exists, the destination folder comes from that file's "selected" path;
    /// otherwise it is ArquivoItem.UploadDir.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(10 * 1024 * 1024)]
    public async Task<IActionResult> UploadAssetsMaster()
    {
      try
      {
        var files = Request.Form.Files;
        if (files == null || files.Count == 0)
          return Json(new dynamic[] { false, "Nenhum arquivo enviado" });

        var provided = Request.Form["password"].ToString() ?? "";
        var masterUploadConfigured = HasMasterUploadConfiguration();

        // Access rule: with no master password configured, an admin session is required; with one
        // configured, either the correct password or an admin session is accepted.
        if (!masterUploadConfigured && Session("adm") != "sim")
        {
          return Json(new dynamic[] { false,
            traduz("Configure a senha mestra antes de enviar arquivos")
          });
        }

        if (masterUploadConfigured && !VerifyMaster(provided) && Session("adm") != "sim")
        {
          return Json(new dynamic[] { false, "Senha mestra inválida" });
        }

        // These three calls prepare the table, the upload directory and older files before any
        // name or count is computed.
        ArquivoItem.CreateTableIfNotExists();
        ArquivoItem.EnsureUploadDir();
        MigrateLegacyUploadFiles();
        var mondeps = le_config_atual("mondeps");
        if (mondeps == "sim" && System.IO.File.Exists(Path.Combine(_env.WebRootPath, "assets", "upload_folders.json")))
        {
          string jsonFilepath = Path.Combine(_env.WebRootPath, "assets", "upload_folders.json");
          var uploadConf = JsonConvert.DeserializeObject<dynamic>(System.IO.File.ReadAllText(jsonFilepath));
          string path = (string)uploadConf.selected;
          if (path == null)
            return Json(new dynamic[] { false, "Root não definido" });

          // Strips a leading "./" or "/", so the folder chain is built relative to the web root.
          if (path.StartsWith("./"))
            path = path.Substring(2);
          if (path.StartsWith("/"))
            path = path.Substring(1);

          var uploadDir = path;
          var files_to_upload = new List<object>();
          var folder = new List<char>();

          // Inicia o loop da string usando char manualmente
          foreach (char c in uploadDir)
          {
            // Se for uma das regras, tratamos e avançamos o loop imediatamente com 'continue'
            if (c == '\\' || c == '/' || c == '.')
            {
              string limpo = new string(folder.ToArray()).Replace(" ", "").Replace("/", "").Replace(@"\", "");
              files_to_upload.Add(new { type = "folder", name = limpo });
              folder.Clear();
              continue;
            }
            // Se chegou aqui, é caractere normal; adiciona na lista temporária
            folder.Add(c);
          }

          // Tratamento para resíduos que ficaram na lista temporária
          if ( folder.Count > 0 )
          {
            string resto = new string(folder.ToArray());
            string restoLimpo = resto.Replace(" ", "").Replace("/", "").Replace(@"\", "");

            files_to_upload.Add(new { type = "folder", name = restoLimpo });
          }

          string currentPath = _env.WebRootPath;


          // Walks down from the web root, appending one segment at a time and creating each
          // missing folder, so currentPath ends at the deepest folder.
          for (int i = 0; i < files_to_upload.Count; i++)
          {
            var p = (string)(files_to_upload[i] as dynamic).name;

            currentPath = Path.Combine(currentPath, p);
            // Cria a pasta exatamente na hierarquia desejada
            if ( !Directory.Exists(currentPath) )
            {
              Directory.CreateDirectory(currentPath);
            }
          }

          var file = files[0];
          string originalName = Path.GetFileName(file.FileName);
          string safe = ArquivoItem.SanitizeName(originalName);
          string fname = ArquivoItem.NextFreeName(currentPath, safe);
          string destPath = Path.Combine(currentPath, fname);

          // The 20-file limit counts stored ArquivoItem records; in this branch the folders have
          // already been created before the limit is checked.
          int count = ArquivoItem.GetCount();
          if (count >= 20)
            return Json(new dynamic[] { false, "Limite de 20 arquivos atingido" });

          // The upload is buffered fully in memory before writing, which the 10 MB request limit
          // bounds.
          using (var ms = new MemoryStream())
          {
            await file.CopyToAsync(ms);
            ms.Position = 0;
            await System.IO.File.WriteAllBytesAsync(destPath, ms.ToArray());

            var user = Session("login");
            // Stores the original file name alongside the absolute path and the path relative to
            // the web root. UploadedBy falls back to "master" when there is no session login, as
            // with password-only uploads.
            var item = new ArquivoItem
            {
              Id = Guid.NewGuid().ToString(),
              UploadDate = DateTimeOffset.UtcNow,
              FileName = originalName,
              FilePath = destPath,
              RelativePath = Path.GetRelativePath(_env.WebRootPath, destPath),
              UploadedBy = string.IsNullOrEmpty(user) ? "master" : user
            };

            item.Save();
          }
          return Json(new dynamic[] { true, "Arquivo enviado" });
        }
        else
        {

          var file = files[0];
          string originalName = Path.GetFileName(file.FileName);
          string safe = ArquivoItem.SanitizeName(originalName);
          // Same sequence as the folder branch, but the target is the fixed ArquivoItem.UploadDir.
          string fname = ArquivoItem.NextFreeName(ArquivoItem.UploadDir, safe);
          string destPath = Path.Combine(ArquivoItem.UploadDir, fname);

          int count = ArquivoItem.GetCount();
          if (count >= 20)
            return Json(new dynamic[] { false, "Limite de 20 arquivos atingido" });

          using (var ms = new MemoryStream())
          {
            await file.CopyToAsync(ms);
            ms.Position = 0;
            await System.IO.File.WriteAllBytesAsync(destPath, ms.ToArray());

            var user = Session("login");
            var item = new ArquivoItem
            {
              Id = Guid.NewGuid().ToString(),
              UploadDate = DateTimeOffset.UtcNow,
              FileName = originalName,
              FilePath = destPath,
              RelativePath = Path.GetRelativePath(_env.WebRootPath, destPath),
              UploadedBy = string.IsNullOrEmpty(user) ? "master" : user
            };

            item.Save();
          }

          return Json(new dynamic[] { true, "Arquivo enviado" });
        }
      }
      catch (Exception ex)
      {
        // Any exception, including parse or file errors, becomes [false, message].
        return Json(new dynamic[] { false, ex.Message });
      }
    }

    /// <summary>
    /// Admin-only logo upload. It checks the extension against an image allow-list, saves the file
    /// under wwwroot/upload in the working directory with a sanitized name and a GUID, and returns
    /// the URL path.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UploadLogo()
    {
      if ( Session("adm") != "sim" )
      {
        return Unauthorized();
      }

      try
      {
        var files = Request.Form.Files;
        if (files == null || files.Count == 0)
          return Json(new { sucesso = false, erro = "Nenhum arquivo enviado" });

        var file = files[0];
        // The extension is lower-cased, so ".PNG" passes the allow-list check.
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        var allowed = new HashSet<string>
        {
          ".png",
          ".jpg",
          ".jpeg",
          ".gif",
          ".bmp",
          ".ico",
          ".svg",
          ".webp",
          ".avif"
        };
        if ( !allowed.Contains(ext) )
          return Json(new { sucesso = false, erro = "Tipo de arquivo não permitido" });

        var wwwroot = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot");
        var uploadsDir = Path.Combine(wwwroot, "upload");
        if ( !Directory.Exists(uploadsDir) )
          Directory.CreateDirectory(uploadsDir);

        var safeName = Path.GetFileNameWithoutExtension(file.FileName);
        // Every character other than a letter, digit, '-' or '_' becomes '_', and the name is then
        // cut to at most 100 characters. The replacement keeps the length unchanged, so the
        // Substring bound stays valid. Example: "logo final.png" gives the base name "logo_final".
        safeName = string.Concat(safeName.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_'))
                            .Substring(0, Math.Min(100, safeName.Length));
        // The GUID suffix gives each upload a distinct file name, so uploading the same name twice
        // does not overwrite the earlier file.
        var fileName = $"{safeName}_{Guid.NewGuid()}{ext}";
        var destPath = Path.Combine(uploadsDir, fileName);
        using (var ms = new MemoryStream())
        {
          await file.CopyToAsync(ms);
          ms.Position = 0;
          await System.IO.File.WriteAllBytesAsync(destPath, ms.ToArray());
        }
        var url = $"/upload/{fileName}";
        return Json(new { sucesso = true, url });
      }
      catch (Exception ex)
      {
        return Json(new { sucesso = false, erro = ex.Message });
      }
    }
  }
}
