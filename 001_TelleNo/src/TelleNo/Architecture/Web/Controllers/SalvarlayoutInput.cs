/*
 * Most options are nullable bools, which stay null when not set and so stay distinct from false.
 * bifontsize and zero are plain strings.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    public class SalvarlayoutInput
    {
        public bool? fixarexpl { get; set; }
        public string bifontsize  { get; set; } 
        public bool? mostrarncampos  { get; set; } 
        public string zero { get; set; } 
        public bool? monetario  { get; set; } 
        /// <summary>
        /// Nullable like the others, so it has three states: true, false or unset.
        /// </summary>
        public bool? mostrarTotaisNoInicio { get; set; }
        public bool? areaselecao { get; set; }
        public bool? totlinha { get; set; }
        public bool? totcoluna { get; set; }
        public bool? subtotlinha { get; set; }
        public bool? subtotcoluna { get; set; }
        public bool? ordemalfa { get; set; }
    }
}
