/*
 * Every member is a string, and nothing here validates or parses them. Values that look numeric,
 * such as fontsize, valor1 and valor2, therefore reach callers as text.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    public class CenInput
    {
        public string cpercentuais { get; set; }
        public string naomostrar { get; set; }
        public string formatacao { get; set; }
        public string backcolor { get; set; }
        public string forecolor { get; set; }
        public string fontsize { get; set; }
        public string fontname { get; set; }
        public string amigavel { get; set; }
        /// <summary>
        /// The explicit null start values match the default of any string property, so these five
        /// behave like the rest.
        /// </summary>
        public string cenario { get; set; } = null;
        public string formula { get; set; } = null;
        public string ngrafico { get; set; } = null;
        public string criador { get; set; } = null;
        public string adm { get; set; } = null;
        public string condicao { get; set; }
        public string valor1 { get; set; }
        public string valor2 { get; set; }
        /// <summary>
        /// The Anterior members sit beside condicao, valor1 and valor2, so one input can carry two
        /// sets of those three values.
        /// </summary>
        public string condicaoAnterior { get; set; }
        public string valor1Anterior { get; set; }
        public string valor2Anterior { get; set; }
        public string ruleId { get; set; }
        public string celula { get; set; }
        public string totalcelula { get; set; }
        public string totalgeral { get; set; }
        public string todalinha { get; set; }
    }
}
