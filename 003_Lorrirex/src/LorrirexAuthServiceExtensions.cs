/*
 * Adds an IsAdmin overload that treats a principal as admin when its user role is Admin or the
 * auth service reports its user id as admin.
 */
namespace Lorrirex;

public static class LorrirexAuthServiceExtensions
{
    public static bool IsAdmin(
        this ILorrirexAuthService auth,
        AuthenticatedPrincipal principal)
    {
        ArgumentNullException.ThrowIfNull(auth);
        ArgumentNullException.ThrowIfNull(principal);

        // Short-circuiting means the service is only asked when the role is not Admin.
        return principal.User.Role == LorrirexRole.Admin || auth.IsAdmin(principal.User.Id);
    }
}

public sealed class LorrirexAuthException : Exception
{
    public LorrirexAuthException(string message)
        : base(message)
    {
    }
}
