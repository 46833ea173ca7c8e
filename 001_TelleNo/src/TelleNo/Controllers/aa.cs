namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Decompiler leftover: stands for the anonymous route values <c>new { ctx = ... }</c> that
    /// modulos_passagem passes to RedirectToAction.
    /// </summary>
    public class aa<T>
    {
        public T ctx { get; }

        public aa(T ctx)
        {
            this.ctx = ctx;
        }
    }
}
