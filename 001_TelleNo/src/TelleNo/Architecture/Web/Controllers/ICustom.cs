namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// state is typed object, so its shape is whatever the client posts and must be inspected
    /// before use.
    /// </summary>
    public class ICustom
    {
        public object state { get; set; }
        public string publico  { get; set; }
        public string criador { get; set; }
        public string cenario { get; set; }
        public string salvar { get; set; }
    }
}
