// Keeps namespace iText.IO.Font.Constants (itext7, not served here) in existence: the program names it in usings only.
namespace iText.IO.Font.Constants
{
    internal static class NamespaceAnchor
    {
    }
}
