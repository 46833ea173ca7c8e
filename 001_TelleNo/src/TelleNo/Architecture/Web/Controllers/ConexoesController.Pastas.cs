namespace TelleNo.Architecture.Web.Controllers
{
    // Folders of UploadArquivo, written from its use: the temporary upload folder and the
    // folder of the companies' data files (each with an "input" sub folder).
    public partial class ConexoesController
    {
        private string full_path => Path.Combine(mpathr(), "wwwroot", "upload");

        private string dadosbi_path => Path.Combine(mpathr(), "..", "BIWebIAdb", "DadosBI");
    }
}
