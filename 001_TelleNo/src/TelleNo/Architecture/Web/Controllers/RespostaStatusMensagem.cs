namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>Stands for an anonymous <c>new { status, message }</c> answer (the pages read x.status and x.message).</summary>
    public sealed class RespostaStatusMensagem<T1, T2>
    {
        public RespostaStatusMensagem(T1 status, T2 message)
        {
            this.status = status;
            this.message = message;
        }

        public T1 status { get; }
        public T2 message { get; }
    }
}
