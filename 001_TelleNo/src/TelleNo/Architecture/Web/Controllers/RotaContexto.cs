namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Stands for the anonymous route values <c>new { ctx = ... }</c> that
    /// modulos_passagem passes to RedirectToAction.
    /// </summary>
    public class RotaContexto<T>
    {
        public T ctx { get; }

        public RotaContexto(T ctx)
        {
            this.ctx = ctx;
        }
    }
}
