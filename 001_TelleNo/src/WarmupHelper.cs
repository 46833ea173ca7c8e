using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Sends one small request to the local model server (localhost port 11434 unless the url_ollama
/// setting names another address) so later calls find it loaded;
/// every failure is caught and only written to the console.
/// </summary>
public static class WarmupHelper
{
    private static bool _jaAquecido = false;

    /// <summary>
    /// Address of the local model server: the "url_ollama" setting (config.ini), else http://localhost:11434.
    /// </summary>
    public static string EnderecoModelo()
    {
        var bc = new TelleNo.Architecture.Web.Controllers.BaseController();
        var valor = bc.cread(bc.mpathr() + "/config.ini", "url_ollama", "", 0).Trim();
        return string.IsNullOrWhiteSpace(valor) ? "http://localhost:11434" : valor.TrimEnd('/');
    }

    public static async Task WarmupEmbeddingModelAsync(string modelo)
    {
        // The flag is set only after a response body was read, so a failed attempt is retried on
        // the next call. It is a plain static bool, so concurrent first calls can each send a
        // request.
        if (_jaAquecido)
            return;

        try
        {
            using var client = new HttpClient();

            // O payload pode ser pequeno, só para o modelo responder
            var payload = new
            {
                model = modelo,
                prompt = "warmup" // só para não parar em erro
            };

            var response = await client.PostAsJsonAsync(EnderecoModelo() + "/api/embeddings", payload);
            var body = await response.Content.ReadAsStringAsync();

            // Any HTTP status counts as success here, since the status code is never checked.
            Console.WriteLine("[WARMUP OK] "+body);
            _jaAquecido = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARMUP ERRO] {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the embedding warmup, this keeps no flag and sends a request on every call.
    /// </summary>
    public static async Task WarmupChatModelAsync(string modelo)
    {
        using var client = new HttpClient();

        // Vai ser simples e direto, só pra gerar algo, usando stream:false pra sair rápido.
        var payload = new
        {
            model = modelo,
            stream = false,
            messages = new[]
            {
            new { role = "user", content = "Olá, você está online?" }
        }
        };

        // Creating the client and payload sits outside the try; only the request and the body read
        // are guarded.
        try
        {
            var response = await client.PostAsJsonAsync(EnderecoModelo() + "/api/chat", payload);
            var body = await response.Content.ReadAsStringAsync();
            // Printed for any status code; only an exception leads to the failure message.
            Console.WriteLine($"✅ Warmup do modelo {modelo} concluído.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Warmup do modelo {modelo} falhou: {ex.Message}");
        }
    }

}
