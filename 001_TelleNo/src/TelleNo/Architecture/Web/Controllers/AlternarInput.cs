/*
 * Carries two strings and a nullable ativo flag that stays null when absent.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    public class AlternarInput
    {
        public string campo { get; set; }
		
        public bool? ativo { get; set; }
		
        public string modulo { get; set; }
    }
}
