namespace Lorrirex;

/// <summary>Result of an identity elevation check.</summary>
public sealed record LorrirexElevation(bool Elevated, DateTimeOffset? Until, string Method)
{
    /// <summary>Recognised <see cref="Method"/> values.</summary>
    public const string PasswordMethod = "password";
    /// <summary>
    /// Together with PasswordMethod, the only Method values defined here; any other string is
    /// outside the recognised set.
    /// </summary>
    public const string SignInMethod = "signin";
}

/// <summary>Request body for <c>POST /api/me/elevate</c> carrying the account password.</summary>
public sealed record LorrirexElevateRequest(string Password);
