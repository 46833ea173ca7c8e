/// <summary>
/// A person's name, WhatsApp and e-mail, each a settable string.
/// </summary>
public class ListaUsuario
{
    public string Nome { get; set; }
    public string Whatsapp { get; set; }
    public string Email { get; set; }
}
