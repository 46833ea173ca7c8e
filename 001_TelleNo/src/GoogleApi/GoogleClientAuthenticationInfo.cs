/*
 * Carries the same OAuth client fields as ClientAuthenticationInfo; this subclass adds no members.
 */
namespace GoogleApi
{
    public class GoogleClientAuthenticationInfo : ClientAuthenticationInfo
    {
    }
}
