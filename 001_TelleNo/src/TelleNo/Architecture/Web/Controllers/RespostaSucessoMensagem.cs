namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>Stands for an anonymous <c>new { success, message }</c> answer (a dictionary save that went through).</summary>
    public sealed class RespostaSucessoMensagem<T1, T2>
    {
        public RespostaSucessoMensagem(T1 success, T2 message)
        {
            this.success = success;
            this.message = message;
        }

        public T1 success { get; }
        public T2 message { get; }
    }
}
