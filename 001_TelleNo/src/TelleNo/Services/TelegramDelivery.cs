/*
 * Resolves a message recipient to WhatsApp and/or Telegram addresses and sends text, with an
 * optional file, through a Telegram bot. Recipients finds the user by login or by phone-number
 * variants, then reads the user's Telegram link from TelegramStore to pick the channel. Send first
 * checks that the address, bot, linked user, company and active status all agree. It then picks an
 * attachment, strips HTML from the text and passes both to TelegramBotApi. Failures come back as
 * message strings rather than exceptions.
 */
namespace TelleNo.Services;

using TelleNo.Architecture.Web.Controllers;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

public sealed class TelegramDelivery(BaseController bc = null){
 readonly BaseController bc=bc??new();
 /// <summary>
 /// Each read builds a new TelegramStore, so Send copies it into a local once and reuses that
 /// instance.
 /// </summary>
 public TelegramStore Store=>new(bc.fconexaowhats(),value=>bc.Cifra(value,""),value=>bc.decifrar(value,false,false,""));
 /// <summary>
 /// A user counts as active only when exactly one row matches and its inativo value is not "true"
 /// in any casing, so a missing or duplicated user is inactive.
 /// </summary>
 public bool ActiveUser(string company,string login){DataTable t=bc.ExecutaSQLDataTable($"SELECT inativo FROM usuarios WHERE empresa='{Sql(company)}' AND usuario='{Sql(login)}'",bc.fconexaou(),"sqlite");return t?.Rows.Count==1&&!string.Equals(Convert.ToString(t.Rows[0]["inativo"]),"true",StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// A ready-made Telegram address passes straight through. The 9-character "telegram:" prefix
 /// forces the Telegram channel, so "telegram:ana" looks up login "ana". If no single row matches
 /// and the text looks like a phone number, the lookup is retried against every variant number.
 /// </summary>
 public IEnumerable<string> Recipients(string company,string recipient){recipient=(recipient??"").Trim();if(TelegramStore.TryAddress(recipient,out _,out _))return[recipient];bool explicitTelegram=recipient.StartsWith("telegram:",StringComparison.OrdinalIgnoreCase);string requested=explicitTelegram?recipient[9..]:recipient;DataTable d=bc.ExecutaSQLDataTable($"SELECT usuario,whatsapp FROM usuarios WHERE empresa='{Sql(company)}' AND usuario='{Sql(requested)}'",bc.fconexaou(),"sqlite");if(d?.Rows.Count!=1&&Regex.IsMatch(requested,@"^[+0-9 ()-]+$")){List<string>variants=envioWhats.VariantesNumeroBrasil(requested);if(variants.Count>0)d=bc.ExecutaSQLDataTable($"SELECT usuario,whatsapp FROM usuarios WHERE empresa='{Sql(company)}' AND whatsapp IN ('{string.Join("','",variants.Select(Sql))}')",bc.fconexaou(),"sqlite");}
 // Without a unique match, a forced Telegram request throws and anything else is returned
 // unchanged. A user with no Telegram record, a blank channel or channel "WhatsApp" gets only the
 // stored WhatsApp number.
 if(d?.Rows.Count!=1){if(explicitTelegram)throw new InvalidOperationException("Usuário Telegram ausente ou ambíguo na empresa.");return[recipient];}string login=Convert.ToString(d.Rows[0]["usuario"])??"",whatsapp=Convert.ToString(d.Rows[0]["whatsapp"])??"";TelegramUser user=Store.User(company,login);if(!explicitTelegram&&(user==null||string.IsNullOrWhiteSpace(user.Channel)||user.Channel=="WhatsApp"))return[whatsapp];if(user==null||!TelegramBotApi.ValidChat(user.ChatId))throw new InvalidOperationException($"Telegram não vinculado para o usuário {login}.");
 // Channel "Telegram", or a forced request, yields only the Telegram address. Any other channel
 // yields both addresses, dropping a blank WhatsApp number.
 if(explicitTelegram||user.Channel=="Telegram")return[TelegramStore.Address(user)];return new[]{whatsapp,TelegramStore.Address(user)}.Where(x=>!string.IsNullOrWhiteSpace(x));}
 public async Task<string> Send(string address,string text,string company,string base64Pdf="",string filePath=null){ try{ if(!TelegramStore.TryAddress(address,out string bot,out string chat))return "Destino Telegram inválido.";TelegramStore store=Store;TelegramBot b=store.Bot("",bot);TelegramUser u=store.UserByChat(bot,chat);
 // The chat must map back to this exact address and to an active user of the requested company
 // (compared case-insensitively), and the bot must be enabled.
 if(b==null||!b.Enabled||u==null||TelegramStore.Address(u)!=address||!string.Equals(u.Empresa,company,StringComparison.OrdinalIgnoreCase)||!ActiveUser(company,u.Login))return "Vínculo Telegram não autorizado para esta empresa/usuário.";
 // Base64 content wins over filePath, and the default name "relatorio.pdf" is kept only for base64
 // content.
 byte[] file=null;string fileName="relatorio.pdf";if(!string.IsNullOrWhiteSpace(base64Pdf)){file=Convert.FromBase64String(base64Pdf);}else if(!string.IsNullOrWhiteSpace(filePath)){file=await File.ReadAllBytesAsync(filePath);fileName=Path.GetFileName(filePath);}
 // This fallback uses the first img tag whose src starts with /temp/. The resolved full path is
 // compared with the wwwroot/temp root, so a src whose ../ segments lead outside that folder is
 // ignored.
 if(file==null){Match img=Regex.Match(text??"",@"<img\b[^>]*src=['"" ](?<src>[^'"">]+)['""]",RegexOptions.IgnoreCase);if(img.Success&&img.Groups["src"].Value.StartsWith("/temp/",StringComparison.OrdinalIgnoreCase)){string root=Path.GetFullPath(Path.Combine(bc.mpathr(),"wwwroot","temp"))+Path.DirectorySeparatorChar,target=Path.GetFullPath(Path.Combine(bc.mpathr(),"wwwroot",img.Groups["src"].Value.TrimStart('/')));if(target.StartsWith(root,StringComparison.OrdinalIgnoreCase)&&File.Exists(target)){file=await File.ReadAllBytesAsync(target);fileName=Path.GetFileName(target);}}}
 // This last fallback uses a first non-empty line that is an absolute .png path inside
 // wwwroot/temp or App_Data/Export, exists and is no reparse point. That line becomes the
 // attachment and is cut from the text.
 if(file==null){string first=(text??"").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()??"";if(Path.IsPathFullyQualified(first)&&first.EndsWith(".png",StringComparison.OrdinalIgnoreCase)){string candidate=Path.GetFullPath(first);string[] roots={Path.Combine(bc.mpathr(),"wwwroot","temp"),Path.Combine(bc.mpathr(),"App_Data","Export")};if(roots.Any(root=>candidate.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))&&File.Exists(candidate)&&(File.GetAttributes(candidate)&FileAttributes.ReparsePoint)==0){file=await File.ReadAllBytesAsync(candidate);fileName=Path.GetFileName(candidate);text=(text??"")[first.Length..].TrimStart('\r','\n');}}}
 // Tags are removed before entities are decoded, so an encoded "&lt;b&gt;" arrives as a literal
 // "<b>". An empty result means success. InvalidOperationException messages are logged and
 // returned as they are; other exceptions are logged only by type name.
 string raw=WebUtility.HtmlDecode(Regex.Replace(text??"",@"<[^>]+>",""));await new TelegramBotApi(bc.cread(bc.mpathr()+"\\config.ini","telegramApiUrl","")).Send(b.Token,chat,raw,file,fileName);return "";}catch(Exception x){bc.grava_log_whats("Erro envio Telegram",company,x is InvalidOperationException?x.Message:x.GetType().Name,"","");return x is InvalidOperationException?x.Message:"Erro ao preparar envio Telegram.";} }
 /// <summary>
 /// Doubles single quotes so values can sit inside the quoted SQL literals above; null becomes
 /// empty.
 /// </summary>
 static string Sql(string value)=>(value??"").Replace("'","''");
}

public sealed record TelegramBot(string Id,string Empresa,string Token,string Secret,string Username,bool Enabled);
/// <summary>
/// Recipients compares Channel with "WhatsApp" and "Telegram"; any other non-blank value sends to
/// both channels.
/// </summary>
public sealed record TelegramUser(string Empresa,string Login,string BotId,string ChatId,string Channel);
