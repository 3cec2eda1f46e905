/*
 * Keeps each named station signing key as a P-256 private key, PKCS#8-encoded and base64-wrapped,
 * under a prefixed entry in the injected secret store. Open reads and decodes an entry into a
 * signing key, Create replaces any entry under that name with a fresh keypair, and both hand out a
 * private wrapper that signs ES256.
 */
using System;
using System.Security.Cryptography;
using Garvora.Core.Platform;
using Garvora.Sync.Autonomy;

namespace Garvora.Pos.App.Platform;

/// <summary>The POS′ own station key store in the machine secret store: each P-256 keypair is kept as
/// <c>station-key:&lt;name&gt;</c> = PKCS#8 base64. <c>Level</c> reports its strength: "software".</summary>
public sealed class LinuxStationKeys : IStationKeyStore
{
    public const string Level = "software";
    private const string Prefix = "station-key:";
    private readonly ISecretStore _secrets;
    public LinuxStationKeys(ISecretStore secrets) { _secrets = secrets; }

    public IStationKey? Open(string name)
    {
        var data = _secrets.Read(Prefix + name);
        // A missing or empty entry means no key under this name, and the caller gets null rather
        // than an exception.
        if (string.IsNullOrEmpty(data)) return null;
        var ec = ECDsa.Create();
        try
        {
            ec.ImportPkcs8PrivateKey(Convert.FromBase64String(data), out _);
            // Only 256-bit keys are accepted: a key of any other size, bad base64 or an unreadable
            // PKCS#8 blob disposes the ECDsa and yields null.
            if (ec.KeySize != 256) { ec.Dispose(); return null; }
            return new LinuxStationKey(ec);
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { ec.Dispose(); return null; }
    }

    public IStationKey Create(string name)
    {
        Delete(name); // one keypair per name — the new key replaces the old one
        var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        _secrets.Write(Prefix + name, Convert.ToBase64String(ec.ExportPkcs8PrivateKey()));
        return new LinuxStationKey(ec);
    }

    public void Delete(string name) => _secrets.Delete(Prefix + name);

    private sealed class LinuxStationKey : IStationKey, IDisposable
    {
        private readonly ECDsa _ec;
        /// <summary>
        /// The public point is exported once for the JWK; the wrapper owns the ECDsa and frees it
        /// in Dispose.
        /// </summary>
        public LinuxStationKey(ECDsa ec) { _ec = ec; Jwk = EcJwk.Of(ec.ExportParameters(false).Q); }
        public EcJwk Jwk { get; }
        public string Level => LinuxStationKeys.Level;
        /// <summary>
        /// P1363 gives the fixed r||s form that JWS ES256 uses, 64 bytes on P-256, rather than DER.
        /// </summary>
        public byte[] SignEs256(byte[] data) => _ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        public void Dispose() => _ec.Dispose();
    }
}
