// Generic classes that stand for anonymous objects of DefaultDashboardController. No page of the
// repo reads them, so the property names are the plain meaning of the values.
namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>The color of a palette entry (ObtenhaCorPaletaGeral).</summary>
    public sealed class RespostaCor<T> { public RespostaCor(T cor) { this.cor = cor; } public T cor { get; } }
    /// <summary>An empty color and the error text (ObtenhaCorPaletaGeral).</summary>
    public sealed class RespostaCorErro<T1, T2> { public RespostaCorErro(T1 cor, T2 erro) { this.cor = cor; this.erro = erro; } public T1 cor { get; } public T2 erro { get; } }
    /// <summary>Export result: status and the download address (Exportar_excel).</summary>
    public sealed class RespostaExportacao<T1, T2> { public RespostaExportacao(T1 status, T2 url) { this.status = status; this.url = url; } public T1 status { get; } public T2 url { get; } }
    /// <summary>Login body sent to a JSON API: user and password.</summary>
    public sealed class CredenciaisLogin<T1, T2> { public CredenciaisLogin(T1 username, T2 password) { this.username = username; this.password = password; } public T1 username { get; } public T2 password { get; } }
}
