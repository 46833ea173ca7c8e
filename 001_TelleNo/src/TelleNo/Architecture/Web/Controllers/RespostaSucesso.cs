namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>Stands for an anonymous <c>new { success }</c> answer (AssistentePessoal/Sair "always reports success").</summary>
    public sealed class RespostaSucesso<T1>
    {
        public RespostaSucesso(T1 success)
        {
            this.success = success;
        }

        public T1 success { get; }
    }
}
