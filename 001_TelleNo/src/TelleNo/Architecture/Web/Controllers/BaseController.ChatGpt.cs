/*
 * Sends a user question to the OpenAI Assistants API and turns the answer into a respIA result.
 * Small helpers for spreadsheet cells, text chunking, SQLite locks, language choice and JSON
 * flattening sit alongside it. The main method uploads the data file once and caches its file id
 * in config.ini. It then creates a thread, creates or updates an assistant whose instructions
 * depend on the file type and the question, posts the message, starts a run, polls until the run
 * completes and reads the thread messages. Text parts become HTML and plain text, and image parts
 * are saved as PNG files under wwwroot/temp/<login>. The cached file id, the cached assistant id
 * and the session key "iacumul" carry state from one call to the next.
 */
#pragma warning disable CS8603, CS0219, CS0168, CA2100, CA2000, CA2007
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;




using DocumentFormat.OpenXml.Spreadsheet;

using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


using RestSharp;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Formats.Png;

#endregion

namespace TelleNo.Architecture.Web.Controllers;

public partial class BaseController : Controller 
{

  private string GetCellValue(Cell cell, SharedStringTable? sst, string tabela)
  {
      if (cell.CellValue == null)
      {
          return "";
      }

      var value = cell.CellValue.InnerText;

      if (cell.DataType?.Value == CellValues.SharedString && sst != null)
      {
          // For shared strings the stored value is an index into the table's child elements.
          // int.Parse throws if the value is not numeric, and the index must fall inside the
          // table.
          return sst.ChildElements[int.Parse(value)].InnerText;
      }

      // Remove "R$" and non-breaking spaces
      string formattedValue = value.Replace("R$", "").Replace("\u00A0", "").Trim();

      return formattedValue;
  }

  /// <summary>
  /// Cuts text into consecutive pieces of at most maxLength characters. Only the last piece can be
  /// shorter: a 10-character text with maxLength 4 gives pieces of 4, 4 and 2. An empty text gives
  /// an empty list.
  /// </summary>
  private static List<string> ChunkText(string text, int maxLength)
  {
      List<string> chunks = new List<string>();
      for (int i = 0; i < text.Length; i += maxLength)
      {
          // Math.Min keeps the final Substring inside the string when fewer than maxLength
          // characters remain.
          chunks.Add(text.Substring(i, Math.Min(maxLength, text.Length - i)));
      }
      return chunks;
  }

