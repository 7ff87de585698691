using System.Security.Cryptography;
using System.Text;

namespace TalneRo.App;

/// <summary>
/// Encrypts text for the current Windows user (DPAPI) as Base64.
/// </summary>
public static class WindowsSecretProtector
{
    /// <summary>
    /// Blank text gives an empty string.
    /// </summary>
    public static string Protect(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Blank text, or text this user cannot decrypt, gives null.
    /// </summary>
    public static string? Unprotect(string? protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return null;
        }

        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
