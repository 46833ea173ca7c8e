// Generic classes that stand for anonymous objects the actions answer with. One class per name;
// the property names are the plain meaning of the values.
namespace TelleNo.Architecture.Web.Controllers
{
    public sealed class di<T> { public di(T status) { this.status = status; } public T status { get; } }
    public sealed class ji<T> { public ji(T message) { this.message = message; } public T message { get; } }
    public sealed class jj<T1, T2> { public jj(T1 msg, T2 msgt) { this.msg = msg; this.msgt = msgt; } public T1 msg { get; } public T2 msgt { get; } }
    public sealed class jl<T> { public jl(T alertId) { this.alertId = alertId; } public T alertId { get; } }
    public sealed class jr<T> { public jr(T error) { this.error = error; } public T error { get; } }
    public sealed class BBL<T> { public BBL(T instrucoes) { this.instrucoes = instrucoes; } public T instrucoes { get; } }
    public sealed class BOK<T> { public BOK(T ok) { this.ok = ok; } public T ok { get; } }
    public sealed class ERR<T> { public ERR(T erro) { this.erro = erro; } public T erro { get; } }
    public sealed class ie<T1, T2> { public ie(T1 success, T2 analise) { this.success = success; this.analise = analise; } public T1 success { get; } public T2 analise { get; } }
    public sealed class iv<T1, T2, T3, T4, T5, T6>
    {
        public iv(T1 id, T2 nome, T3 modo, T4 tipoDocumento, T5 dataHora, T6 resultado) { this.id = id; this.nome = nome; this.modo = modo; this.tipoDocumento = tipoDocumento; this.dataHora = dataHora; this.resultado = resultado; }
        public T1 id { get; } public T2 nome { get; } public T3 modo { get; } public T4 tipoDocumento { get; } public T5 dataHora { get; } public T6 resultado { get; }
    }
}