  /// <summary>
  /// Runs one question through the Assistants API and returns a respIA. On success status is true
  /// and erro is false; result holds HTML text joined with &lt;br/&gt;, resultpuro holds plain text
  /// or an img tag, and resultpuroimg holds saved image names. Every failure returns a respIA with
  /// erro set and a user-facing message instead of throwing.
  /// </summary>
  public async Task<respIA> GetChatGPTResponseAsync_chatgpt(string userMessage, string login, string filepath, string arquivo, string dashid, string prompts, string calculated, string itemname, string lempresa = "", bool whats = false)
  {
    // Marks the stage reached, so the catch block can report where an exception happened. The
    // values label stages and do not follow call order.
    int posic = 0;
    try
    {
      // The API key is looked up for the company and login. It is sent as the Bearer token on
      // every request below and is part of the assistant-id cache key.
      var chatGPTApikey = fgptkey(lempresa, login);
      var fgpt10 = fgptplus(lempresa, login);
      // Sets the UI culture of the current thread, which then holds for the rest of the work on
      // that thread.
      Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
      string mens = "";
      string menspuro = "";
      string menspuroimg = "";
      // Cached file id for this file name, stored in config.ini under "<arquivo>_fileid" and
      // passed through decifrar. An empty value means the file has not been uploaded yet.
      string fileid = decifrar(cread(mpathr()+"/config.ini", arquivo + "_fileid", "", 0), false, false, "");

      // When whats is true the cached id is ignored, so the file is uploaded again if it exists
      // and calculated is not "sim".
      if (whats==true)
      {
          fileid = "";
      }

      var fileids = new List<string>();
      // Assistant ids are cached per login and API key. A login that switches keys therefore gets
      // a separate assistant entry.
      string assist_id = cread(mpathr() + "/config.ini", login + "_" + chatGPTApikey + "_assistid", "", 0);

      // caso agente
      if (filepath == mpathr() + "/ajuda")
      {
            // In the ajuda folder, fixed assistant, file and key values replace the looked-up
            // ones. Because fileid is then non-empty, no upload happens.
            assist_id = "asst_PLACEHOLDER";
            fileid = "file-PLACEHOLDER";
            chatGPTApikey = "OPENAI_API_KEY_PLACEHOLDER";
            fgpt10 = "True";
      }

      // Sets the process-wide ServicePointManager protocol to TLS 1.2 before any request is sent.
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
      var client = new RestClient();
      grava_log_whats("fileid", fileid, filepath + "/" + arquivo, "", "");

      // upar o arquivo na API da Openai
      if (string.IsNullOrEmpty(fileid) && calculated != "sim")
      {
          // The upload runs only when no file id is known and the request is not for calculated
          // fields, which use no file. Whether the file exists is logged first.
          var end = "chatgpt-arq";
          grava_log_whats(end, (System.IO.File.Exists(filepath + "/" + arquivo)).ToString(), filepath+"/"+arquivo,"","");

          if (System.IO.File.Exists(filepath + "/" + arquivo))
          {
              int bytes = 0;
              System.IO.FileInfo thisFile = new System.IO.FileInfo(filepath + "/" + arquivo);
              // The local size in bytes is kept so it can be compared with the byte count OpenAI
              // reports after the upload.
              if (thisFile.Exists) bytes = (int)thisFile.Length;

              var url = "https://api.openai.com/v1/files";

              var formData = new MultipartFormDataContent();
              grava_log("fileid4", fileid, arquivo, 0);
              using (var fileStream = new FileStream(filepath + "/" + arquivo, FileMode.Open))
              {
                  var httpClient = new HttpClient();
                  var request = new HttpRequestMessage(HttpMethod.Post, url);
                  request.Headers.Add("Authorization", "Bearer " + chatGPTApikey.ToString());
                  // Adiciona o campo de formulário e o arquivo
                  formData.Add(new StringContent("assistants"), "purpose");
                  // Multipart body with purpose "assistants" and the file under its own name. The
                  // using block keeps the stream open until SendAsync has read it.
                  formData.Add(new StreamContent(fileStream), "file", arquivo);

                  request.Content = formData;

                  // Envia a requisição
                  var httpResponse = await httpClient.SendAsync(request);
                  var response = httpResponse;

                  // Lê a resposta
                  var responseBody = await response.Content.ReadAsStringAsync();
                  string a = responseBody;
                  // Any response body containing the text "error" ends the call with a credentials
                  // message.
                  if (a.Contains("error") == true)
                  {
                      var resa = new respIA();
                      resa.result = "Ocorreu erro ao subir arquivo! Verifique suas credenciais OPENAI!";
                      resa.erro = true;
                      resa.status = false;
                      return resa;
                  }

                  // GetDataTable lists top-level properties in JSON order, so row 1 is the second
                  // property and row 4 the fifth. The file id and the reported byte count are read
                  // from those positions.
                  System.Data.DataTable respfile = GetDataTable(a);
                  if (respfile != null)
                  {
                      fileid = respfile.Rows[1][1].ToString();
                      int bytes2 = Int32.Parse(respfile.Rows[4][1].ToString());
                      // If OpenAI reports a different size than the local file, a truncation
                      // warning is returned and the id is not cached. The check is skipped when
                      // the local size is 0.
                      if (bytes > 0 && bytes2 != bytes)
                      {
                          var resb = new respIA();
                          resb.result = "ATENÇÃO: Seus dados carregados foram truncados por excesso de informações conforme modelo GPT! Reduza seu arquivo e tente novamente!";
                          resb.erro = true;
                          resb.status = false;
                          return resb;
                      }
                  }
              }
          }

          if (fileid != "")
          {
              // Writes the new id back through decifrar, so the next call for the same file name
              // skips the upload.
              cwrite(mpathr()+"/config.ini", arquivo + "_fileid", decifrar(fileid, false, false, ""), "");
          }
      }
      if (fileid != "")
      {
          // fileids holds at most one id. An empty list attaches no file to the code interpreter.
          fileids.Add(fileid);
      }

      grava_log("posic2", "", "", 0);

      string urlassist = "https://api.openai.com/v1/assistants";
      if (assist_id !="")
      {
          // With no cached assistant the POST goes to the collection URL and creates one. With a
          // cached id it goes to that assistant's URL, which updates the existing assistant.
          urlassist = "https://api.openai.com/v1/assistants/" + assist_id;
      }

      string model = "gpt-5.6-terra";
      if (prompts == null)
      {
          prompts = "";
      }

      // 5. Criar Thread (conversa)
      string thid = "";

      // Stage 5 covers thread creation. The thread starts empty, and its id is used in the
      // message, run and list URLs below.
      posic = 5;
      string uriTHREAD = "https://api.openai.com/v1/threads";

      var threaddata = new RequestData();

      var requestThread = new RestRequest(uriTHREAD, Method.Post)
          .AddHeader("Authorization", $"Bearer {chatGPTApikey}")
          .AddHeader("OpenAI-Beta", "assistants=v2")
          .AddHeader("Content-Type", "application/json");

      // Executa a requisição
      var responseThread = await client.ExecuteAsync(requestThread);

      grava_log("posic2a", "", "", 0);
      // A non-success status ends the call. The status code and body are logged, and the code is
      // returned to the user.
      if (!responseThread.IsSuccessful)
      {
          grava_log("Erro na criação do thread: ", responseThread.StatusCode.ToString(), " - "+responseThread.Content, 0);
          var resThread = new respIA();
          resThread.result = "Erro na criação do thread: " + responseThread.StatusCode;
          resThread.erro = true;
          resThread.status = false;
          return resThread;
      }
      var jsonthread = Newtonsoft.Json.Linq.JObject.Parse(responseThread.Content);
      // thid is later built into URLs as text, so later requests depend on this id being present.
      thid = jsonthread["id"]?.ToString();
      posic = 9;

      // 6. Criar Assistant adicionando instruções
      sb = "";
      // The iteracoes counter goes back to zero once it reaches five. It is incremented after each
      // read pass further down.
      if (iteracoes >= 5)
          iteracoes = 0;
      if (sb == "")
      {
          // The instruction prefix depends on the source. The ajuda folder gets the help
          // instruction and a name containing ".txt" gets the text instruction. Otherwise dashid
          // "x" means a semicolon-separated CSV, and any other non-empty name is described as
          // Excel. For example "vendas.xlsx" with dashid "12" and itemname "" gets the Excel text
          // plus the "any sheet" note.
          if (filepath != mpathr() + "/ajuda")
          {
              if (arquivo.IndexOf(".txt") == -1)
              {
                  if (dashid=="x")
                  {
                      sb = "o arquivo é csv, o delimitador é ponto e vírgula (;), a primeira linha contém os campos.";
                  } else if (arquivo != "")
                  {
                      sb = "lhe enviamos um arquivo é excel, a primeira linha contém o nome dos campos; Responda com base nele; Nao comente nada ao usuario sobre arquivo, excel, nada técnico;";
                      if (itemname == "")
                          sb += "utilize qualquer aba para obter a resposta necessária!";
                  }
              }
              else
              {
                  sb = "o arquivo é txt; Considere as instruções passadas caso existam; Leia até o final e responda completo!";
              }
          }
          else
          {
              sb = "chatgpt, leia todas linhas do arquivo antes de responder! Cada linha possui um tópico específico, localize qual lhe interessa conforme a pergunta lhe enviada. Responda somente com base nestes arquivos. Não precisa colocar a introdução e o seu passo a passo, apenas a resposta objetiva.";
          }
      }
     
      // With a file, sb gets a request for a final answer, the language from idioma(), the
      // accumulated "iacumul" context and the question. Without a file the prefix is dropped and
      // sb becomes just the question.
      if (arquivo != "")
        sb += ";Retorne somente com a resposta definitiva, completa, baseado na última pergunta;" + "" + "No idioma " + idioma() + Session("iacumul") + ": " + userMessage;
      else
          sb =   userMessage;

      // Calculated-field requests replace everything built so far with a fixed wording around the
      // question.
      if (calculated == "sim")
          sb = "calculated fields in  dashboard web Devexpress: " + userMessage + "; Troque qualquer palavra escrita devexpress por MyBI.";
      grava_log("posic2b", "", "", 0);

      posic = 6;
      // The instructions join sb with the extra prompts, with CRLF line breaks turned into
      // semicolons. The code interpreter tool gets the collected file ids.
      var data = new RequestData
      {
          model = model,
          instructions = sb + ";" + prompts.Replace("\r\n", ";"),
          tools = new[] { new { type = "code_interpreter" } },
          tool_resources = new ToolResources
          {
              code_interpreter = new TelleNo.Architecture.Web.Controllers.code_interpreter
              {
                  file_ids = fileids,  // Adiciona o file_id ao code_interpreter
              }
          },
      };
      if (calculated == "sim")
      {
          // Calculated-field requests send no tool resources, so no file is attached to the
          // assistant.
          data.tool_resources = null;
      }
      var jsonrequestdt = JsonConvert.SerializeObject(data);

      var request2 = new RestSharp.RestRequest(urlassist, RestSharp.Method.Post);
      request2.AddHeader("OpenAI-Beta", "assistants=v2");
      request2.AddHeader("Authorization", $"Bearer {chatGPTApikey}");
      request2.AddStringBody(jsonrequestdt, DataFormat.Json);
      posic = 3;

      grava_log("posic2c", model, "", 0);
      // Executa a requisição
      var response2 = await client.ExecuteAsync(request2);

      posic = 4;

      // JObject.Parse throws on empty or non-JSON content, which ends in the outer catch with
      // posic 4. An "error" property returns OpenAI's own message.
      var jsonresponse = Newtonsoft.Json.Linq.JObject.Parse(response2.Content);
      if (jsonresponse["error"] != null)
      {
          // Trata erro retornado pela OpenAI
          var res = new respIA();
          res.result = jsonresponse["error"]?["message"]?.ToString() ?? "Erro ao criar assistant.";
          res.erro = true;
          res.status = false;
          return res;
      }
      
      // Id of the assistant just created or updated. A missing id returns a retry message.
      assist_id = jsonresponse["id"]?.ToString();
                 
      if (assist_id == null || assist_id == "")
      {
          var res = new respIA();
          res.result = "Erro ao acessar, repita a operação!";
          res.status = false;
          res.erro = true;
          return res;
      }
      else
      {
          // Caches the assistant id, so later calls with the same login and key update this
          // assistant instead of creating another.
          cwrite(mpathr() + "/config.ini", login + "_" + chatGPTApikey + "_assistid", assist_id, "");

          // If the lowercased text mentions "grafico" or "gráfico" after its first character, a
          // note asking for an image file id is appended.
          if (Strings.LCase(sb).IndexOf("grafico") > 0 || Strings.LCase(sb).IndexOf("gráfico") > 0)
          {
              sb = sb + " (com ID em image file para baixarmos);";
          }

          // The user message repeats sb and the raw prompts. Unlike the instructions, CRLF is kept
          // here.
          var dados = new { role = "user", content = sb + ";" + prompts };
          grava_log("prompt", sb + ";" + prompts, arquivo, 1);

          var uriassist = "https://api.openai.com/v1/threads/" + thid + "/messages";
          request2 = new RestSharp.RestRequest(uriassist, RestSharp.Method.Post);
          request2.AddHeader("OpenAI-Beta", "assistants=v2");
          request2.AddHeader("Authorization", $"Bearer {chatGPTApikey}");
          request2.AddStringBody(JsonConvert.SerializeObject(dados), DataFormat.Json);

          var responseassist = await client.ExecuteAsync(request2);

          posic = 7;
          // Row 0 holds the first top-level property of the message response. If its text contains
          // "invalid" after position 0, the cached file id is cleared so the next call uploads the
          // file again.
          System.Data.DataTable dtassist = GetDataTable(responseassist.Content);

          if (dtassist != null)
          {
              string xres = dtassist.Rows[0][1].ToString();

              if (xres.IndexOf("invalid") > 0)
              {
                  if (xres.IndexOf("invalid") > 0)
                  {
                      string path3 = System.IO.Directory.GetCurrentDirectory() + "/../MyBI_IAdb/repositorio/" + login + "/config.ini";
                      cwrite(mpathr()+"/config.ini", arquivo + "_fileid", "", "");

                      respIA resip3 = new respIA();
                      resip3.result = "Ocorreu um erro ao processar, reenvie sua questão por favor!";
                      resip3.status = false;
                      resip3.erro = true;
                      return resip3;
                  }
              }
              else
              {

                  // Starts a run of the thread with the assistant. The first property of the
                  // response is read as the run id.
                  var uriassistrun = "https://api.openai.com/v1/threads/" + thid + "/runs";
                  var dataassist = new
                  {
                      assistant_id = assist_id
                  };

                  request2 = new RestSharp.RestRequest(uriassistrun, RestSharp.Method.Post);
                  request2.AddHeader("OpenAI-Beta", "assistants=v2");
                  request2.AddHeader("Authorization", $"Bearer {chatGPTApikey}");

                  request2.AddStringBody(JsonConvert.SerializeObject(dataassist), DataFormat.Json);

                  // Executa a requisição
                  var responseassistrun = await client.ExecuteAsync(request2);

                  posic = 8;
                  System.Data.DataTable dtassist2 = GetDataTable(responseassistrun.Content);

                  if (dtassist2 != null)
                  {
                      string runid = "";
                      runid = dtassist2.Rows[0][1].ToString();
                      // If the first property's text contains "error" after position 0, the cached
                      // assistant id is cleared so the next call creates a new one. The text is
                      // returned to the user.
                      if (runid.IndexOf("error") > 0)
                      {
                          string path3 = System.IO.Directory.GetCurrentDirectory() + "/../MyBI_IAdb/repositorio/" + login + "/config.ini";
                          cwrite(mpathr() + "/config.ini",login + "_" + chatGPTApikey + "_assistid", "", "");

                          respIA resip2 = new respIA();
                          resip2.result ="Ocorreu um erro inesperado: "+runid;
                          resip2.erro = true;
                          resip2.status = false;
                          return resip2;
                      }
                      else
                      {
                          // x counts passes of the wait loop across all outer passes and is never
                          // reset.
                          Double x = 0;
                          // At most four outer passes, each fetching the run status and then the
                          // messages. The loop stops after the first pass that reads more than one
                          // message.
                          for (int y = 0; y <= 3; y++)
                          {
                              var uriassistretr = "https://api.openai.com/v1/threads/" + thid + "/runs/"+runid;
                              request2 = new RestSharp.RestRequest(uriassistretr, RestSharp.Method.Get);
                              request2.AddHeader("OpenAI-Beta", "assistants=v2");
                              request2.AddHeader("Authorization", $"Bearer {chatGPTApikey}");

                              // Executa a requisição
                              var response3 = await client.ExecuteAsync(request2);
                              // A rate-limit text in the first status read ends the call with a
                              // plan message.
                              if (response3.Content.IndexOf("rate_limit_exceeded") > 0)
                              {
                                  var resiran = new respIA();
                                  resiran.result = "Versão free da OPENAI retornou excesso de requisições, contrate a versão PLUS.";
                                  resiran.erro = true;
                                  resiran.status = false;
                                  return resiran;
                              }

                              JObject jsonResponse = JObject.Parse(response3.Content);
                              string status = jsonResponse.SelectToken("status")?.ToString();
                              // This loop ends when the run status reads "completed". Any other
                              // final status returns an error reply.
                              while (response3.Content == null || status != "completed")
                              {
                                  // These final statuses end the call and name the status in the
                                  // reply, for example "(failed)".
                                  if (status == "failed" || status == "cancelled" || status == "expired" || status == "requires_action" || status == "incomplete")
                                  {
                                      var resst = new respIA();
                                      resst.result = "Ocorreu um erro ao processar, reenvie sua questão por favor! (" + status + ")";
                                      resst.erro = true;
                                      resst.status = false;
                                      return resst;
                                  }
                                  x++;
                                  // x / 1000000 equals its rounded value only when x is a multiple
                                  // of one million. At x = 2,000,000 that is 2 == 2 and the status
                                  // is fetched again; at x = 1,500,000 it is 1.5 against 2 and no
                                  // fetch happens. Between fetches the loop spins with no delay.
                                  if (x / 1000000 == Math.Round((double)x / (double)1000000))
                                  {
                                      
                                      response3 = await client.ExecuteAsync(request2);
                                      if (response3.Content != null && response3.Content.IndexOf("rate_limit_exceeded") > 0)
                                      {
                                          var resu1 = new respIA();
                                          resu1.result = "Você necessita adquirir mais créditos na OPENAI. Para comodidade existe uma opção recarga automática.";
                                          resu1.erro = true;
                                          resu1.status = false;
                                          return resu1;
                                      }
                                      // Refreshes status from the new response. A missing status
                                      // keeps the loop waiting.
                                      jsonresponse = JObject.Parse(response3.Content);
                                      status = jsonresponse.SelectToken("status")?.ToString();
                                  }
                              }

                              // ler resposta
                              posic = 9;
                              // GET on the messages URL lists the thread's messages with the API's
                              // default ordering.
                              request2 = new RestSharp.RestRequest(uriassist, RestSharp.Method.Get);
                              request2.AddHeader("OpenAI-Beta", "assistants=v2");
                              request2.AddHeader("Authorization", $"Bearer {chatGPTApikey}");

                              // Executa a requisição
                              var responseassistlst2 = await client.ExecuteAsync(request2);

                              if (!responseassistlst2.IsSuccessful)
                              {
                                  var rgt = new respIA();
                                  rgt.status = false;
                                  rgt.result = "Erro de retorno: " + responseassistlst2.StatusCode + ": " + responseassistlst2.ErrorMessage;
                                  rgt.erro = true;
                                  return rgt;
                              }

                              var response = JsonConvert.DeserializeObject<MyBIgpt>(responseassistlst2.Content);
                                  // try send 5 times ...
                                  for (int i = 0; (response == null || response.data == null || response.data.Count <= 1) && i <= 5; i++)
                                  {
                                      await Task.Delay(5000);
                                      var responseassistlst = await client.ExecuteAsync(request2);
                                      response = JsonConvert.DeserializeObject<MyBIgpt>(responseassistlst.Content);
                                  }

                              if (response == null || response.data == null || response.data.Count <= 1)
                              {
                                  var ros = new respIA();
                                  ros.status = false;
                                  ros.result = "Houve erro ao processar, repita a pergunta!";
                                  ros.erro = true;
                                  return ros;
                              }
                              posic = 10;
                              mens = "";
                              menspuro = "";
                              menspuroimg = "";

                              posic = 11;
                              // Messages are walked from last index to first, and their parts
                              // likewise. With the API's default newest-first order, index Count -
                              // 1 is the oldest message, the question itself, so its text is not
                              // appended.
                              for (int i = response.data.Count - 1; i >= 0; i--)
                              {
                                  for (int ic = response.data[i].content.Count - 1; ic >= 0; ic--)
                                  {
                                      if (response.data[i].content[ic].type.ToString() != "image_file")
                                      {
                                          string fatt = response.data[i].content[ic].text.value.ToString() + "<br/>";

                                          int xesp = mens.Split('\n').Length + 1;

                                          // evitar duplicidade
                                          if (i != response.data.Count - 1)
                                          {
                                              mens += fatt;
                                              menspuro += fatt + Environment.NewLine;
                                          }
                                      }
                                      else
                                      {
                                        grava_log("posic","posic 10b", "",0);
                                        // Image parts carry a file id, and the image is downloaded
                                        // from that file's content URL with the same key.
                                        string imgid = response.data[i].content[ic].image_file.file_id.ToString();


                                        if (imgid !="")
                                        {
                                            string url = $"https://api.openai.com/v1/files/" + imgid + "/content";
                                            
                                            var request3 = new HttpRequestMessage(HttpMethod.Get, url);

                                            // Adiciona os cabeçalhos
                                            request3.Headers.Add("OpenAI-Beta", "assistants=v2");
                                            request3.Headers.Authorization = new AuthenticationHeaderValue("Bearer", chatGPTApikey);

                                            using (HttpClient httpClient = new HttpClient())
                                            {
                                                httpClient.DefaultRequestHeaders.Add("OpenAI-Beta", "assistants=v2");
                                                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", chatGPTApikey);

                                                HttpResponseMessage response99 = await httpClient.SendAsync(request3);

                                                // A failed download throws here and reaches the
                                                // outer catch with posic 11.
                                                response99.EnsureSuccessStatusCode();
                                                byte[] imageBytes = await response99.Content.ReadAsByteArrayAsync();
                                                using (Image<Rgba32> image = Image.Load<Rgba32>(imageBytes))
                                                {
                                                    string caminho = mpathr() + "/wwwroot/temp/" + login;

                                                    if (!Directory.Exists(caminho))
                                                    {
                                                        CreateDirectory1(caminho);
                                                    }

                                                    string fullPath = Path.Combine(caminho, imgid+".png");
                                                    await image.SaveAsync(fullPath, new PngEncoder());
                                                    if (System.IO.File.Exists(fullPath) == true)
                                                    {
                                                        // menspuroimg collects saved names separated by
                                                        // semicolons, e.g. "a.png;b.png". menspuro is
                                                        // replaced by an img tag for the last saved image,
                                                        // so text gathered earlier is dropped from it.
                                                        if (menspuroimg != "")
                                                            menspuroimg += ";";

                                                        menspuroimg += imgid + ".png";

                                                        menspuro = $"<img src=\"/temp/"+login+"/"+imgid+".png\" style='width:98%;height:80%' />";
                                                    }

                                                }
                                               
                                            }
                                        }
                                        
                                    }
                                  }
                              }

                              // Counts completed read passes. At five the counter is reset near
                              // the top of this method.
                              iteracoes++;

                              if (response.data.Count > 1)
                                  break;
                          }
                      }
                  }
              }
          }
      }
      try
      {
        // The "iacumul" context first stores the instructions plus the reply and afterwards
        // appends each reply. It is fed back into the instructions of the next question. Failures
        // here are ignored so the answer is still returned.
        if (Session("iacumul") == "")
        {
          ContextManager.SetValue("iacumul", sb + ";" + mens);
        }
        else
        {
          ContextManager.SetValue("iacumul", Session("iacumul") + ";" + mens);
        }

      }
      catch { }

      posic = 13;
      string respdp = "";

      var resfim = new respIA();
      // perg is always empty in this result.
      resfim.perg = respdp;
      resfim.erro = false;
      resfim.status = true;
      resfim.arquivo = arquivo;
      resfim.result = mens;
      resfim.resultpuro = menspuro;
      resfim.resultpuroimg = menspuroimg;
      return resfim;

    }
    catch (Exception e)
    {
        // Logs the exception message with the stage marker. The returned respIA sets erro, and its
        // message includes posic.
        grava_log("Ocorreu erro ao processar-chatgpt",e.Message+" /posic="+posic.ToString(),"",0);
        var resa = new respIA();
        resa.result = "Erro ao executar chatgpt: " + e.Message+" /posic="+posic.ToString();
        resa.erro = true;
        return resa;
    }
  }

