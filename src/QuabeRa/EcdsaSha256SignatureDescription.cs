/*
 * Lets SignedXml sign and verify with ECDSA keys over SHA-256. It supplies a SHA-256 digest plus a
 * formatter and a deformatter that wrap an ECDsa key. The key is fixed at construction and can be
 * replaced through SetKey.
 */
using System.Security.Cryptography;

namespace QuabeRa
{
  /// <summary>
  /// Opis algorytmu podpisu http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256 dla SignedXml (klucze EC certyfikatu KSeF);
  /// podpis w postaci IEEE P1363 (r||s), jak wymaga XML-DSig
  /// </summary>
  public class EcdsaSha256SignatureDescription : SignatureDescription
  {
    public EcdsaSha256SignatureDescription()
    {
      // The key and digest algorithms are recorded as assembly-qualified type names of the
      // abstract ECDsa and SHA256 types.
      KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
      DigestAlgorithm = typeof(SHA256).AssemblyQualifiedName;
    }

    public override HashAlgorithm CreateDigest() => SHA256.Create();

    /// <summary>
    /// The key is cast to ECDsa, so passing an RSA or other key throws InvalidCastException here
    /// rather than at signing time.
    /// </summary>
    public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key) => new Podpis((ECDsa)key);

    public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) => new Weryfikacja((ECDsa)key);

    /// <summary>
    /// The primary-constructor key is captured as a mutable field, which SetKey overwrites.
    /// </summary>
    private sealed class Podpis(ECDsa key) : AsymmetricSignatureFormatter
    {
      public override void SetKey(AsymmetricAlgorithm k) => key = (ECDsa)k;
      /// <summary>
      /// The hash name is ignored because CreateDigest always supplies SHA-256.
      /// </summary>
      public override void SetHashAlgorithm(string strName) { }
      /// <summary>
      /// Signs the precomputed hash directly; no further hashing happens here.
      /// </summary>
      public override byte[] CreateSignature(byte[] rgbHash) => key.SignHash(rgbHash);
    }

    private sealed class Weryfikacja(ECDsa key) : AsymmetricSignatureDeformatter
    {
      public override void SetKey(AsymmetricAlgorithm k) => key = (ECDsa)k;
      public override void SetHashAlgorithm(string strName) { }
      public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) => key.VerifyHash(rgbHash, rgbSignature);
    }
  }
}
