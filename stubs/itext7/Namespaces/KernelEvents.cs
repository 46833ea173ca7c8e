// Keeps namespace iText.Kernel.Events (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.Events
{
    internal static class NamespaceAnchor
    {
    }
}
