/*
 * Holds the text fields of one receipt record, with every property defaulting to an empty string
 * rather than null.
 */
namespace TelleNo.Services;

public class ReciboWhats
{
    public string Data { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Origem { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Resumo { get; set; } = "";
    public string Status { get; set; } = "";
    public string StatusData { get; set; } = "";
    public string ErroCodigo { get; set; } = "";
    public string ErroDescricao { get; set; } = "";

}
