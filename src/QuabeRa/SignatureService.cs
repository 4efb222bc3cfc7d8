/*
 * Produces an enveloped XAdES-BES signature over a whole XML document. Sign loads the text, picks
 * the certificate's RSA or EC private key, and adds two references: one to the document itself and
 * one to the xades:SignedProperties element built by QualifyingProperties. It then computes the
 * signature, appends it to the root and returns the resulting string. SignedProperties sits inside
 * a signature Object that is not yet in the document, so XadesSignedXml widens id lookup to find
 * it during ComputeSignature.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace QuabeRa
{
  /// <summary>
  /// Podpis XAdES-BES (otoczony) dokumentu AuthTokenRequest do uwierzytelnienia certyfikatem w KSeF
  /// </summary>
  public static class SignatureService
  {
    private const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";
    private const string EcdsaSha256Url = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";

    public static string Sign(string xml, X509Certificate2 cert)
    {
      // Whitespace is preserved so the digests cover exactly the text that is returned.
      var doc = new XmlDocument { PreserveWhitespace = true };
      doc.LoadXml(xml);

      // The RSA key is tried first and the EC key second; if the certificate has neither, a
      // CryptographicException is thrown before any signing work.
      AsymmetricAlgorithm key = (AsymmetricAlgorithm?)cert.GetRSAPrivateKey() ?? cert.GetECDsaPrivateKey()
        ?? throw new CryptographicException("Certyfikat nie ma klucza prywatnego RSA ani EC");
      var signed = new XadesSignedXml(doc) { SigningKey = key };
      // This Id must match Target="#Signature" written by QualifyingProperties.
      signed.Signature.Id = "Signature";
      signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
      // The signature method URL follows the key type chosen above, with RSA-SHA256 for RSA and
      // ECDSA-SHA256 otherwise.
      signed.SignedInfo.SignatureMethod = key is RSA ? SignedXml.XmlDsigRSASHA256Url : EcdsaSha256Url;

      // An empty URI references the whole document, and the enveloped transform strips the
      // Signature element out of its digest.
      var dokument = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
      dokument.AddTransform(new XmlDsigEnvelopedSignatureTransform());
      dokument.AddTransform(new XmlDsigExcC14NTransform());
      signed.AddReference(dokument);

      // "#SignedProperties" must match the Id set in QualifyingProperties; it is resolved through
      // XadesSignedXml.GetIdElement.
      var wlasciwosci = new Reference("#SignedProperties") { Type = "http://uri.etsi.org/01903#SignedProperties", DigestMethod = SignedXml.XmlDsigSHA256Url };
      wlasciwosci.AddTransform(new XmlDsigExcC14NTransform());
      signed.AddReference(wlasciwosci);

      // The Object element is only a temporary holder; its child nodes, not the element itself,
      // become the DataObject content.
      var obiekt = doc.CreateElement("Object");
      obiekt.AppendChild(QualifyingProperties(doc, cert));
      signed.AddObject(new DataObject { Data = obiekt.ChildNodes });
      signed.KeyInfo = new KeyInfo();
      signed.KeyInfo.AddClause(new KeyInfoX509Data(cert));
      // Must run after both references, the object and KeyInfo are in place, because all of them
      // feed into SignedInfo or the signed output.
      signed.ComputeSignature();

      // The signature is imported into doc and appended under the root element, which places it
      // inside the data covered by the enveloped reference.
      doc.DocumentElement!.AppendChild(doc.ImportNode(signed.GetXml(), true));
      return doc.OuterXml;
    }

    private static XmlElement QualifyingProperties(XmlDocument doc, X509Certificate2 cert)
    {
      // A local helper that creates a namespaced element, optionally sets its text, appends it to
      // parent and returns it so calls can be nested.
      XmlElement El(XmlElement parent, string prefix, string name, string ns, string? text = null)
      {
        var e = doc.CreateElement(prefix, name, ns);
        if (text != null) e.InnerText = text;
        parent.AppendChild(e);
        return e;
      }
      var qp = doc.CreateElement("xades", "QualifyingProperties", XadesNs);
      qp.SetAttribute("Target", "#Signature");
      var sp = El(qp, "xades", "SignedProperties", XadesNs);
      sp.SetAttribute("Id", "SignedProperties");
      var ssp = El(sp, "xades", "SignedSignatureProperties", XadesNs);
      // The signing time is the current UTC time, written in whole seconds with a Z suffix.
      El(ssp, "xades", "SigningTime", XadesNs, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
      // The nested calls create SigningCertificate/Cert/CertDigest, and c refers to the innermost
      // CertDigest.
      var c = El(El(El(ssp, "xades", "SigningCertificate", XadesNs), "xades", "Cert", XadesNs), "xades", "CertDigest", XadesNs);
      El(c, "ds", "DigestMethod", SignedXml.XmlDsigNamespaceUrl).SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
      // The certificate digest is the base64 SHA-256 of the DER-encoded certificate bytes.
      El(c, "ds", "DigestValue", SignedXml.XmlDsigNamespaceUrl, Convert.ToBase64String(SHA256.HashData(cert.RawData)));
      // c.ParentNode is the Cert element, so IssuerSerial becomes a sibling of CertDigest.
      var serial = El((XmlElement)c.ParentNode!, "xades", "IssuerSerial", XadesNs);
      El(serial, "ds", "X509IssuerName", SignedXml.XmlDsigNamespaceUrl, cert.Issuer);
      // GetSerialNumber returns the bytes little-endian and BigInteger reads them as unsigned
      // little-endian, so bytes {0x01, 0x02} give 0x0201, written as "513".
      El(serial, "ds", "X509SerialNumber", SignedXml.XmlDsigNamespaceUrl,
        new System.Numerics.BigInteger(cert.GetSerialNumber(), isUnsigned: true).ToString());
      return qp;
    }

    /// <summary>Znajduje elementy z Id także w obiektach podpisu (xades:SignedProperties przed dołączeniem podpisu do dokumentu)</summary>
    private sealed class XadesSignedXml(XmlDocument doc) : SignedXml(doc)
    {
      /// <summary>
      /// Ids already in the document are tried first; otherwise it searches every element held by
      /// added DataObjects, including the elements themselves, and returns the first match or null.
      /// </summary>
      public override XmlElement? GetIdElement(XmlDocument? document, string idValue) =>
        base.GetIdElement(document, idValue) ?? Signature.ObjectList.OfType<DataObject>()
          .SelectMany(o => o.Data.OfType<XmlElement>())
          .Select(e => e.SelectSingleNode($"descendant-or-self::*[@Id='{idValue}']") as XmlElement)
          .FirstOrDefault(e => e != null);
    }
  }
}