  /// <summary>
  /// Deletes JobExecutionLock rows whose StartedAt is more than two minutes older than SQLite's
  /// datetime('now'), which is UTC. The comparison is done on text, so StartedAt must use the same
  /// UTC "YYYY-MM-DD HH:MM:SS" form.
  /// </summary>
  public static void CleanupOldLocks(SQLiteConnection conn)
  {
    using (var cmd = conn.CreateCommand())
    {
      cmd.CommandText = @"
        DELETE FROM JobExecutionLock
        WHERE StartedAt < datetime('now', '-2 minutes');
    ";
      cmd.ExecuteNonQuery();
    }
  }

  /// <summary>
  /// busy_timeout makes this connection wait up to 5000 ms on a locked database instead of failing
  /// at once. WAL journal mode is stored in the database file and lets readers continue during a
  /// write.
  /// </summary>
  public static void SetPragmas(SQLiteConnection conn)
  {
    using (var cmd = conn.CreateCommand())
    {
      cmd.CommandText = @"
        PRAGMA busy_timeout = 5000;
        PRAGMA journal_mode = WAL;
    ";
      cmd.ExecuteNonQuery();
    }
  }


  /// <summary>
  /// Picks a language in this order: the user's "&lt;login&gt;__language" entry in modulos.ini
  /// mapped by selidioma, then the session "idioma" value, then the company "language" entry, then
  /// "pt-BR". Only the first two are stored in ContextManager. For example, an empty user entry
  /// with session "en-US" returns and stores "en-US".
  /// </summary>
  public string idioma()
  {

    // VEMOS A PRIMEIRA OPCAO ==> USUARIO
    var idioma = selidioma(Strings.Trim(read(mpathr() + "/modulos.ini", Session("login") + "__language", "", null, 0, null)));
    if (Session("idioma") != null && Session("idioma").Trim() != "" && (idioma == null || idioma.Trim() == ""))
    {
      idioma = Session("idioma");
    }
    if (idioma != null && idioma.Trim() != "")
    {
      ContextManager.SetValue("idioma", idioma);
    }
    else
    {
      // VEMOS A SEGUNDA OPCAO==> EMPRESA
      var check = Strings.Trim(read(mpath("") + "/modulos.ini", "language", "", null, 0, null));
      if (check != "" && check != null)
      {
        idioma = selidioma(check);
      }
      else
      {
        // TUDO FALHOU - DADOS  INVALIDOS - DA UM VALOR PADRAO
        idioma = "pt-BR";
      }
    }
    return idioma;
  }

  /// <summary>
  /// Flattens the top-level properties of a JSON object into Property and Value rows in document
  /// order. Nested objects and arrays become their JSON text. It never returns null: invalid or
  /// non-object JSON makes JObject.Parse throw.
  /// </summary>
  public System.Data.DataTable GetDataTable(string resultn)
  {
     
      JObject jsonObject = JObject.Parse(resultn);

      System.Data.DataTable dataTable = new System.Data.DataTable();
      dataTable.Columns.Add("Property", typeof(string));
      dataTable.Columns.Add("Value", typeof(string));

      foreach (JProperty property in jsonObject.Properties())
      {
          dataTable.Rows.Add(property.Name, property.Value.ToString());
      }

      return dataTable;
  }
}
