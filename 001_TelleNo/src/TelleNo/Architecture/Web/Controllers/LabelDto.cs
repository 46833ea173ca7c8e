/*
 * Data shapes with only auto-properties and no logic: SalvarInputLinha wraps a list of DicLinha
 * entries holding one field's display settings each, and LabelDto pairs a campo with a key and a
 * label.
 */
using System.Collections.Generic;

namespace TelleNo.Architecture.Web.Controllers
{
    public class SalvarInputLinha
    {
        public List<DicLinha> Linhas { get; set; }
    }
    public class DicLinha
    {
        /// <summary>
        /// Every setting, flags such as Visivel and NaoMostrarTotais included, is typed string, so
        /// any parsing is left to the code that reads it.
        /// </summary>
        public string NaoMostrarTotais { get; set; }
        public string Campo { get; set; }
        public string cpercentuais { get; set; }
        public string Amigavel { get; set; }
        public string Visivel { get; set; }
        public string Formato { get; set; }
        public string Tamanho { get; set; }
        public string DataExpandida { get; set; }
        public string Tooltip { get; set; }
        public string CabecalhoModo { get; set; }
    }

    public class LabelDto
    {
        public string campo { get; set; }
        public string key { get; set; }
        public string label { get; set; }
    }
}
