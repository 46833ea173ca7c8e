namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>Stands for an anonymous <c>new { success, error }</c> answer (a failed dictionary save).</summary>
    public sealed class RespostaSucessoErro<T1, T2>
    {
        public RespostaSucessoErro(T1 success, T2 error)
        {
            this.success = success;
            this.error = error;
        }

        public T1 success { get; }
        public T2 error { get; }
    }
}
