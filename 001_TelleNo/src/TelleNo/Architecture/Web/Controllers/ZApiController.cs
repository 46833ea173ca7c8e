/*
 * Sends text, image, audio, video and document messages to a phone number by relaying JSON POSTs
 * to a remote HTTP service configured per empresa. Each send action checks its required fields,
 * builds an anonymous payload and hands it to EnviarRequisicaoZApi with an endpoint suffix.
 * EnviarRequisicaoZApi loads the credentials through ObterConfiguracaoZApi, posts the payload with
 * a Client-Token header and wraps the remote status and body in a ZApiResult. Every outcome,
 * including validation failures and exceptions, comes back through Json(...), so callers read
 * success from the body rather than the HTTP status. TestConnection checks credentials sent by the
 * caller instead of stored ones.
 */
using System;
using System.Data;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;

namespace TelleNo.Architecture.Web.Controllers
{
  public class ZApiController : BaseController
  {
    /// <summary>
    /// Each call builds its own client from this factory and sets its own Timeout, so outgoing
    /// requests share no client state.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    public ZApiController(IHttpClientFactory httpClientFactory)
    {
      _httpClientFactory = httpClientFactory;
    }

    [HttpPost]
    public async Task<IActionResult> SendText([FromBody] ZApiSendTextRequest request)
    {
      try
      {
        // Whitespace-only values count as missing. The 400 exists only inside the JSON body; the
        // action still returns through Json(...), so the caller must check Success and StatusCode.
        if (request == null || string.IsNullOrWhiteSpace(request.Phone) || string.IsNullOrWhiteSpace(request.Message))
        {
          return Json(new ZApiResult
          {
            Success = false,
            StatusCode = 400,
            ResponseBody = "Telefone e mensagem são obrigatórios!"
          });
        }

        // The lowercase anonymous property names become the JSON keys when EnviarRequisicaoZApi
        // serializes this object with JsonConvert.
        var payload = new
        {
          phone = request.Phone,
          message = request.Message
        };

        // The endpoint string becomes the last URL segment after the instance token.
        return await EnviarRequisicaoZApi("send-text", payload);
      }
      catch (Exception ex)
      {
        // This is reached only by exceptions thrown outside EnviarRequisicaoZApi, which catches
        // its own errors and returns a ZApiResult.
        return TratarErro(ex);
      }
    }

    [HttpPost]
    public async Task<IActionResult> SendImage([FromBody] ZApiSendImageRequest request)
    {
      try
      {
        if (request == null || string.IsNullOrWhiteSpace(request.Phone) || string.IsNullOrWhiteSpace(request.Image))
        {
          return Json(new ZApiResult
          {
            Success = false,
            StatusCode = 400,
            ResponseBody = "Telefone e URL da imagem são obrigatórios!"
          });
        }

        // A null Caption is replaced with "", so the caption key is always present in the
        // serialized payload.
        var payload = new
        {
          phone = request.Phone,
          image = request.Image,
          caption = request.Caption ?? ""
        };

        // This logs before sending; EnviarRequisicaoZApi logs again with the remote status and
        // body.
        grava_log("ZApi-SendImage", $"Phone: {request.Phone}", $"Image: {request.Image}", 0);
        return await EnviarRequisicaoZApi("send-image", payload);
      }
      catch (Exception ex)
      {
        return TratarErro(ex);
      }
    }

    [HttpPost]
    public async Task<IActionResult> SendAudio([FromBody] ZApiSendAudioRequest request)
    {
      try
      {
        if (request == null || string.IsNullOrWhiteSpace(request.Phone) || string.IsNullOrWhiteSpace(request.Audio))
        {
          return Json(new ZApiResult
          {
            Success = false,
            StatusCode = 400,
            ResponseBody = "Telefone e URL do áudio são obrigatórios!"
          });
        }

        var payload = new
        {
          phone = request.Phone,
          audio = request.Audio
        };

        grava_log("ZApi-SendAudio", $"Phone: {request.Phone}", $"Audio: {request.Audio}", 0);
        return await EnviarRequisicaoZApi("send-audio", payload);
      }
      catch (Exception ex)
      {
        return TratarErro(ex);
      }
    }

