namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>Decompiler leftover for an anonymous <c>new { status, message }</c> answer (the pages read x.status and x.message).</summary>
    public sealed class af<T1, T2>
    {
        public af(T1 status, T2 message)
        {
            this.status = status;
            this.message = message;
        }

        public T1 status { get; }
        public T2 message { get; }
    }
}
