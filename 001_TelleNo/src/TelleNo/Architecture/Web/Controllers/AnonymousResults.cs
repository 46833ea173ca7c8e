// Generic classes that stand for anonymous objects the actions answer with. One class per name;
// the property names are the plain meaning of the values.
namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Each class takes its values once in the constructor and exposes them through get-only
    /// properties, so a built result cannot change. The type parameters let an action pass any
    /// value type, for example RespostaOk&lt;bool&gt;.
    /// </summary>
    public sealed class RespostaStatusFormatacao<T> { public RespostaStatusFormatacao(T status) { this.status = status; } public T status { get; } }
    public sealed class RespostaJaAdicionado<T> { public RespostaJaAdicionado(T message) { this.message = message; } public T message { get; } }
    public sealed class RespostaAdicionarIA<T1, T2> { public RespostaAdicionarIA(T1 msg, T2 msgt) { this.msg = msg; this.msgt = msgt; } public T1 msg { get; } public T2 msgt { get; } }
    public sealed class RespostaIdAlerta<T> { public RespostaIdAlerta(T alertId) { this.alertId = alertId; } public T alertId { get; } }
    public sealed class RespostaErroFormatacao<T> { public RespostaErroFormatacao(T error) { this.error = error; } public T error { get; } }
    public sealed class RespostaInstrucoes<T> { public RespostaInstrucoes(T instrucoes) { this.instrucoes = instrucoes; } public T instrucoes { get; } }
    public sealed class RespostaOk<T> { public RespostaOk(T ok) { this.ok = ok; } public T ok { get; } }
    /// <summary>
    /// The property names are lower-case as written, so a serializer that keeps names or
    /// camel-cases them writes these same keys.
    /// </summary>
    public sealed class RespostaErro<T> { public RespostaErro(T erro) { this.erro = erro; } public T erro { get; } }
    public sealed class RespostaSucessoAnalise<T1, T2> { public RespostaSucessoAnalise(T1 success, T2 analise) { this.success = success; this.analise = analise; } public T1 success { get; } public T2 analise { get; } }
    /// <summary>
    /// Carries six independent values, each typed by its own parameter, exposed under the names the
    /// constructor takes.
    /// </summary>
    public sealed class ResumoAnalise<T1, T2, T3, T4, T5, T6>
    {
        public ResumoAnalise(T1 id, T2 nome, T3 modo, T4 tipoDocumento, T5 dataHora, T6 resultado) { this.id = id; this.nome = nome; this.modo = modo; this.tipoDocumento = tipoDocumento; this.dataHora = dataHora; this.resultado = resultado; }
        public T1 id { get; } public T2 nome { get; } public T3 modo { get; } public T4 tipoDocumento { get; } public T5 dataHora { get; } public T6 resultado { get; }
    }
}
