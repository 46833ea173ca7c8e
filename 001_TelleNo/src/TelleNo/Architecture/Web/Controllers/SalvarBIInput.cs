/*
 * Wraps the single string dados, which is null until set.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    public class SalvarBIInput
    {
        public string dados { get; set;}
    }
}
