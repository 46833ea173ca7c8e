namespace TelleNo.Architecture.Web.Services;

/// <summary>A refused Google authorisation; RequiresReauth when the user must log in again.</summary>
public class GoogleAuthException : Exception
{
    public GoogleAuthException(string message, string errorCode = "", bool requiresReauth = false, Exception? inner = null)
        : base(message, inner)
    {
        ErrorCode = errorCode;
        RequiresReauth = requiresReauth;
    }

    public string ErrorCode { get; }
    public bool RequiresReauth { get; }
}
