/*
 * Downloads a Google spreadsheet as Excel bytes. The constructor sets the user's access token as
 * the Bearer header of the service's own HttpClient. GetFileStream asks Drive to export the file
 * as .xlsx and returns the whole body in memory. Dispose releases the client.
 */
namespace GoogleApi
{
    /// <summary>
    /// Reads a Google spreadsheet as an .xlsx stream through the Drive export of Google's public
    /// API with the user's access token.
    /// </summary>
    public sealed class GoogleSheetsService : IDisposable
    {
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        readonly ClientAuthenticationInfo clientInfo;

        public GoogleSheetsService(ClientAuthenticationInfo clientInfo, string accessToken)
        {
            this.clientInfo = clientInfo;
            // A null token is sent as an empty Bearer value.
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken ?? "");
        }

        public Stream GetFileStream(string spreadsheetId)
        {
            string url = "https://www.googleapis.com/drive/v3/files/" + Uri.EscapeDataString(spreadsheetId ?? "") +
                         "/export?mimeType=" + Uri.EscapeDataString("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            using var response = http.GetAsync(url).GetAwaiter().GetResult();
            // A 401 or 403 becomes a GoogleAuthException carrying the status as text, with the
            // last argument true only for 401. Any other failure throws from
            // EnsureSuccessStatusCode.
            if ((int)response.StatusCode == 401 || (int)response.StatusCode == 403)
                throw new TelleNo.Architecture.Web.Services.GoogleAuthException("Acesso recusado pelo Google (" + (int)response.StatusCode + ").", ((int)response.StatusCode).ToString(), (int)response.StatusCode == 401);
            response.EnsureSuccessStatusCode();
            // The body is buffered whole, so the returned stream starts at position 0, stays
            // usable after Dispose, and must be closed by the caller.
            var ms = new MemoryStream(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
            return ms;
        }

        public void Dispose() => http.Dispose();
    }
}
