using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalneRo.Core.Licensing;

/// <summary>
/// Checks a licence key offline. A key is base64url(UTF-8 JSON of a LicensePayload) + "." +
/// base64url(signature), the signature being ECDSA P-256 with SHA-256 (IEEE P1363 form) over the
/// payload bytes exactly as they appear in the key.
/// </summary>
public sealed class TalneRoLicenseValidator
{
    /// <summary>
    /// The maker's public key. Its private half is not part of this code base, so only keys the
    /// maker signed validate against it.
    /// </summary>
    private const string EmbeddedPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5UJ9Tv6Vqv1Vd+00Q1GcSloxRVr+
        kAuNU3AkAP3zr0wRg5dfon/fyHkNoRU70Q0PqN3/QRltaGsjBcBlgtvE7Q==
        -----END PUBLIC KEY-----
        """;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _publicKeyPem;

    /// <summary>
    /// A null key selects the embedded public key; any other value is a PEM "PUBLIC KEY" block.
    /// </summary>
    public TalneRoLicenseValidator(string? publicKeyPem)
    {
        _publicKeyPem = publicKeyPem ?? EmbeddedPublicKeyPem;
    }

    /// <summary>
    /// Checks presence, form, signature, machine fingerprint (ignoring case) and, when
    /// validateExpiry is set, that ExpiresOn is not before today (the local date when null). The
    /// first failing check gives the message.
    /// </summary>
    public LicenseValidationResult Validate(
        string? licenseKey,
        string machineFingerprint,
        DateOnly? today = null,
        bool validateExpiry = true)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return LicenseValidationResult.Invalid("Aucune clé de licence saisie.");
        }

        var parts = licenseKey.Trim().Split('.');
        byte[] payloadBytes;
        byte[] signature;
        try
        {
            if (parts.Length != 2)
            {
                return LicenseValidationResult.Invalid("Clé de licence illisible.");
            }

            payloadBytes = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
        }
        catch (FormatException)
        {
            return LicenseValidationResult.Invalid("Clé de licence illisible.");
        }

        using (var publicKey = ECDsa.Create())
        {
            publicKey.ImportFromPem(_publicKeyPem);
            if (!publicKey.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
            {
                return LicenseValidationResult.Invalid("Signature de la clé de licence invalide.");
            }
        }

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, JsonOptions);
        }
        catch (JsonException)
        {
            payload = null;
        }

        if (payload is null)
        {
            return LicenseValidationResult.Invalid("Contenu de la clé de licence illisible.");
        }

        if (!string.Equals(payload.MachineFingerprint, machineFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseValidationResult.Invalid("Cette licence est liée à un autre ordinateur.");
        }

        if (validateExpiry && payload.ExpiresOn < (today ?? DateOnly.FromDateTime(DateTime.Today)))
        {
            return LicenseValidationResult.Invalid($"Licence expirée depuis le {payload.ExpiresOn:dd/MM/yyyy}.");
        }

        return new LicenseValidationResult(true, "Licence valide.", payload);
    }
}

public sealed record LicenseValidationResult(bool IsValid, string Message, LicensePayload? Payload)
{
    public static LicenseValidationResult Invalid(string message) => new(false, message, null);
}

/// <summary>
/// The signed content of a licence key, serialized as camelCase JSON.
/// </summary>
public sealed class LicensePayload
{
    public string LicenseId { get; init; } = string.Empty;

    public string CustomerName { get; init; } = string.Empty;

    public string Plan { get; init; } = string.Empty;

    public DateOnly IssuedOn { get; init; }

    /// <summary>
    /// The last day of validity.
    /// </summary>
    public DateOnly ExpiresOn { get; init; }

    public string MachineFingerprint { get; init; } = string.Empty;

    public int MaxSeats { get; init; }

    public IReadOnlyList<string> Features { get; init; } = [];
}
