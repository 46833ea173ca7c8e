/*
 * Receives WhatsApp webhook deliveries in one controller action, Index, and routes each one by
 * payload shape to the chatbot's bot method. Index first turns the body into a JSON object and
 * resolves the company key. It then tries, in order, an inbound-callback branch, a peek hook with
 * grp "P" and an aderencia text, and a legacy campaign object. The callback branch returns on its
 * own; after the other two, or after an exception any of them raises, a second block handles
 * payloads that carry a phone property: the logs command, session reset, audio transcription and
 * plain text. Before the regular bot answers a callback, a shared static collection of seen
 * messageIds drops repeated deliveries, and a bridge to an external tickets HTTP API, configured
 * through environment variables, may claim the message. The remaining helpers compare phone
 * spellings, clean and format WhatsApp text, order dashboard names from an ini file and read a
 * dashboard title from XML.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Linq;
using DevExpress.Xpo.DB;
using DevExpress.Xpo;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class envioWhats : BaseController
    {

        /// <summary>
        /// Records a webhook messageId in the shared static collection and reports whether it is
        /// new. True means process the message; false means the same id was stored earlier. TryAdd
        /// both tests for the key and inserts it, so a second call with an id already present
        /// returns false. The stamp is the UTC time of the first sighting, and the pruning step
        /// below compares against it.
        /// </summary>
        private static bool RegistrarMensagemWebhook(string messageId)
        {
            // A null, empty or whitespace id cannot be deduplicated, so it passes every time and
            // nothing is stored for it.
            if (string.IsNullOrWhiteSpace(messageId))
            {
                return true;
            }

            // Pruning only starts once 5000 ids are held, and it removes only entries stamped more
            // than 24 hours ago. If every stored id is younger, nothing is removed, and the new id
            // is still added on top.
            if (_mensagensWebhookProcessadas.Count >= 5000)
            {
                // Example: at 10:00 UTC the cutoff is 10:00 UTC of the previous day. An id stamped
                // at 09:59 that day is dropped; one stamped at 10:01 is kept.
                var expiradoEm = DateTime.UtcNow.AddHours(-24);

                foreach (var item in _mensagensWebhookProcessadas)
                {
                    if (item.Value < expiradoEm)
                    {
                        DateTime removido;
                        _mensagensWebhookProcessadas.TryRemove(item.Key, out removido);
                    }
                }
            }

            // The result of this single TryAdd call is the answer the caller uses to decide
            // whether to reply.
            return _mensagensWebhookProcessadas.TryAdd(messageId, DateTime.UtcNow);
        }

        /// <summary>
        /// Builds the spellings under which a Brazilian phone number may appear, so two numbers can
        /// be compared by intersecting their lists, as EhCanalChamadosInternos does. Entries keep
        /// insertion order without repeats. Example: "+55 (11) 98765-4321" gives 5511987654321,
        /// then 11987654321, then 1187654321 and 551187654321. The with-9 forms equal the first two
        /// and are skipped. Null or digit-free input returns an empty list.
        /// </summary>
        public static List<string> VariantesNumeroBrasil(string numero)
        {
            var variantes = new List<string>();

            // Keeps the list free of duplicates and empty strings. Contains is a linear scan,
            // which is enough for the at most six candidates built here.
            void Adiciona(string v)
            {
                if (!string.IsNullOrEmpty(v) && !variantes.Contains(v)) variantes.Add(v);
            }

            // Every non-digit is removed, so spaces, '+', parentheses, dashes and any "@domain"
            // suffix vanish. A null number is treated as "".
            var digitos = System.Text.RegularExpressions.Regex.Replace(numero ?? "", @"\D", "");
            // An input with no digits at all, such as "" or "+()-", returns the empty list, so a
            // comparison against it finds no match.
            if (digitos.Length == 0) return variantes;

            // Remove código de país (BR = 55) se presente
            var semDDI = digitos.StartsWith("55") && (digitos.Length == 12 || digitos.Length == 13)
                ? digitos.Substring(2)
                : digitos;

            // The number as received, stripped of formatting, always goes first. Only a 12- or
            // 13-digit string starting with 55 loses those two digits in semDDI. A 10- or 11-digit
            // number whose area code is 55 stays whole.
            Adiciona(digitos);
            Adiciona(semDDI);

            // Only a national number of 10 digits (area code + 8) or 11 digits (area code + 9)
            // gets the mobile ninth-digit variants. Other lengths return just the raw and
            // country-code-stripped forms. Example: "1133334444" has local "33334444", so com9
            // becomes "933334444" and sem9 stays "33334444".
            if (semDDI.Length == 10 || semDDI.Length == 11)
            {
                var ddd    = semDDI.Substring(0, 2);
                var local  = semDDI.Substring(2);

                // Versão com 9 dígitos (celular) e sem DDI
                var com9    = local.Length == 8 ? "9" + local : local;
                // Versão sem o 9 ao final (fixo) e sem DDI
                var sem9    = local.Length == 9 && local.StartsWith("9") ? local.Substring(1) : local;

                // Each variant is added both without and with 55. A stored 12/13-digit number and
                // a stored 10/11-digit number for the same line therefore share at least one
                // entry.
                Adiciona(ddd + com9);
                Adiciona("55" + ddd + com9);
                Adiciona(ddd + sem9);
                Adiciona("55" + ddd + sem9);
            }

            return variantes;
        }

        /// <summary>
        /// Single entry point for every webhook, over GET or POST. Exactly one of three shaped
        /// branches may run inside the try, and only the callback branch returns from inside it.
        /// The phone block at the end runs whenever the payload has a phone property, including
        /// after the peek or legacy branch, or after a branch threw.
        /// </summary>
        [HttpGet]
        [HttpPost]
        public async Task<IActionResult> Index([FromBody] JsonElement payload)
        {
            // The webhooks (Meta, UazAPI, WebhookWhats) hand the company and the message over as
            // lempresa/numero/mensagem; an empty body is read as an empty object.
            string numeroRepasse = Request.Query["numero"];
            // TryGetProperty throws on a JsonElement that is not an object, for example an array,
            // a string or an undefined element. So any non-object body is swapped for an empty
            // object before the many property probes below.
            if (payload.ValueKind != JsonValueKind.Object) payload = JsonSerializer.SerializeToElement(new { });
            // A numero query parameter wins over a numero body property; the body value is read
            // only when the query has none.
            if (string.IsNullOrEmpty(numeroRepasse) && payload.TryGetProperty("numero", out var numeroCorpo)) numeroRepasse = numeroCorpo.GetString();
            // When a number arrived but the payload has no phone property, PayloadDaQueryWhats
            // builds a replacement payload from it and the mensagem query value. A payload that
            // already carries phone is left as it is.
            if (!string.IsNullOrEmpty(numeroRepasse) && !payload.TryGetProperty("phone", out _))
                payload = PayloadDaQueryWhats(payload, numeroRepasse, Request.Query["mensagem"]);
            // Serialized once, only for the console trace of the incoming body.
            var json = JsonSerializer.Serialize(payload);
            Console.WriteLine($"📌 JSON bruto recebido:\n{json}");

            // Reads the token under either capitalization, trying "Token" first. A missing
            // property leaves null. GetString throws if the property exists but is neither a
            // string nor null.
            string token = payload.TryGetProperty("Token", out var tk) ? tk.GetString() :
                           payload.TryGetProperty("token", out tk) ? tk.GetString() : null;
            // Company key precedence: zsenha from config.ini comes first, then the payload token,
            // and a lempresa query value overrides both. Example: empty zsenha, token "abc" and
            // ?lempresa=xyz gives xyz.
            var lempresa = snull(cread(mpathr() + "/config.ini", "zsenha", "", 0), "");
            if (string.IsNullOrEmpty(lempresa))
            {
                lempresa = token;
            }
            if (!string.IsNullOrEmpty(Request.Query["lempresa"]))
            {
                lempresa = Request.Query["lempresa"];
            }

            // Only one of the following if / else-if branches runs. An exception in any of them is
            // handled by the catch below, and execution then continues to the phone block.
            try 
            {
                // INÍCIO DA LÓGICA DO WEBHOOK WHATSAPP
// 🟡 Inbound de mensagem recebida (texto, áudio ou imagem)
                if (payload.TryGetProperty("type", out var tipo) && tipo.GetString() == "ReceivedCallback")
                {
                    // TryGetProperty still assigns the out element when the key is absent, as a
                    // default element whose ValueKind is Undefined. That is why the log line
                    // prints the kind name instead of "true" for a missing or non-string value.
                    var temAudioDono = payload.TryGetProperty("ownerAudioUrl", out var ownerAudioUrlElement);
                    var temImagemDono = payload.TryGetProperty("ownerImageUrl", out var ownerImageUrlElement);
                    if (temAudioDono || temImagemDono)
                    {
                        grava_log_whats("Inbound sinalizou áudio=" + (ownerAudioUrlElement.ValueKind == JsonValueKind.String ? "true" : ownerAudioUrlElement.ValueKind.ToString()) +
                            "; imagem=" + (ownerImageUrlElement.ValueKind == JsonValueKind.String ? "true" : ownerImageUrlElement.ValueKind.ToString()) +
                            "; chaves=" + string.Join(",", payload.EnumerateObject().Select((System.Text.Json.JsonProperty p) => p.Name)), "", "", "", lempresa);
                    }

 // Replies go back through this server's own sendMessageText2 endpoint, built from the current
 // request's scheme and host plus the company key.
 var base_host = Request.Scheme + "://" + Request.Host;
 var URLWHAT = base_host + $"/serverws/sendMessageText2?sm_chave={lempresa}"; // envia msg

                    // GetProperty throws KeyNotFoundException when phone is missing. That jumps to
                    // the outer catch and then past the phone block, which also needs phone, so
                    // the request ends with Ok("ok").
                    var telefone = payload.GetProperty("phone").GetString();

                    var nomeUsuario = payload.GetProperty("senderName").GetString();

                    // Awaited before text extraction, transcription and the duplicate check, so it
                    // also runs for repeated deliveries of the same messageId.
                    await VerificarTelefoneNoBanco(telefone,nomeUsuario);

                    // Takes the first non-blank text among a fixed list of keys. Each fallback
                    // below acts only while mensagem is still blank.
                    var mensagem = ExtrairTextoRecebidoWhats(payload);
                    string transcricaoAudio = "";

                    // 🔸 Verifica se é um áudio
                    if (payload.TryGetProperty("audio", out var audioInfo))
                    {
                        Console.WriteLine($"📌 1 Áudio detectado.");

                        // GetProperty("url") throws if the audio object has no url, which abandons
                        // this branch through the outer catch.
                        var audioUrl = audioInfo.GetProperty("url").GetString(); // link temporário do áudio
                        Console.WriteLine($"📌 2 Áudio detectado {audioUrl}");

                        // The transcription is only logged below. It is not assigned to mensagem,
                        // so bot receives the text found by the extraction steps.
                        transcricaoAudio = await TranscreverAudio(lempresa, audioUrl);
                        Console.WriteLine($"📌 3 Áudio detectado {transcricaoAudio}");

                        grava_log_whats("Audio no texto " + transcricaoAudio,
                                       "vinda da línea " + (payload.TryGetProperty("connectedPhone", out var lin) &&
                                                            lin.ValueKind == JsonValueKind.String ? lin.GetString() : ""),
                                       telefone, "", lempresa);
                    }
                    // A top-level caption is the first fallback and is read through the same
                    // TextoDaMensagem helper as the other keys.
                    if (string.IsNullOrWhiteSpace(mensagem) && payload.TryGetProperty("caption", out var captionText))
                    {
                        mensagem = TextoDaMensagem(captionText);
                    }

                    // Botões/listas interativos (WhatsApp Business) são encapsulados sob chaves próprias.
                    if (string.IsNullOrWhiteSpace(mensagem))
                    {
                        // The interactive wrappers are tried in this order, and the first one that
                        // yields non-blank text wins.
                        foreach (var n in new[] { "buttonsMessage", "listResponseMessage", "hydratedTemplate" })
                        {
                            if (payload.TryGetProperty(n, out var c))
                            {
                                var t = TextoDaMensagem(c);
                                if (!string.IsNullOrWhiteSpace(t)) { mensagem = t; break; }
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(mensagem))
                    {
                        // Media captions are read straight as strings. A caption that is JSON null
                        // is skipped; a caption of another non-string kind makes GetString throw
                        // into the outer catch.
                        foreach (var n in new[] { "document", "video", "image" })
                        {
                            if (payload.TryGetProperty(n, out var m) && m.ValueKind == JsonValueKind.Object &&
                                m.TryGetProperty("caption", out var cap) && cap.GetString() != null)
                            { mensagem = cap.GetString(); break; }
                        }
                    }

                    // Suporte para Meta Cloud API (estrutura de payload diferente de Z-API/UZAPI)
                    if (string.IsNullOrEmpty(telefone) && payload.TryGetProperty("object", out var metaObj) && (metaObj.GetString()?.Equals("whatsapp_business_account", StringComparison.OrdinalIgnoreCase) ?? false))
                    {
                        // Reached only when phone was present but null or empty and the object
                        // field names a business account. Only the first entry, the first change
                        // and the first message are read, so a batched delivery contributes just
                        // its first message. text.body replaces mensagem only when both keys
                        // exist.
                        if (payload.TryGetProperty("entry", out var entryArr) && entryArr.ValueKind == JsonValueKind.Array && entryArr.GetArrayLength() > 0)
                        {
                            var entry0 = entryArr[0];
                            if (entry0.TryGetProperty("changes", out var changesArr) && changesArr.ValueKind == JsonValueKind.Array && changesArr.GetArrayLength() > 0)
                            {
                                var change0 = changesArr[0];
                                if (change0.TryGetProperty("value", out var valueObj) && valueObj.TryGetProperty("messages", out var messagesArr) && messagesArr.ValueKind == JsonValueKind.Array && messagesArr.GetArrayLength() > 0)
                                {
                                    var msg0 = messagesArr[0];
                                    if (msg0.TryGetProperty("from", out var fromEl))
                                    {
                                        telefone = fromEl.GetString();
                                        
                                        if (msg0.TryGetProperty("text", out var textObj) && textObj.TryGetProperty("body", out var bodyEl))
                                        {
                                            mensagem = bodyEl.GetString();
                                        }
                                    }
                                }
                            }
                        }
                    }

                    string telefoneNormalizado = System.Text.RegularExpressions.Regex.Replace(telefone ?? "", @"\D", "");
                    // Recupera o nome da instância que a mensagem chegou para depois reenviar pela mesma instância.
                    var nomeInstanceReceived = payload.TryGetProperty("instance", out var instEl) && instEl.ValueKind == System.Text.Json.JsonValueKind.String
                                                ? instEl.GetString()
                                                : "";
                    var conexaoId = BuscarConexaoWhatsappNoBanco(telefone, telefoneNormalizado);

                    // O webhook pode chegar mais de uma vez com o mesmo messageId. Sem
                    // esta trava o bot respondia várias vezes à mesma mensagem.
                    var messageIdRecebido = payload.TryGetProperty("messageId", out var mid) && mid.ValueKind == JsonValueKind.String
                                            ? mid.GetString()
                                            : null;
                    // False means this messageId was already registered, so the request ends with
                    // Ok and nothing is sent. A payload without a string messageId passes every
                    // time.
                    if (!RegistrarMensagemWebhook(messageIdRecebido))
                    {
                        grava_log_whats("Webhook ignorado: mensagem duplicada | " + (messageIdRecebido ?? ""), "", telefone ?? "", "", lempresa);
                        return Ok();
                    }

                    // The internal tickets bridge gets the first chance at the message. When it
                    // reports Handled, the regular bot below never sees this message.
                    var chamadoInternoWhats = await TentarProcessarChamadoInternoAsync(payload, telefone, mensagem, messageIdRecebido);
                    if (chamadoInternoWhats.Handled)
                    {
                        // A handled result with an empty reply sends nothing, and the request
                        // still ends at the return below.
                        if (!string.IsNullOrWhiteSpace(chamadoInternoWhats.Reply))
                        {
                            // The bridge's reply goes into the fifth argument, with an empty
                            // incoming message and the same return URL as the regular path.
                            await bot(telefone, "", "", false, chamadoInternoWhats.Reply, "", "", URLWHAT, "", "", lempresa, false, 0, "", "", null, null, 0);
                            grava_log_whats("Resposta chamado interno Whats: " + chamadoInternoWhats.Reply,
                                "messageId " + (messageIdRecebido ?? "") + (chamadoInternoWhats.OperatorAuthorized ? " | operador autorizado" : ""),
                                telefone, "", lempresa);
                        }
                        return Ok();
                    }

                    // Without a stored connection (conexaoId null), the bot gets "" for throido,
                    // null for connid and -1 for the IA flag. The incoming messageId travels along
                    // as messageIdEntrada.
                    await bot(telefone, mensagem, "", false, "", "", "", URLWHAT, telefone, "", lempresa, false, 0, "", "",
                              conexaoId != null ? conexaoId.Value.throido : "",
                              conexaoId != null ? conexaoId.Value.connid : null,
                              conexaoId != null ? conexaoId.Value.flagIA : -1,
                              codigoUsuarioWhats: 0, messageIdEntrada: messageIdRecebido);
                    // Answered: the phone/text block below would answer the same message again.
                    return Ok();
                }
                // 🔵 Chatbot Hook peek => corpo com baixo/alto_aderencia, grp, imgs[] (quando tem imagem no grupo)
                else if (payload.TryGetProperty("grp", out var grp) && grp.GetString() == "P" &&
                        (payload.TryGetProperty("baixo_aderencia", out var baixo) ||
                         payload.TryGetProperty("alto_aderencia", out var alto)))
                {
                    // corpo: telefone, chamadoId, cliente_id, conversation_uuid, instancia,
                    //        baixo_aderencia | alto_aderencia, origem, caminho, imgs:[{index,itemKey,fileName,url,mimeType}], grp:"P"
                    // sentido: webhook do N8N -> para o cliente que esta na conversa tentando inserir algo novo seja sintoma, nova tentativa de incluir algum item ou reinserir tem que ir para IA
                    var telefone  = payload.TryGetProperty("telefone", out var te)     ? te.GetString()     : "";
                    // This branch is entered only when grp is the string "P" and at least one
                    // aderencia key exists. Because || short-circuits, alto_aderencia is only
                    // probed when baixo_aderencia is absent. Absent telefone or instancia become
                    // "", while a JSON null gives null.
                    var instancia = payload.TryGetProperty("instancia", out var inst)  ? inst.GetString()   : "";

                    // cliente_id opcional (custom_name_id no peer; null/1 = comportamento legado)
                    int custId = 0;
                    // cliente_id counts only as a JSON number that fits Int32. A string "12" or a
                    // value such as 3000000000 leaves custId at 0.
                    if (payload.TryGetProperty("cliente_id", out var custEl) && custEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                        custId = custEl.TryGetInt32(out var ci) ? ci : 0;

                    // conversation_uuid opcional — quando presente, identifica exatamente qual conversa
                    // deve receber a resposta, mesmo havendo múltiplas instâncias no mesmo número/conexão.
                    string conversationUuid = null;
                    if (payload.TryGetProperty("conversation_uuid", out var cuEl2) && cuEl2.ValueKind == System.Text.Json.JsonValueKind.String)
                        conversationUuid = cuEl2.GetString();

                    // ancorar envio de imagem/arquivo do bot na instância que recebeu
                    string instWhatsIdDb = payload.TryGetProperty("instWhatsId_db", out var iwdbEl) && iwdbEl.ValueKind == System.Text.Json.JsonValueKind.String
                                           ? iwdbEl.GetString() : null;

                    // baixo_aderencia wins when both texts are present; the chosen text is the
                    // message handed to the bot.
                    var mensagem = payload.TryGetProperty("baixo_aderencia", out var mb) ? mb.GetString() : (payload.TryGetProperty("alto_aderencia", out var ma) ? ma.GetString() : "");
                    // The trace id is built from uuid|telefone|instancia|mensagem, with an empty
                    // first part when no uuid is sent. The same id tags the log line below and the
                    // bot call.
                    string traceAid = IdRastreio((payload.TryGetProperty("conversation_uuid", out var traceUuidEl) && traceUuidEl.ValueKind == JsonValueKind.String ? traceUuidEl.GetString() : "") + "|" + telefone + "|" + instancia + "|" + mensagem);
                    // The image count in the log is the imgs array length, or 0 when imgs is
                    // missing or is not an array.
                    grava_log_whats("Hook P recebido", "instancia " + instancia + " telefone " + telefone + " uuid " + (conversationUuid ?? "") + " | imgs:" + (payload.TryGetProperty("imgs", out var imgsEl) && imgsEl.ValueKind == JsonValueKind.Array ? imgsEl.GetArrayLength().ToString() : "0"), traceAid, "", lempresa);

                    var i_whats   = payload.TryGetProperty("instWhatsId_db", out var iw)
                        ? int.TryParse(iw.GetString(), out var iwv) ? iwv : 0
                        : 0;

                    // Tabela distinta: codInstanciasWhats é por (instancia, telefone, cliente_id)
                    var idRec = BuscarIdRecPorInstanciaTelefone(instancia, telefone, custId);
                    // Defaults when no record matches are throido 0, connid 0 and IA flag 1. A
                    // found record supplies throido even when BuscarConexaoPorRec returns nothing;
                    // a found connection overrides all three.
                    int throido  = idRec ?? 0;
                    int connid   = 0;
                    int flagIA   = 1;
                    if (idRec != null)
                    {
                        var conn = BuscarConexaoPorRec(idRec.Value);
                        if (conn != null)
                        {
                            throido  = conn.Value.throido;
                            connid   = conn.Value.connid;
                            flagIA   = conn.Value.flagIA;
                        }
                    }

                    // Normalize userPhone: sem '+' nem '@domain' (mesma regra do envio).
                    var telTrim = (telefone ?? "").Trim();
                    var atIdx = telTrim.IndexOf('@');
                    if (atIdx >= 0) telTrim = telTrim.Substring(0, atIdx);
                    var plusIdx = telTrim.LastIndexOf('+');
                    if (plusIdx >= 0) telTrim = telTrim.Substring(plusIdx + 1);

                    // The return URL is built the same way as in the callback branch, pointing the
                    // reply back at this host's sendMessageText2.
                    var baseHost = Request.Scheme + "://" + Request.Host;
                    var URLWHATSAPP = baseHost + $"/serverws/sendMessageText2?sm_chave={lempresa}";

                    // Normaliza a URL do portal pra sempre apontar para a base id/
                    // (ex.: se inst.url_blank_bi vier como "https://localhost:1010/id/Comercial", vira
                    // "https://localhost:1010/id/"). Necessário porque alguns fluxos guardam a URL completa
                    // do relatório em link_callback. Todos os arquivos do bundle do chatbot vivem na
                    // raiz de /id/, então qualquer sub-path é indevido.
                    var urlBi = ComumFenraVel.obtenha_url_blank_bi_chatbot(lempresa);
                    if (!string.IsNullOrEmpty(urlBi))
                    {
                        // se o valor já vem do forms/'id' (url_blank_bi_chatbot), basta um ICU ordinal-ignore-case
                        if (!urlBi.Contains("/id/", StringComparison.OrdinalIgnoreCase))
                        {
                            var semQuery = urlBi;
                            var qIdx = semQuery.IndexOfAny(new[] { '?', '#' });
                            if (qIdx >= 0) semQuery = semQuery.Substring(0, qIdx);
                            var bytes = System.Text.Encoding.UTF8.GetBytes(semQuery);
                            // This culture-aware search runs only after the ordinal check failed,
                            // so it can only match where en-US comparison treats text as equal
                            // that ordinal comparison does not. The cut keeps UTF-8 bytes up to
                            // the char index plus the length of "/id/", which is the same prefix
                            // for ASCII text.
                            var icu = System.Globalization.CultureInfo.GetCultureInfo("en-US")
                                .CompareInfo.IndexOf(semQuery, "/id/", System.Globalization.CompareOptions.IgnoreCase);
                            if (icu >= 0) urlBi = System.Text.Encoding.UTF8.GetString(bytes, 0, icu + "/id/".Length);
                            else urlBi = semQuery.TrimEnd('/') + "/id/";
                        }
                    }

                    // The log line pairs the tenant database name with the instance, and records
                    // the phone as received and the message text.
                    grava_log_whats("Bot IA (peek)", cempresa.nomedabase + ": " + instancia, telefone, mensagem, lempresa);

                    // imgs is passed on as-is, whatever its JSON kind, or as null when the key is
                    // absent.
                    var imgs = payload.TryGetProperty("imgs", out var imgsEl0) ? imgsEl0 : (System.Text.Json.JsonElement?)null;

                    // The bot gets telTrim as the target and the raw telefone separately. The
                    // aderencia text is passed twice, as the message and in the instancianome2
                    // slot. conversationUuid and traceAid tie the reply and its logs to this hook.
                    await envioWhats.bot(
                        telTrim,                                    // telefone normalizado
                        mensagem,                                   // mensagem do grp
                        "",                                         // caminho
                        false,                                      // fpadrao
                        "",                                         // fpadrao1
                        instancia,                                  // instancia chatbot (__prev__N id do tenant)
                        urlBi,                                      // url_bi
                        URLWHATSAPP,                                // url_whatsapp
                        telefone,                                   // telefoner
                        instancia,                                  // instancianome
                        lempresa,                                   // nomeempresa
                        false,                                      // ia
                        0,                                          // sitt
                        connid.ToString(),                          // sconexao
                        CacheDbConnection.obtenhaConstrBancos(lempresa), // throidv4
                        throido,                                    // throido
                        flagIA,                                     // sflagIA
                        6,                                          // codigoUsuarioWhats (6 = usuario=4)
                        mensagem,                                   // instancianome2
                        imgs,                                       // imgs (anexar como imagem)
                        conversationUuid,                           // uuid_conversa
                        traceAid                                    // rastreio do bot deste webhook
                    );

                    // Console trace only; it prints "sem" when no conversation uuid was sent.
                    Console.WriteLine($"📌 Hook peek processado: uuid={conversationUuid ?? "sem"}, inst={instancia}, tel={telTrim}");
                }
                // 🔵 Fluxo legado de campanhas vindas do WinApp: payload sem campo `type`/evento padronizado.
                //    Mantém o mesmo contrato do sistema antigo: telefone não normalizado, instância
                //    antiga/MySQL como principal e connid sempre 0.
                else if (payload.TryGetProperty("legacy_campaign", out var legacyCampaign) &&
                         legacyCampaign.ValueKind == JsonValueKind.Object)
                {
                    // A JSON null telefone becomes "" on the next line. The raw value is also kept
                    // for the record lookup below.
                    var telefoneRecebido = payload.TryGetProperty("telefone", out var telLegacy) ? telLegacy.GetString() : "";
                    var telefone = telefoneRecebido ?? "";
                    // A digits-only copy is used for the record lookup, while the unnormalized
                    // telefone is what the bot receives.
                    var telefoneNormalizado = System.Text.RegularExpressions.Regex.Replace(telefone, @"\D", "");
                    var instancia = payload.TryGetProperty("instancia", out var instLegacy) ? instLegacy.GetString() : "";
                    var mensagem = payload.TryGetProperty("mensagem", out var msgLegacy) ? msgLegacy.GetString() : "";
                    // connid is fixed at 0 for this flow; unlike the peek flow, the connection
                    // lookup below never changes it.
                    const int connid = 0;
                    // dquid is read only from a JSON string; any other kind leaves it "".
                    var dquid = payload.TryGetProperty("dquid", out var dquidEl) && dquidEl.ValueKind == JsonValueKind.String
                                ? dquidEl.GetString()
                                : "";
                    // The cliente_id rule is the same as in the peek flow: only an Int32-sized
                    // JSON number counts, and anything else gives 0.
                    int custId = 0;
                    if (payload.TryGetProperty("cliente_id", out var custEl) && custEl.ValueKind == JsonValueKind.Number)
                        custId = custEl.TryGetInt32(out var ci) ? ci : 0;

                    // Igual ao peek: ancora o envio aos arquivos na instância que recebeu a mensagem.
                    string instWhatsIdDb = payload.TryGetProperty("instWhatsId_db", out var iwdbLegacyEl) && iwdbLegacyEl.ValueKind == JsonValueKind.String
                                           ? iwdbLegacyEl.GetString() : null;

                    // Logs cliente_id and reenfileiramento as raw JSON text. For imgs and caminho
                    // it logs only the length of their raw JSON, not their content.
                    grava_log_whats("Bot campanha (WinApp) recebido telefone=" + telefone,
                        "instancia " + instancia +
                        ", cliente_id=" + (payload.TryGetProperty("cliente_id", out var cidLiteral) ? cidLiteral.GetRawText() : "") +
                        ", reenfileiramento=" + (payload.TryGetProperty("reenfileiramento", out var reenfLiteral) ? reenfLiteral.GetRawText() : "") +
                        ", imgs=" + (payload.TryGetProperty("imgs", out var imgsLiteral) ? imgsLiteral.GetRawText().Length.ToString() : "0") +
                        ", caminho=" + (payload.TryGetProperty("caminho", out var caminhoLiteral) ? caminhoLiteral.GetRawText().Length.ToString() : "0"), telefone, "", lempresa);

                    // A numeric dquid names the record directly and skips the lookup. A missing or
                    // non-numeric one falls back to the lookup by instance, digits-only phone,
                    // client id and phone as received. Example: dquid "42" gives record 42 even if
                    // the phone matches a different record.
                    int? idRecLegacy = null;
                    if (!string.IsNullOrWhiteSpace(dquid) && int.TryParse(dquid, out var idRecMatch))
                    {
                        idRecLegacy = idRecMatch;
                        grava_log_whats("Campanha WinApp resolvida por dquid REC=" + idRecMatch.ToString(), "instancia " + instancia + ", telefone " + telefone, telefone, "", lempresa);
                    }
                    else
                    {
                        idRecLegacy = BuscarIdRecPorInstanciaTelefone(instancia, telefoneNormalizado, custId, telefoneRecebido);
                    }

                    // Same defaults as the peek flow (record id or 0, IA flag 1). A found
                    // connection supplies throido and the IA flag, but not connid.
                    int throido = idRecLegacy ?? 0;
                    int flagIA  = 1;
                    if (idRecLegacy != null)
                    {
                        var conn = BuscarConexaoPorRec(idRecLegacy.Value);
                        if (conn != null)
                        {
                            throido = conn.Value.throido;
                            flagIA  = conn.Value.flagIA;
                        }
                    }

                    var baseHostLegacy  = Request.Scheme + "://" + Request.Host;
                    var URLWHATSAPPLegacy = baseHostLegacy + $"/serverws/sendMessageText2?sm_chave={lempresa}";

                    // The portal URL gets the same /id/ normalization as in the peek flow.
                    var urlBiLegacy = ComumFenraVel.obtenha_url_blank_bi_chatbot(lempresa); // padrão id/
                    if (!string.IsNullOrEmpty(urlBiLegacy))
                    {
                        // se o valor já vem do forms/'id' (url_blank_bi_chatbot), basta um ICU ordinal-ignore-case
                        if (!urlBiLegacy.Contains("/id/", StringComparison.OrdinalIgnoreCase))
                        {
                            var semQueryLegacy = urlBiLegacy;
                            var qIdxLegacy = semQueryLegacy.IndexOfAny(new[] { '?', '#' });
                            if (qIdxLegacy >= 0) semQueryLegacy = semQueryLegacy.Substring(0, qIdxLegacy);
                            var bytesLegacy = System.Text.Encoding.UTF8.GetBytes(semQueryLegacy);
                            var icuLegacy = System.Globalization.CultureInfo.GetCultureInfo("en-US")
                                .CompareInfo.IndexOf(semQueryLegacy, "/id/", System.Globalization.CompareOptions.IgnoreCase);
                            if (icuLegacy >= 0) urlBiLegacy = System.Text.Encoding.UTF8.GetString(bytesLegacy, 0, icuLegacy + "/id/".Length);
                            else urlBiLegacy = semQueryLegacy.TrimEnd('/') + "/id/";
                        }
                    }

                    // Logged under its own label so campaign runs can be told apart from peek
                    // hooks in the log.
                    grava_log_whats("Bot IA legado (campaign_v2)", cempresa.nomedabase + ": " + instancia, telefone, mensagem, lempresa);

                    var imgsLegacy = payload.TryGetProperty("imgs", out var imgsLegacyEl) ? imgsLegacyEl : (JsonElement?)null;
                    // Unlike the peek flow, the unnormalized phone fills both phone slots, no
                    // conversation uuid or trace id is sent, and instWhatsIdDb is passed as the
                    // last argument.
                    await envioWhats.bot(
                        telefone,
                        mensagem,
                        "",
                        false,
                        "",
                        instancia,          // Recebido do WinApp
                        urlBiLegacy,
                        URLWHATSAPPLegacy,
                        telefone,
                        instancia,          // Recebido do WinApp
                        lempresa,
                        false,
                        0,
                        connid.ToString(),
                        CacheDbConnection.obtenhaConstrBancos(lempresa),
                        throido,
                        flagIA,
                        6,
                        mensagem,
                        imgsLegacy,         // imgs
                        null,               // uuIdConversa
                        0,                  // traceComuni
                        "",                 // traceAid
                        "",                 // comunix
                        "",                 // comunib
                        "",                 // comunibmax
                        0,                  // bank
                        0,                  // tpBank
                        "",                 // fuso
                        instWhatsIdDb       // instWhatsId_db
                    );
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is printed. Control falls through to the phone block,
                // so a payload whose branch failed can still be answered there if it carries
                // phone.
                Console.WriteLine("❌ Erro capturado: " + ex.Message);
            }

            // The message text is taken from text when it is a string, or from text.message when
            // text is an object; otherwise it is "".
            if (payload.TryGetProperty("phone", out var phoneElem))
            {
                var phone   = phoneElem.GetString();
                var message = !payload.TryGetProperty("text", out var body) ? "" :
                              body.ValueKind == JsonValueKind.String ? body.GetString() :
                              body.ValueKind == JsonValueKind.Object && body.TryGetProperty("message", out var msg) ? msg.GetString() : "";

                // Adds 55 unless the number already starts with it: "11987654321" becomes
                // "5511987654321". This runs before the '@' suffix is split off, so telefone keeps
                // any suffix, and a null phone gives "55".
                var telefone = (phone ?? "").StartsWith("55") ? phone : "55" + phone;

                // An @lid identifier ends the request here, before the suffix stripping below
                // could shorten it.
                if (phone?.Contains("@lid") == true)
                {
                    Console.WriteLine($"📌 LID detectado: {phone}");
                    grava_log_whats("LID recebido: " + phone, "", telefone, "", lempresa);
                    return Ok();  // evita remover o "@lid"
                }

                // Removendo sufixos do WhatsApp (@s.whatsapp.net, @c.us, @lid)
                if (phone?.Contains("@") == true)
                {
                    // Only the part before the first '@' is kept in phone; telefone built above
                    // keeps its original form.
                    phone = phone.Split('@')[0];
                }

                // "logs" in any letter case fetches the logs for telefone and records them. A
                // non-success status throws at EnsureSuccessStatusCode, and because this code sits
                // outside the try, the exception leaves Index.
                if (!string.IsNullOrEmpty(message) && message.ToLower() == "logs")
                {
                    string url = "https://whats.example/get-logs?telefone=" + telefone;
                    using var httpClient = new HttpClient();
                    HttpResponseMessage response = await httpClient.GetAsync(url);
                    response.EnsureSuccessStatusCode();
                    string jsonResponse = await response.Content.ReadAsStringAsync();

                    grava_log_whats("Logs", "Recebida Mensagem: " + message, telefone, jsonResponse, lempresa);
                    return Ok();
                }

                // Detecção de reset/limpeza de sessão do usuário.
                // Qualquer um destes comandos zera o fio da conversa: contador de retries
                // do card interativo (mychecklist_retry_count) e qualquer escolha pendente
                // (mychecklist_escolhaPendente). Sem isso, o usuário ficaria preso em loop
                // entre o card e o texto livre do bot.
                bool ehReset = !string.IsNullOrEmpty(message) && System.Text.RegularExpressions.Regex.IsMatch(
                    message.Trim().ToLowerInvariant(),
                    @"^(reset|novo|nova\s+conversa|recome[çc]ar|limpar|sair|cancel[ae]r?)\.?!?$");

                // Matching is done after trim and lower-casing. Accepted words are reset, novo,
                // nova conversa, recomeçar or recomecar, limpar, sair, and cancela, cancele or
                // cancelar, each optionally followed by '.' and then '!'. "Sair!" matches; "sair
                // agora" and "cancel" do not.
                if (ehReset)
                {
                    // The order is: clear the stored state, log the reset, pause the IA for this
                    // lead, then call bot with an empty message. The request returns before the
                    // audio and text handling.
                    ResetarEstadoBot(telefone, lempresa);
                    grava_log_whats("🔄 Reset de sessão solicitado pelo usuário", "", telefone, message, lempresa);

                    // Pra reset, configura o URLWHAT manualmente
                    var base_hostReset = Request.Scheme + "://" + Request.Host;
                    var URLWHATReset = base_hostReset + $"/serverws/sendMessageText2?sm_chave={lempresa}";

                    await PausarIALeadEspecifico(telefone);
                    await bot(telefone, "", "", false, "", "", "", URLWHATReset, "", "", lempresa, false);
                    return Ok();
                }

                // 🎤 Áudio → WhatsApp usa waveform em um caminho diferente
                if (payload.TryGetProperty("audio", out var audioInfo))
                {
                    Console.WriteLine($"📌 Áudio detectado.");

                    // This payload shape carries the link under audio.audioUrl, unlike audio.url
                    // in the callback branch. A missing key throws here, outside the inner try.
                    var audioUrl = audioInfo.GetProperty("audioUrl").GetString();
                    Console.WriteLine($"📌 Áudio URL: {audioUrl}");

                    try
                    {
                        // The transcription is only logged, and no bot reply follows for audio.
                        // Transcription errors are caught here, and the request still returns Ok.
                        var transcricao = await TranscreverAudio(lempresa, audioUrl);
                        Console.WriteLine($"📌 Transcrição: {transcricao}");

                        grava_log_whats("Áudio transcrito", "vinda da línea " + phone, telefone, transcricao, lempresa);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ Erro ao transcrever áudio: {ex.Message}");
                        grava_log_whats("Erro áudio", ex.Message, telefone, "", lempresa);
                    }

                    return Ok();
                }
                // 💬 Texto → bot principal
                if (!string.IsNullOrWhiteSpace(message))
                {
                    // Normalizando a mensagem para remover espaços indevidos e caracteres invisíveis
                    var mensagemNormalizada = message.Trim();

                    // Extrair kits do texto → constrói a mensagem dos kits a partir do texto original.
                    var kits_lista_ordenada = new List<System.Text.Json.JsonElement>();
                    // Returns the kits message and hands the ordered kit list back through the out
                    // argument, which replaces the list created just above.
                    string mensagemKits = ExtrairKitsMensagem(message, out kits_lista_ordenada);

                    // A partir daqui `mensagemNormalizada` permanece INTACTA (mensagem original do cliente com
                    // eventuais prefixos __mychecklist_*). É ela (e apenas ela) que vai pro bot().
                    var lista_cards_trata_estados = new List<string>();

                    // Awaited before the bot call, so whatever state it stores for telefone is
                    // already in place when the bot runs.
                    await trata_estados(mensagemNormalizada, telefone);

                    var checklist5 = ExtrairDadosMensagemChecklist(message);

                    if (!string.IsNullOrWhiteSpace(checklist5.nomes_exibicao))
                    {
                        lista_cards_trata_estados = ExtrairListaCards(checklist5.nomes_exibicao);
                    }

                    {

     var base_host = Request.Scheme + "://" + Request.Host;
     var URLWHAT = base_host + $"/serverws/sendMessageText2?sm_chave={lempresa}"; // envia msg

                        // connid and throido are looked up by telefone, which here carries the 55
                        // prefix. Every other bot parameter keeps its default.
                        await bot(
                         telefone: telefone,
                         mensagemrecebida: mensagemNormalizada,      // ← original imutável (com prefixos preservados)
                         mensagemkit: mensagemKits,
                         url_whatsapp: URLWHAT,
                         telefoner: telefone,
                         nomeempresa: lempresa,
                         connid: BuscarConexaoIdPorTelefone(telefone),
                         throido: BuscarIdInstanciaPorTelefone(telefone)
                     );
                    }
                }

                // Any payload with phone ends with an empty Ok, even when no command, audio or
                // text matched.
                return Ok();
            }           

            // Only payloads without a phone property reach this point and get Ok("ok").
            return Ok("ok");
        }  // index

        /// <summary>
        /// Loads path/dash.xml and returns the Text attribute of the first Title element anywhere
        /// in the document. It throws if the file is missing or unparsable, or if there is no Title
        /// element or no Text attribute.
        /// </summary>
        private string obtenhaTituloDashboard(string dash, string path)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            doc.Load(path + "/" + dash + ".xml");

            var titulo = doc.DocumentElement.SelectNodes("//Title")[0].Attributes["Text"].InnerText;

            return titulo;
        }

        /// <summary>
        /// Ordena os dashboards globais no botao "Relatorios" pelo mesmo criterio reconhecido
        /// pelo Portal: dashboard_ordem.ini.
        /// </summary>
        private List<string> OrdenarDashboardsComoSistema(IEnumerable<string> dashboards, string caminhoProjeto)
        {
            // Blank names and names starting with __snapshot__ (any case) are dropped. The rest
            // sort by the length of their first digit run, then by that run compared ordinally,
            // which orders the numbers numerically without parsing. Names without digits go last.
            // Example: "Painel 10", "Painel 2", "Geral" become "Painel 2", "Painel 10", "Geral".
            // LINQ ordering is stable, so equal keys keep their input order.
            var ordenados = dashboards
                .Where(nome => !string.IsNullOrWhiteSpace(nome) && !nome.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase))
                .OrderBy(nome =>
                {
                    var match = System.Text.RegularExpressions.Regex.Match(nome, @"\d+");
                    return match.Success ? match.Value.Length : int.MaxValue;
                })
                .ThenBy(nome =>
                {
                    var match = System.Text.RegularExpressions.Regex.Match(nome, @"\d+");
                    return match.Success ? match.Value : "";
                }, StringComparer.Ordinal)
                .ToList();

            var iniPath = Path.Combine(caminhoProjeto, "dashboard_ordem.ini");
            // Reads ativar_ordenacao from the DashboardOrdem section of dashboard_ordem.ini in the
            // project folder.
            var ativado = rread1(iniPath, "DashboardOrdem", "ativar_ordenacao", "").Trim();
            // Only "true" or "S", exactly as written after trimming, enables the ini ordering. Any
            // other value returns the digit-sorted list.
            if (ativado != "true" && ativado != "S")
            {
                return ordenados;
            }

            // Starts with at least 101 slots (indexes 0 to 100), or more when there are more
            // dashboards. A configured slot beyond the end grows the array to fit.
            var slots = new string[Math.Max(101, ordenados.Count + 1)];
            var semSlot = new List<string>();
            foreach (var dashboard in ordenados)
            {
                var slotTexto = rread1(iniPath, "DashboardOrdem", dashboard, "").Trim();
                int slot;
                // A missing, non-numeric or negative slot value sends the dashboard to semSlot.
                // When two dashboards name the same slot, the later one overwrites the earlier,
                // which is then absent from the result.
                if (int.TryParse(slotTexto, out slot) && slot >= 0)
                {
                    if (slot >= slots.Length) Array.Resize(ref slots, slot + 1);
                    slots[slot] = dashboard;
                }
                else
                {
                    semSlot.Add(dashboard);
                }
            }

            // Unslotted dashboards fill the lowest empty indexes, in their sorted order. Example:
            // A=0, B=2 and C unset give A, C, B.
            foreach (var dashboard in semSlot)
            {
                var slot = Array.FindIndex(slots, string.IsNullOrEmpty);
                if (slot < 0)
                {
                    slot = slots.Length;
                    Array.Resize(ref slots, slot + 1);
                }
                slots[slot] = dashboard;
            }

            // Empty slots are skipped, so gaps in the configured numbers leave no holes in the
            // list.
            return slots.Where(dashboard => !string.IsNullOrEmpty(dashboard)).Select(dashboard => dashboard).ToList();
        }

        /// <summary>
        /// Strips any leading run of &gt;, hyphen, en dash, em dash, • or · markers together with
        /// their spaces: "— &gt; Vendas" becomes "Vendas". If nothing remains, as with "---", the
        /// trimmed original is returned. Null gives "".
        /// </summary>
        private static string NormalizarRotuloMenu(string rotulo)
        {
            // Aceita valores antigos do frmmenu: "- Algo" (hifen), "– Algo" (en dash),
            // "— Algo" (em dash) ou variantes com espacos a mais.
            var textoOriginal = (rotulo ?? "").Trim();
            var texto = textoOriginal;
            texto = System.Text.RegularExpressions.Regex.Replace(texto, @"^(?:[>\-–—•·]+\s*)+", "");
            texto = texto.Trim();
            return texto.Length > 0 ? texto : textoOriginal;
        }

        /// <summary>
        /// Checks forwarded, isForwarded and isForwardedMessage. Any one of them counts when it is
        /// JSON true, a string that bool.TryParse reads as true, or a nonzero Int32 number. A false
        /// value on one key does not stop the others from being checked.
        /// </summary>
        private static bool EhMensagemEncaminhada(JsonElement payload)
        {
            foreach (var propriedade in new[] { "forwarded", "isForwarded", "isForwardedMessage" })
            {
                if (payload.TryGetProperty(propriedade, out var valor))
                {
                    if (valor.ValueKind == JsonValueKind.True) return true;
                    if (valor.ValueKind == JsonValueKind.String && bool.TryParse(valor.GetString(), out var texto) && texto) return true;
                    if (valor.ValueKind == JsonValueKind.Number && valor.TryGetInt32(out var numero) && numero != 0) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first key, in this order, whose TextoDaMensagem result is non-blank wins. Keys that
        /// are present but yield blank text are passed over, and "" is returned when none match.
        /// </summary>
        private static string ExtrairTextoRecebidoWhats(JsonElement payload)
        {
            foreach (var nome in new[] { "body", "text", "message", "conversation", "caption", "extendedTextMessage", "buttonsMessage", "listResponseMessage", "hydratedTemplate", "document", "video", "image" })
            {
                if (payload.TryGetProperty(nome, out var item))
                {
                    var texto = TextoDaMensagem(item);
                    if (!string.IsNullOrWhiteSpace(texto)) return texto;
                }
            }
            return "";
        }

        /// <summary>
        /// Null and "" both give "". The method removes replacement characters, BOM and NUL,
        /// unifies line endings to \n, deletes control characters except tab and newline, strips
        /// spaces and tabs before line breaks, squeezes three or more newlines to two, and trims.
        /// Example: "a  \r\n\r\n\r\nb" becomes "a\n\nb".
        /// </summary>
        private static string NormalizarTextoWhatsApp(string mensagem)
        {
            if (string.IsNullOrEmpty(mensagem)) return mensagem ?? "";
            var texto = mensagem.Replace("�", "").Replace("\uFEFF", "").Replace("\0", "");
            texto = texto.Replace("\r\n", "\n").Replace("\r", "\n");
            texto = System.Text.RegularExpressions.Regex.Replace(texto, @"[\u0001-\u0008\u000B\u000C\u000E-\u001F]", "");
            texto = System.Text.RegularExpressions.Regex.Replace(texto, @"[ \t]+(?=\n)", "");
            texto = System.Text.RegularExpressions.Regex.Replace(texto, @"\n{3,}", "\n\n");
            return texto.Trim();
        }
        /// <summary>
        /// &lt;br&gt; and &lt;br/&gt; in any case become newlines, and **bold** becomes *bold*. The
        /// match is lazy, so "**a** e **b**" gives "*a* e *b*". Insights mode adds title handling,
        /// and the result always passes through NormalizarTextoWhatsApp.
        /// </summary>
        private static string FormatarRespostaWhatsApp(string mensagem, bool formatarComoInsights)
        {
            var texto = (mensagem ?? "").Replace("<br/>", "\n", StringComparison.OrdinalIgnoreCase).Replace("<br>", "\n", StringComparison.OrdinalIgnoreCase);
            // Formatação do WhatsApp usa um asterisco, como documentado
            // pela Meta.
            texto = System.Text.RegularExpressions.Regex.Replace(texto, @"\*\*(.+?)\*\*", "*$1*");
            if (formatarComoInsights)
            {
                // Deixa títulos de seção levemente destacados e separa blocos
                // curtos sem inventar linhas vazias entre itens do mesmo bloco.
                var linhas = texto.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                var resultado = new List<string>();
                foreach (var linhaOriginal in linhas)
                {
                    var linha = linhaOriginal.TrimEnd();
                    // Converte Markdown de heading (##, ###) em título em negrito,
                    // que é a única forma visual de destaque disponível no WhatsApp.
                    var heading = System.Text.RegularExpressions.Regex.Match(linha, @"^\s*#{1,6}\s+(.+)$");
                    // Trim('*') stops an already bold heading such as "## **Total**" from becoming
                    // "***Total***"; it becomes "*Total*".
                    if (heading.Success)
                        linha = "*" + heading.Groups[1].Value.Trim().Trim('*') + "*";
                    // A line counts as a title in three cases. It was a heading. Or it is 4 to 81
                    // capitals, digits, spaces or the listed punctuation after an optional leading
                    // symbol, such as "VENDAS TOTAIS". Or it starts with a symbol character such
                    // as an emoji followed by 2 to 80 characters.
                    var ehTitulo = heading.Success ||
                                   System.Text.RegularExpressions.Regex.IsMatch(linha, @"^\s*[^\p{L}\p{N}]?\s*[\p{Lu}\d][\p{Lu}\p{M}\d\s/&\-:()]{3,80}$") ||
                                   System.Text.RegularExpressions.Regex.IsMatch(linha, @"^\s*[\p{So}\p{Sk}]\s*[^\r\n]{2,80}$");
                    // A blank line goes before a title only when a non-blank line precedes it, so
                    // the first line and titles already after a blank get none. Example:
                    // "*Resumo*\nVENDAS TOTAIS" becomes "*Resumo*\n\nVENDAS TOTAIS".
                    if (ehTitulo && resultado.Count > 0 && !string.IsNullOrWhiteSpace(resultado[resultado.Count - 1])) resultado.Add("");
                    resultado.Add(linha);
                }
                texto = string.Join("\n", resultado);
            }
            return NormalizarTextoWhatsApp(texto);
        }

        /// <summary>
        /// Compares after trim and lower-casing. Blank input counts as valid, as do the fixed words
        /// and greetings below and any single digit from 1 to 8. "9", "10" and "menu principal" do
        /// not count.
        /// </summary>
        private static bool EhOpcaoValidaMenuChamadosInternos(string mensagem)
        {
            var normalizada = (mensagem ?? "").Trim().ToLowerInvariant();
            if (normalizada.Length == 0) return true;
            switch (normalizada)
            {
                case "menu":
                case "fimm":
                case "voltar":
                case "v":
                case "fim":
                case "olá":
                case "ola":
                case "oi":
                case "ajuda":
                case "bom dia":
                case "boa tarde":
                case "boa noite":
                    return true;
                default:
                    return normalizada.Length == 1 && normalizada[0] >= '1' && normalizada[0] <= '8';
            }
        }

        /// <summary>
        /// The expected number comes from an environment variable first, then
        /// whatsappChamadosNumeroAtendente in config.ini, then a built-in fallback. Both sides go
        /// through VariantesNumeroBrasil, so "11987654321" matches a configured "5511987654321". A
        /// blank received number gives false.
        /// </summary>
        private bool EhCanalChamadosInternos(string numeroAtendenteRecebido)
        {
            var editorEsperado = Environment.GetEnvironmentVariable("FENRAVEL_WHATSAPP_TICKETS_NUMBER") ?? "";
            if (string.IsNullOrWhiteSpace(editorEsperado))
            {
                editorEsperado = snull(cread(mpathr() + "/config.ini", "whatsappChamadosNumeroAtendente", "", 0), "");
            }
            if (string.IsNullOrWhiteSpace(editorEsperado))
                { editorEsperado = "555100000000"; }
            return !string.IsNullOrWhiteSpace(numeroAtendenteRecebido) &&
                   VariantesNumeroBrasil(numeroAtendenteRecebido).Intersect(VariantesNumeroBrasil(editorEsperado), StringComparer.Ordinal).Any();
        }

        /// <summary>
        /// Sends a quoted reply to the tickets API /respostas endpoint only when every gate below
        /// passes. Any failed gate returns a not-handled result, leaving the message to other
        /// flows.
        /// </summary>
        private async Task<ChamadoInternoWhatsResultado> TentarProcessarRespostaCitadaPortalAsync(JsonElement payload, string telefone, string mensagem, string messageId)
        {
            var ignored = new ChamadoInternoWhatsResultado(false, "");
            // The feature flag must be exactly "true", in any letter case; a missing or other
            // value disables this path.
            if (!string.Equals(Environment.GetEnvironmentVariable("FENRAVEL_WHATSAPP_TICKETS_REPLIES_ENABLED"), "true", StringComparison.OrdinalIgnoreCase))
            {
                return ignored;
            }

            // The payload needs a non-blank string referenceMessageId and a string instanceId, and
            // the messageId argument must be non-blank.
            if (!payload.TryGetProperty("referenceMessageId", out var referenciaEl) ||
                referenciaEl.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(referenciaEl.GetString()) ||
                string.IsNullOrWhiteSpace(messageId) ||
                !payload.TryGetProperty("instanceId", out var instanciaEl) ||
                instanciaEl.ValueKind != JsonValueKind.String)
            {
                return ignored;
            }

            var instancia = instanciaEl.GetString();
            var instanciaAutorizada = Environment.GetEnvironmentVariable("FENRAVEL_WHATSAPP_TICKETS_REPLY_INSTANCE_ID");
            // The instance must equal the configured one, ignoring case; an unset configuration
            // rejects every instance.
            if (string.IsNullOrWhiteSpace(instanciaAutorizada) ||
                !string.Equals(instancia, instanciaAutorizada, StringComparison.OrdinalIgnoreCase))
            {
                return ignored;
            }

            // fromMe and isGroup must both be present and JSON false, so a payload that omits
            // either is rejected, as is any forwarded message.
            if (!payload.TryGetProperty("fromMe", out var fromMeEl) || fromMeEl.ValueKind != JsonValueKind.False ||
                !payload.TryGetProperty("isGroup", out var grupoEl) || grupoEl.ValueKind != JsonValueKind.False ||
                EhMensagemEncaminhada(payload))
            {
                return ignored;
            }

            // Any one of these flags set to JSON true rejects the message; absent or false flags
            // pass.
            foreach (var propriedadeProibida in new[] { "isEdit", "isStatusReply", "isNewsletter", "fromApi" })
            {
                if (payload.TryGetProperty(propriedadeProibida, out var proibido) && proibido.ValueKind == JsonValueKind.True)
                {
                    return ignored;
                }
            }

            var urlApi = Environment.GetEnvironmentVariable("FENRAVEL_WHATSAPP_TICKETS_API_URL");
            var token = Environment.GetEnvironmentVariable("FENRAVEL_WHATSAPP_TICKETS_TOKEN");
            if (string.IsNullOrWhiteSpace(urlApi) || string.IsNullOrWhiteSpace(token))
            {
                return ignored;
            }

            // hasMedia is true when any of these keys holds an object. The media content itself is
            // not sent.
            var temMidia = new[] { "image", "document", "video", "audio", "sticker", "contact", "location" }
                .Any(name => payload.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Object);

            var requestBody = JsonSerializer.Serialize(new
            {
                telefone = telefone,
                instanceId = "zapi:" + instancia,
                messageId = messageId,
                referenceMessageId = referenciaEl.GetString(),
                replyText = mensagem,
                forwarded = false,
                edited = false,
                statusReply = false,
                hasMedia = temMidia
            });

            try
            {
                // Uses a 45-second timeout. A non-success status throws at EnsureSuccessStatusCode
                // and lands in the catch.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
                using var request = new HttpRequestMessage(HttpMethod.Post, urlApi.TrimEnd('/') + "/respostas");
                request.Headers.TryAddWithoutValidation("X-FenraVel-Integration-Token", token);
                request.Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");
                using var response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                var responseText = await response.Content.ReadAsStringAsync();
                using var jsonDoc = JsonDocument.Parse(responseText);
                var root = jsonDoc.RootElement;
                // Only a JSON true handled counts. A handled result carries the reply ("" when it
                // is not a string) and operator authorization set to true.
                var handled = root.TryGetProperty("handled", out var handledEl) && handledEl.ValueKind == JsonValueKind.True;
                if (!handled) return ignored;
                var reply = root.TryGetProperty("reply", out var replyEl) && replyEl.ValueKind == JsonValueKind.String ? replyEl.GetString() ?? "" : "";
                return new ChamadoInternoWhatsResultado(true, reply, true);
            }
            catch (Exception)
            {
                grava_log_whats("Falha resposta citada portal", "Verifique a integração de chamados", "", "", "");
                // Any failure after the gates (network, timeout, status or bad JSON) returns
                // handled with a warning text, rather than not-handled.
                return new ChamadoInternoWhatsResultado(true, "Não consegui confirmar o registro desta resposta. Confira no portal antes de reenviar.", true);
            }
        }

        /// <summary>
        /// Relays a message to the tickets API /mensagens endpoint. A "signal" means forwarded,
        /// menuFallback or start. With a signal, every failure produces a handled result with
        /// user-facing text; without one, failures return not-handled so the regular bot continues.
        /// Index calls this with only the first four arguments.
        /// </summary>
        private async Task<ChamadoInternoWhatsResultado> TentarProcessarChamadoInternoAsync(JsonElement payload, string telefone, string mensagem, string messageId, bool menuFallback = false, bool start = false)
        {
            var encaminhadoDetectado = EhMensagemEncaminhada(payload);
            var comandoMenu = !string.IsNullOrWhiteSpace(mensagem) && EhOpcaoValidaMenuChamadosInternos(mensagem);
            // A forward marker counts only when the text is not a menu command; a forwarded "2" is
            // treated as a menu choice, and the log below records that the marker was ignored. A
            // blank text is never a menu command, so a forwarded blank message stays forwarded.
            var forwarded = encaminhadoDetectado && !comandoMenu;
            if (encaminhadoDetectado && !forwarded)
            {
                grava_log_whats("Marcador encaminhado ignorado para comando do menu", "telefone=" + telefone + "; messageId=" + messageId, "mensagem=" + (mensagem ?? "").Trim().ToLowerInvariant(), "", "");
            }
            if (forwarded || menuFallback || start)
            {
                grava_log_whats("Chamado interno Whats tentativa", "telefone=" + telefone + "; messageId=" + messageId, "forwarded=" + forwarded + "; forwardedPayload=" + encaminhadoDetectado + "; menuFallback=" + menuFallback + "; tamanhoMensagem=" + (mensagem ?? "").Length, "", "");
            }
            var urlApi = Environment.GetEnvironmentVariable("FENRAVEL_WHATSAPP_TICKETS_API_URL") ?? "";
            var token = Environment.GetEnvironmentVariable("FENRAVEL_WHATSAPP_TICKETS_TOKEN") ?? "";
            // With no URL or token configured and no signal, the result is silently not-handled.
            if (string.IsNullOrWhiteSpace(urlApi) || string.IsNullOrWhiteSpace(token))
            {
                // O webhook legado recebe todas as mensagens de instâncias que também
                // atendem chatbot/IA comum. Sem configuração da integração de chamados,
                // essas mensagens não pertencem a esse fluxo e não devem gerar resposta
                // nem log operacional de falha. A falha continua visível quando existe
                // um sinal claro de menu/marcador de encaminhamento.
                if (forwarded || menuFallback || start)
                {
                    grava_log_whats("Chamado interno Whats sem configuração", string.IsNullOrWhiteSpace(urlApi) ? "API URL ausente" : "Token ausente", telefone, "", "");
                    return new ChamadoInternoWhatsResultado(true, "A integração de chamados ainda não está configurada neste servidor. Avise o administrador.", false);
                }
                return new ChamadoInternoWhatsResultado(false, "");
            }
            // A missing phone or messageId is handled, with an explanatory reply, only when there
            // is a signal; otherwise it is not-handled with an empty reply.
            if (string.IsNullOrWhiteSpace(telefone) || string.IsNullOrWhiteSpace(messageId))
            {
                return new ChamadoInternoWhatsResultado(forwarded || menuFallback || start, forwarded || menuFallback || start ? "Não consegui identificar o telefone ou a mensagem para abrir o chamado." : "");
            }

            // Z-API pode enviar o conteúdo encaminhado de forma diferente para
            // texto, imagem, PDF ou vídeo. Capturamos o primeiro conteúdo útil
            // disponível, sem tentar interpretar outros tipos de mídia.
            var midiaTipo = "text";
            string midiaTexto = "";
            string midiaUrl = "";
            // Only the first of image, document, video or audio that holds an object is inspected.
            // Text comes from the first non-blank caption, title or fileName, and the URL from the
            // first non-blank listed URL key. Without any media object, type stays "text" with
            // empty text and URL.
            foreach (var nome in new[] { "image", "document", "video", "audio" })
            {
                if (payload.TryGetProperty(nome, out var midia) && midia.ValueKind == JsonValueKind.Object)
                {
                    midiaTipo = nome;
                    foreach (var campoTexto in new[] { "caption", "title", "fileName" })
                    {
                        if (midia.TryGetProperty(campoTexto, out var texto) && texto.ValueKind == JsonValueKind.String &&
                            !string.IsNullOrWhiteSpace(texto.GetString()))
                        {
                            midiaTexto = texto.GetString() ?? "";
                            break;
                        }
                    }
                    foreach (var campoUrl in new[] { "imageUrl", "documentUrl", "videoUrl", "audioUrl", "mediaUrl", "url" })
                    {
                        if (midia.TryGetProperty(campoUrl, out var url) && url.ValueKind == JsonValueKind.String &&
                            !string.IsNullOrWhiteSpace(url.GetString()))
                        {
                            midiaUrl = url.GetString() ?? "";
                            break;
                        }
                    }
                    break;
                }
            }
            if (forwarded || menuFallback || start)
            {
                grava_log_whats("Chamado interno Whats mídia", "tipo=" + midiaTipo + "; mediaUrl=" + (!string.IsNullOrWhiteSpace(midiaUrl)) + "; tamanhoUrl=" + midiaUrl.Length, "marcadorImagem=" + mensagem.Contains("__mychecklist_image__:", StringComparison.Ordinal), "", "");
            }

            var requestBody = JsonSerializer.Serialize(new
            {
                telefone = telefone,
                messageId = messageId,
                mensagem = mensagem,
                captionProvider = midiaTexto,
                mediaType = midiaTipo,
                mediaUrl = midiaUrl,
                forwarded = forwarded,
                menuFallback = menuFallback,
                start = start
            });
            try
            {
                // Uses a 15-second timeout. The body is read before the status is checked, so
                // error responses are logged with their text.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                using var request = new HttpRequestMessage(HttpMethod.Post, urlApi.TrimEnd('/') + "/mensagens");
                request.Headers.TryAddWithoutValidation("X-FenraVel-Integration-Token", token);
                request.Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");
                using var response = await client.SendAsync(request);
                var responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    grava_log_whats("Erro API chamado interno Whats", ((int)response.StatusCode).ToString(), responseText, "", "");
                    return (forwarded || menuFallback || start) ? new ChamadoInternoWhatsResultado(true, "Não consegui preparar o chamado agora. Tente encaminhar novamente em alguns minutos.", false) : new ChamadoInternoWhatsResultado(false, "");
                }

                using var jsonDoc = JsonDocument.Parse(responseText);
                var root = jsonDoc.RootElement;
                // handled and operatorAuthorized count only as JSON booleans. A handled true
                // forces operator authorization to true, whatever the API sent.
                var handled = root.TryGetProperty("handled", out var handledEl) && (handledEl.ValueKind == JsonValueKind.True || handledEl.ValueKind == JsonValueKind.False) && handledEl.GetBoolean();
                var reply = root.TryGetProperty("reply", out var replyEl) && replyEl.ValueKind == JsonValueKind.String ? replyEl.GetString() ?? "" : "";
                var operadorAutorizado = root.TryGetProperty("operatorAuthorized", out var operatorEl) && (operatorEl.ValueKind == JsonValueKind.True || operatorEl.ValueKind == JsonValueKind.False) && operatorEl.GetBoolean();
                if (handled)
                {
                    operadorAutorizado = true;
                }
                // The return is logged when forwarded, in menu fallback or handled. A start-only
                // call that comes back not handled writes no log here.
                if (forwarded || menuFallback || handled)
                {
                    grava_log_whats("Chamado interno Whats retorno", "telefone=" + telefone + "; handled=" + handled + "; operatorAuthorized=" + operadorAutorizado, "status=" + ((int)response.StatusCode) + "; temResposta=" + (!string.IsNullOrWhiteSpace(reply)), "", "");
                }
                return new ChamadoInternoWhatsResultado(handled, reply, operadorAutorizado);
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and unparsable JSON end here, and the signal rule
                // decides between a handled retry message and not-handled.
                grava_log_whats("Falha ponte chamado interno Whats", ex.Message, telefone, "", "");
                return (forwarded || menuFallback || start) ? new ChamadoInternoWhatsResultado(true, "Não consegui preparar o chamado agora. Tente encaminhar novamente em alguns minutos.", false) : new ChamadoInternoWhatsResultado(false, "");
            }
        }

        public async Task<string> enviaendpoint(string whatsapp, string message, string url)
        {
            // Configurações de segurança e conexão
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var httpClient = new HttpClient();

            var inputJson = new
            {
                answer = message,
                whatsapp = whatsapp
            };

            var jsonString = JsonSerializer.Serialize(inputJson);
            var httpContent = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");

            // Enviar para webhook de teste (sem retorno)
            var testResponse = await httpClient.PostAsync("https://webhook.site/00000000-0000-0000-0000-000000000000", httpContent);
            var testResponseContent = await testResponse.Content.ReadAsStringAsync();

            return null;
        }
    }
}
