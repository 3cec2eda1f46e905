using Garvora.Core.Platform;
using Garvora.Sync.Autonomy;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Pos.App.Platform;

// station-key store over the platform secret store. Keys are
// software level. The record is the PKCS#8
// private key; the public half recovers by d*G, so no
// second record and no risk of the two halves drifting apart.
public sealed class LinuxStationKeys(ISecretStore secrets) : IStationKeyStore
{
    public const string Level = "software";

    /// <summary>
    /// The first 40 hex characters (160 bits) of SHA-256 give every name a fixed-length, hex-only
    /// secret name. The same name always maps to the same secret.
    /// </summary>
    internal static string SecretName(string name)
        => "station-key." + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..40];

    public IStationKey? Open(string name)
    {
        var record = secrets.Read(SecretName(name));
        // A missing or empty record means no key, not an error.
        if (string.IsNullOrEmpty(record)) return null;
        ECDsa? ec = null;
        try
        {
            ec = ECDsa.Create();
            ec.ImportPkcs8PrivateKey(Convert.FromBase64String(record), out _);
            // Only 256-bit keys are accepted. The unused object is disposed before returning.
            if (ec.KeySize != 256) { ec.Dispose(); return null; }
            return new LinuxStationKey(ec);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // Bad Base64 or an unreadable key reads as no key.
            ec?.Dispose();
            return null;
        }
    }

    public IStationKey Create(string name)
    {
        // Any earlier record under this name is removed first, so Create always replaces it.
        Delete(name);
        var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        secrets.Write(SecretName(name), Convert.ToBase64String(ec.ExportPkcs8PrivateKey()));
        return new LinuxStationKey(ec);
    }

    public void Delete(string name)
        => secrets.Delete(SecretName(name));

    private sealed class LinuxStationKey : IStationKey, IDisposable
    {
        private readonly ECDsa _ec;

        public LinuxStationKey(ECDsa ec)
        {
            _ec = ec;
            // The public JWK is computed once, from the public point Q only.
            Jwk = EcJwk.Of(ec.ExportParameters(false).Q);
        }

        public EcJwk Jwk { get; }
        public string Level => LinuxStationKeys.Level;

        public byte[] SignEs256(byte[] data)
            => _ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        public void Dispose() => _ec.Dispose();
    }
}
