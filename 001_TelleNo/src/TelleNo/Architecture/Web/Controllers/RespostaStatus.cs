namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>Stands for an anonymous <c>new { status }</c> answer (the pages read x.status).</summary>
    public sealed class RespostaStatus<T1>
    {
        public RespostaStatus(T1 status)
        {
            this.status = status;
        }

        public T1 status { get; }
    }
}
