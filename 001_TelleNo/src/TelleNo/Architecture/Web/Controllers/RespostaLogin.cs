namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>Stands for an anonymous <c>new { success, url }</c> answer, as btnLoginMarketingIntegracao answers a login.</summary>
    public sealed class RespostaLogin<T1, T2>
    {
        public RespostaLogin(T1 success, T2 url)
        {
            this.success = success;
            this.url = url;
        }

        public T1 success { get; }
        public T2 url { get; }
    }
}