    [HttpPost]
    public async Task<IActionResult> SendVideo([FromBody] ZApiSendVideoRequest request)
    {
      try
      {
        if (request == null || string.IsNullOrWhiteSpace(request.Phone) || string.IsNullOrWhiteSpace(request.Video))
        {
          return Json(new ZApiResult
          {
            Success = false,
            StatusCode = 400,
            ResponseBody = "Telefone e URL do vídeo são obrigatórios!"
          });
        }

        var payload = new
        {
          phone = request.Phone,
          video = request.Video,
          caption = request.Caption ?? ""
        };

        grava_log("ZApi-SendVideo", $"Phone: {request.Phone}", $"Video: {request.Video}", 0);
        return await EnviarRequisicaoZApi("send-video", payload);
      }
      catch (Exception ex)
      {
        return TratarErro(ex);
      }
    }

    [HttpPost]
    public async Task<IActionResult> SendDocument([FromBody] ZApiSendDocumentRequest request)
    {
      try
      {
        if (request == null || string.IsNullOrWhiteSpace(request.Phone) || string.IsNullOrWhiteSpace(request.Document))
        {
          return Json(new ZApiResult
          {
            Success = false,
            StatusCode = 400,
            ResponseBody = "Telefone e URL do documento são obrigatórios!"
          });
        }

        // ?? replaces only null, so a FileName of "" is sent as an empty string rather than
        // "documento.pdf".
        var payload = new
        {
          phone = request.Phone,
          document = request.Document,
          fileName = request.FileName ?? "documento.pdf"
        };

        grava_log("ZApi-SendDocument", $"Phone: {request.Phone}", $"Document: {request.Document}", 0);
        return await EnviarRequisicaoZApi("send-document", payload);
      }
      catch (Exception ex)
      {
        return TratarErro(ex);
      }
    }

    /// <summary>
    /// Turns an endpoint and payload into one outbound POST. It resolves the config for the current
    /// empresa, builds the URL, serializes the payload and maps the reply or any exception to a
    /// ZApiResult. It never throws to its caller.
    /// </summary>
    private async Task<IActionResult> EnviarRequisicaoZApi(string endpoint, object payload)
    {
      try
      {
        // A missing context value becomes "", and the lookup then searches for a row whose empresa
        // is empty.
        string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
        ZApiConfig zApiConfig = await ObterConfiguracaoZApi(empresa);

        // Null covers three cases: no row, a type other than "ZAPI", or a failed lookup. IsValid
        // also rejects any config that has a blank field.
        if (zApiConfig == null || !zApiConfig.IsValid)
        {
          return Json(new ZApiResult
          {
            Success = false,
            StatusCode = 400,
            ResponseBody = "Configuração Z-API não encontrada ou incompleta! Configure os dados da Z-API no menu Empresas."
          });
        }

        // For example, URL "U", id "I", token "T" and endpoint "send-text" give
        // "U/instances/I/token/T/send-text". Nothing is trimmed, so a URL ending in "/" produces a
        // double slash.
        var urlCompleta = $"{zApiConfig.ZApiUrl}/instances/{zApiConfig.ZApiInstanceId}/token/{zApiConfig.ZApiInstanceToken}/{endpoint}";
        var jsonPayload = JsonConvert.SerializeObject(payload);

        var httpClient = _httpClientFactory.CreateClient();
        // If the request exceeds 30 seconds, HttpClient throws TaskCanceledException rather than
        // HttpRequestException. The general catch below handles it and reports "Erro interno".
        httpClient.Timeout = TimeSpan.FromSeconds(30);

        var request = new HttpRequestMessage(HttpMethod.Post, urlCompleta)
        {
          Content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json")
        };
        // The header is added to this message only, not to the client's default headers.
        request.Headers.Add("Client-Token", zApiConfig.ZApiClientToken);

        var response = await httpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
        // Success follows IsSuccessStatusCode, which is true for 2xx only. A remote 404 yields
        // Success false, StatusCode 404 and the remote body passed through unchanged.
        var statusCode = (int)response.StatusCode;

        grava_log($"ZApi-{endpoint}", $"Status: {statusCode}", $"Response: {responseContent}", 0);

        return Json(new ZApiResult
        {
          Success = response.IsSuccessStatusCode,
          StatusCode = statusCode,
          ResponseBody = responseContent
        });
      }
      catch (HttpRequestException httpEx)
      {
        // Connection-level failures are reported as StatusCode 500 with an "Erro de conexão"
        // prefix. This catch must stay before the general Exception catch.
        grava_log($"ZApi-{endpoint}-HttpError", httpEx.Message, httpEx.StackTrace ?? "", 0);
        return Json(new ZApiResult
        {
          Success = false,
          StatusCode = 500,
          ResponseBody = $"Erro de conexão: {httpEx.Message}"
        });
      }
      catch (Exception ex)
      {
        grava_log($"ZApi-{endpoint}-Error", ex.Message, ex.StackTrace ?? "", 0);
        return Json(new ZApiResult
        {
          Success = false,
          StatusCode = 500,
          ResponseBody = $"Erro interno: {ex.Message}"
        });
      }
    }

