namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>Decompiler leftover for an anonymous <c>new { status, message }</c> answer of a connection test.</summary>
    public sealed class ci<T1, T2>
    {
        public ci(T1 status, T2 message)
        {
            this.status = status;
            this.message = message;
        }

        public T1 status { get; }
        public T2 message { get; }
    }
}
