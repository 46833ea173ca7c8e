namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>Stands for an anonymous <c>new { status, message }</c> answer of a restore.</summary>
    public sealed class RespostaRestauracao<T1, T2>
    {
        public RespostaRestauracao(T1 status, T2 message)
        {
            this.status = status;
            this.message = message;
        }

        public T1 status { get; }
        public T2 message { get; }
    }
}