    private async Task<ZApiConfig> ObterConfiguracaoZApi(string empresa)
    {
      try
      {
        // Doubling single quotes keeps the value inside the SQL string literal, so a'b becomes
        // a''b.
        string empresaSegura = (empresa ?? string.Empty).Replace("'", "''");
        string sql = $"SELECT zapiUrl, zapiInstanceId, zapiInstanceToken, zapiClientToken, tipoIntegracaoWhatsApp FROM empresas WHERE empresa = '{empresaSegura}'";
        // Only the first returned row is used when several rows match.
        DataTable dt = ExecutaSQLDataTable(sql, fconexaoemp(), "sqlite");
        
        if (dt != null && dt.Rows.Count > 0)
        {
          DataRow row = dt.Rows[0];
          string tipoIntegracao = snull(row["tipoIntegracaoWhatsApp"], "");
          
          // The comparison is exact and case-sensitive, so "zapi" or " ZAPI" returns null.
          if (tipoIntegracao == "ZAPI")
          {
            return new ZApiConfig
            {
              ZApiUrl = snull(row["zapiUrl"], ""),
              ZApiInstanceId = snull(row["zapiInstanceId"], ""),
              ZApiInstanceToken = snull(row["zapiInstanceToken"], ""),
              ZApiClientToken = snull(row["zapiClientToken"], "")
            };
          }
        }
        return null;
      }
      catch (Exception ex)
      {
        // Passes the empresa value to grava_log in its third argument, then returns null so the
        // caller reports the config as missing.
        grava_log("ZApi-ObterConfig-Error", ex.Message, empresa, 0);
        return null;
      }
    }

    /// <summary>
    /// Reports the exception message as ResponseBody with a body StatusCode of 500, the same shape
    /// the send actions use.
    /// </summary>
    private IActionResult TratarErro(Exception ex)
    {
      grava_log("ZApi-Error", ex.Message, ex.StackTrace ?? "", 0);
      return Json(new ZApiResult
      {
        Success = false,
        StatusCode = 500,
        ResponseBody = ex.Message
      });
    }

