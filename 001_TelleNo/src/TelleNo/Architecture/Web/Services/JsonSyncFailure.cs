/*
 * Turns a failed load's exception into one line for its log and e-mail. Wrapper layers are peeled
 * off, the message is capped, and HTTP status errors and timeouts get their own wording.
 */
namespace TelleNo.Architecture.Web.Services;

/// <summary>The failure text of a JSON load for its log and e-mail: the innermost message, with its type.</summary>
public static class JsonSyncFailure
{
    public static string Describe(Exception ex)
    {
        if (ex is AggregateException agg && agg.InnerExceptions.Count == 1) ex = agg.InnerExceptions[0];
        // Goes down while the exception is a reflection wrapper or has a blank message, so the
        // first layer that says something is reported.
        while (ex.InnerException != null && (ex is System.Reflection.TargetInvocationException || string.IsNullOrWhiteSpace(ex.Message)))
            ex = ex.InnerException;
        var message = (ex.Message ?? "").Trim();
        // For example, a 700-character message keeps its first 500 characters plus an ellipsis.
        if (message.Length > 500) message = message.Substring(0, 500) + "…";
        return ex switch
        {
            HttpRequestException http when http.StatusCode != null => $"A API respondeu {(int)http.StatusCode} ({http.StatusCode}). {message}",
            TaskCanceledException or TimeoutException => "Tempo esgotado ao consultar a API. " + message,
            _ => ex.GetType().Name + ": " + message
        };
    }
}
