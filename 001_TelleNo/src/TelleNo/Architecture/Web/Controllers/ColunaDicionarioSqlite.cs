/*
 * Sealed row shape in which Nome and Tipo start empty rather than null, and OrdemPk starts at
 * zero.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    public sealed class ColunaDicionarioSqlite
    {
        public string Nome { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public int OrdemPk { get; set; }
    }
}