    /// <summary>
    /// Uses the four values from the request and never reads the empresas table. It answers with a
    /// different shape (success, message, response) than ZApiResult.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> TestConnection([FromBody] ZApiTestConnectionRequest request)
    {
      try
      {
        if (request == null || string.IsNullOrWhiteSpace(request.ZApiUrl) || 
            string.IsNullOrWhiteSpace(request.ZApiInstanceId) || 
            string.IsNullOrWhiteSpace(request.ZApiInstanceToken) || 
            string.IsNullOrWhiteSpace(request.ZApiClientToken))
        {
          return Json(new { success = false, message = "Todos os campos são obrigatórios!" });
        }

        var urlCompleta = $"{request.ZApiUrl}/instances/{request.ZApiInstanceId}/token/{request.ZApiInstanceToken}/status";

        var httpClient = _httpClientFactory.CreateClient();
        // This is a shorter limit than the 30 seconds used for sends. A timeout ends in the catch
        // below as "Erro: ..." along with connection errors.
        httpClient.Timeout = TimeSpan.FromSeconds(15);

        var httpRequest = new HttpRequestMessage(HttpMethod.Get, urlCompleta);
        httpRequest.Headers.Add("Client-Token", request.ZApiClientToken);

        var response = await httpClient.SendAsync(httpRequest);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
          return Json(new { success = true, message = "Conexão Z-API testada com sucesso!", response = responseContent });
        }
        else
        {
          // Interpolating HttpStatusCode prints the enum name, so a 401 reads "Erro ao conectar:
          // Unauthorized". An undefined code prints its number.
          return Json(new { success = false, message = $"Erro ao conectar: {response.StatusCode}", response = responseContent });
        }
      }
      catch (Exception ex)
      {
        return Json(new { success = false, message = $"Erro: {ex.Message}" });
      }
    }
  }

  /// <summary>
  /// The required properties default to "", so a request that omits a key still reaches the
  /// whitespace check as empty instead of null.
  /// </summary>
  public class ZApiSendTextRequest
  {
    [JsonProperty("phone")]
    public string Phone { get; set; } = string.Empty;

    [JsonProperty("message")]
    public string Message { get; set; } = string.Empty;
  }

  public class ZApiSendImageRequest
  {
    [JsonProperty("phone")]
    public string Phone { get; set; } = string.Empty;

    [JsonProperty("image")]
    public string Image { get; set; } = string.Empty;

    /// <summary>
    /// Caption has no default and may be null, which is why SendImage applies ?? "".
    /// </summary>
    [JsonProperty("caption")]
    public string Caption { get; set; }
  }

  public class ZApiSendAudioRequest
  {
    [JsonProperty("phone")]
    public string Phone { get; set; } = string.Empty;

    [JsonProperty("audio")]
    public string Audio { get; set; } = string.Empty;
  }

  public class ZApiSendVideoRequest
  {
    [JsonProperty("phone")]
    public string Phone { get; set; } = string.Empty;

    [JsonProperty("video")]
    public string Video { get; set; } = string.Empty;

    [JsonProperty("caption")]
    public string Caption { get; set; }
  }

  public class ZApiSendDocumentRequest
  {
    [JsonProperty("phone")]
    public string Phone { get; set; } = string.Empty;

    [JsonProperty("document")]
    public string Document { get; set; } = string.Empty;

    /// <summary>
    /// FileName has no default; SendDocument substitutes "documento.pdf" only when it is null.
    /// </summary>
    [JsonProperty("fileName")]
    public string FileName { get; set; }
  }

  /// <summary>
  /// Every send action and every error path returns this shape. Success and StatusCode describe
  /// either the local check or the remote reply.
  /// </summary>
  public class ZApiResult
  {
    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("statusCode")]
    public int StatusCode { get; set; }

    [JsonProperty("responseBody")]
    public string ResponseBody { get; set; }
  }

  public class ZApiTestConnectionRequest
  {
    [JsonProperty("zapiUrl")]
    public string ZApiUrl { get; set; } = string.Empty;

    [JsonProperty("zapiInstanceId")]
    public string ZApiInstanceId { get; set; } = string.Empty;

    [JsonProperty("zapiInstanceToken")]
    public string ZApiInstanceToken { get; set; } = string.Empty;

    [JsonProperty("zapiClientToken")]
    public string ZApiClientToken { get; set; } = string.Empty;
  }

  /// <summary>
  /// Built only by ObterConfiguracaoZApi, with each column read through snull and a "" second
  /// argument.
  /// </summary>
  internal class ZApiConfig
  {
    public string ZApiUrl { get; set; }
    public string ZApiInstanceId { get; set; }
    public string ZApiInstanceToken { get; set; }
    public string ZApiClientToken { get; set; }

    /// <summary>
    /// All four fields must be non-blank, so any empty column in the row makes the whole config
    /// unusable.
    /// </summary>
    public bool IsValid => 
      !string.IsNullOrWhiteSpace(ZApiUrl) && 
      !string.IsNullOrWhiteSpace(ZApiInstanceId) && 
      !string.IsNullOrWhiteSpace(ZApiInstanceToken) && 
      !string.IsNullOrWhiteSpace(ZApiClientToken);
  }
}
