/*
 * Keeps the station's signing key in the Windows CNG key store, trying the TPM provider first and
 * then the software provider. Open returns the first existing key under the name. Create deletes
 * any key of that name from both providers, then makes a P-256 ECDSA key. The wrapped key reports
 * its level and public JWK and signs ES256.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Garvora.Sync.Autonomy;

/// <summary>Ключи станции в хранилище ключей Windows (CNG): сначала поставщик TPM, без него — программный.</summary>
[SupportedOSPlatform("windows")]
public sealed class CngStationKeys : IStationKeyStore
{
    private static readonly CngProvider Tpm = new("Microsoft Platform Crypto Provider");

    public IStationKey? Open(string name)
    {
        foreach (var provider in new[] { Tpm, CngProvider.MicrosoftSoftwareKeyStorageProvider })
        {
            try
            {
                if (CngKey.Exists(name, provider)) return new CngStationKey(CngKey.Open(name, provider), provider == Tpm ? "tpm" : "software");
            }
            catch (CryptographicException) { }
        }
        return null;
    }

    public IStationKey Create(string name)
    {
        // Clearing both providers first means a stale TPM key can't shadow a new software key,
        // since Open checks TPM first.
        Delete(name);
        foreach (var provider in new[] { Tpm, CngProvider.MicrosoftSoftwareKeyStorageProvider })
        {
            try
            {
                // Only a TPM failure is caught, so a software-provider failure propagates.
                var key = CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters { Provider = provider });
                return new CngStationKey(key, provider == Tpm ? "tpm" : "software");
            }
            catch (CryptographicException) when (provider == Tpm) { }
        }
        throw new CryptographicException("station key");
    }

    public void Delete(string name)
    {
        foreach (var provider in new[] { Tpm, CngProvider.MicrosoftSoftwareKeyStorageProvider })
        {
            try
            {
                if (CngKey.Exists(name, provider)) CngKey.Open(name, provider).Delete();
            }
            catch (CryptographicException) { }
        }
    }

    private sealed class CngStationKey : IStationKey
    {
        private readonly ECDsaCng _ec;

        public CngStationKey(CngKey key, string level)
        {
            _ec = new ECDsaCng(key);
            Level = level;
            // The JWK is computed once from the public point.
            Jwk = EcJwk.Of(_ec.ExportParameters(false).Q);
        }

        public EcJwk Jwk { get; }
        public string Level { get; }

        /// <summary>
        /// P1363 format is r||s, 64 bytes for P-256, as JWS ES256 expects.
        /// </summary>
        public byte[] SignEs256(byte[] data) =>
            _ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
