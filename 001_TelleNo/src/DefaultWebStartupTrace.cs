/*
 * Keeps each request's last reported stage in memory. It writes a line to log/log_geral.txt under
 * mpathr() only when a stage comes with an exception, naming the stage reached before it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

public static class DefaultWebStartupTrace
{
    public static void Write(string requestId, string stage, Exception? error = null, object? details = null)
    {
        if(error == null)
        {
            // "core-call-after" marks normal completion, so the request is forgotten.
            if(stage == "core-call-after") LastStageByRequest.TryRemove(requestId, out _);
            else LastStageByRequest[requestId] = stage;
            return;
        }

        try
        {
            var controller = new BaseController();
            var mpathr = controller.mpathr();
            var directory = Path.Combine(mpathr, "log");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "log_geral.txt");
            var line = $"[{DateTimeOffset.Now:O}] DEFAULTWEB-DIAG pid={Environment.ProcessId} request={requestId} stage={stage}";
            // Removing it here means a failed request leaves no entry behind.
            if(LastStageByRequest.TryRemove(requestId, out var previousStage))
                line += " last-stage=" + previousStage;
            if(details != null)
                line += " context=" + JsonSerializer.Serialize(details);
            if(error != null) line += $" exception={error.GetType().FullName} hresult=0x{error.HResult:X8}\n{error}";

            // WriteThrough and Flush(true) push the line to disk at once; ReadWrite sharing lets
            // other writers append too.
            using var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.WriteThrough);
            var bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);
            file.Write(bytes);
            file.Flush(true);
        }
        catch
        {
        }
    }


    private static readonly ConcurrentDictionary<string, string> LastStageByRequest = new();

    public static void Start(string requestId)
    {
        // Only stored; it reaches the file only if the request later fails before a newer stage
        // replaces it.
        Write(requestId, $"request-start arch={RuntimeInformation.ProcessArchitecture} runtime={Environment.Version} build={typeof(DefaultWebStartupTrace).Assembly.ManifestModule.ModuleVersionId}");
    }
}
