/*
 * Tests TalneRoLicenseValidator on keys built as the base64url JSON payload, a dot, and the
 * base64url ECDSA P-256 SHA-256 signature. The keys are signed with a key pair created for each
 * test instance, and the validator receives that pair's public key as PEM. A good key must
 * validate. Altered, foreign-machine, expired, malformed and blank keys must each be refused with
 * a message. A validator built with null must refuse keys from the test pair.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalneRo.Core.Licensing;

namespace TalneRo.Tests.Core;

public sealed class LicenseValidatorTests
{
    private static readonly DateOnly Today = new(2025, 6, 1);
    /// <summary>
    /// xUnit creates a new class instance per test, so each test signs with its own fresh key pair.
    /// </summary>
    private readonly ECDsa _testKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private string SignKey(DateOnly expiresOn, string machine = "PC-1", Func<byte[], byte[]>? alterPayload = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new LicensePayload { LicenseId = "LIC-1", CustomerName = "Labo", Plan = "PRO", IssuedOn = Today, ExpiresOn = expiresOn, MachineFingerprint = machine },
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var signature = _testKey.SignData(payload, HashAlgorithmName.SHA256);
        // The signature always covers the original payload; alterPayload changes only the bytes
        // that get encoded, so the signature no longer matches them.
        return Base64Url.EncodeToString(alterPayload?.Invoke(payload) ?? payload) + "." + Base64Url.EncodeToString(signature);
    }

    private TalneRoLicenseValidator Validator() => new(_testKey.ExportSubjectPublicKeyInfoPem());

    [Fact]
    public void A_key_signed_with_the_test_key_validates()
    {
        // The machine is passed in lowercase, so fingerprints are compared without regard to case.
        // Expiry on the current day still counts as valid.
        var result = Validator().Validate(SignKey(Today), "pc-1", Today);

        Assert.True(result.IsValid, result.Message);
        Assert.Equal("LIC-1", result.Payload!.LicenseId);
    }

    [Theory]
    [InlineData("altered")]
    [InlineData("other-machine")]
    [InlineData("expired")]
    [InlineData("garbage")]
    [InlineData("missing")]
    public void A_broken_key_is_refused_with_a_message(string fault)
    {
        var key = fault switch
        {
            "altered" => SignKey(Today.AddYears(1), alterPayload: p => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(p).Replace("LIC-1", "LIC-2"))),
            "other-machine" => SignKey(Today.AddYears(1), machine: "PC-2"),
            "expired" => SignKey(Today.AddDays(-1)),
            "garbage" => "not-a-licence.key!",
            _ => " "
        };

        var result = Validator().Validate(key, "PC-1", Today);

        Assert.False(result.IsValid);
        Assert.Null(result.Payload);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
        // Turning off the expiry check rescues only the expired key; the signature, machine and
        // format checks still refuse the others.
        Assert.Equal(fault == "expired", Validator().Validate(key, "PC-1", Today, validateExpiry: false).IsValid);
    }

    [Fact]
    public void The_embedded_key_refuses_a_key_signed_elsewhere()
    {
        // With null, the validator falls back to its own key, which never matches the test pair.
        Assert.False(new TalneRoLicenseValidator(null).Validate(SignKey(Today), "PC-1", Today).IsValid);
    }
}
