/*
 * Class with three strings and a double Value that starts at zero.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    public class ICustomize
    {
        public string cond { get; set; }
        public double Value { get; set; }
        public string ColumnValueType { get; set; }
        public string RowValueType { get; set; }
    }
}
