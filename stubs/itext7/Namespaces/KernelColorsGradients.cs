// Keeps namespace iText.Kernel.Colors.Gradients (itext7, not served here) in existence: the program names it in usings only.
namespace iText.Kernel.Colors.Gradients
{
    internal static class NamespaceAnchor
    {
    }
}
