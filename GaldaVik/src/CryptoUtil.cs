/*
 * Builds the X.509 material used to pair with a device, opens TLS sessions with it, and signs
 * payloads. CreatePairingCertificates makes a new root key and a self-signed CA certificate. It
 * uses that root to issue a host certificate for a second new key and a device certificate for the
 * device's public key, and returns everything as PEM text. Both certificate paths sign through
 * RSASha1Pkcs1SignatureGenerator, which only accepts SHA1, so the shared HashAlgorithmName field
 * must stay SHA1 or certificate creation throws. EnableSSLOnStream reads the host certificate and
 * key back as UTF-8 PEM bytes from a pair record and runs a TLS 1.2 client handshake over an
 * existing stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GaldaVik;

internal static class CryptoUtil
{
    /// <summary>
    /// Produces a DER-encoded CMS SignedData blob. The signer is identified by the certificate's
    /// issuer and serial number, and the digest algorithm is set explicitly by OID rather than left
    /// to the library default.
    /// </summary>
    public static byte[] SignDataPkcs7(byte[] dataToSign, X509Certificate2 signingCertificate)
    {
        var contentInfo = new ContentInfo(new Oid("1.2.840.113549.1.7.1"), dataToSign);
        // Passing false makes the signature attached rather than detached, so the encoded output
        // carries the data itself as well as the signature.
        var signedCms = new SignedCms(contentInfo, false);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, signingCertificate);
        signer.DigestAlgorithm = new Oid("1.3.14.3.2.26");
        signedCms.ComputeSignature(signer);

        return signedCms.Encode();
    }

    /// <summary>
    /// On success the caller owns the returned SslStream. If the handshake throws, both the stream
    /// and the converted certificate are disposed before the exception is rethrown.
    /// </summary>
    public static SslStream EnableSSLOnStream(Stream stream, PairRecordData pairRecord)
    {
        var pfxCertificate = CreatePFXFromCertificateAndPrivateKey(pairRecord.HostCertificate, pairRecord.HostPrivateKey);
        X509Certificate2Collection certificatesCollection = new X509Certificate2Collection(pfxCertificate);
        
        // leaveInnerStreamOpen is false, so disposing the SslStream, including in the catch below,
        // also disposes the wrapped stream.
        var sslStream = new SslStream(stream, false, (sender, certificate, chain, sslPolicyErrors) => true);

        var clientAuthenticationOptions = new SslClientAuthenticationOptions
        {
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            ClientCertificates = certificatesCollection,
            EnabledSslProtocols = SslProtocols.Tls12,
        };

        try
        {
            sslStream.AuthenticateAsClient(clientAuthenticationOptions);
        }
        catch
        {
            sslStream.Dispose();
            pfxCertificate.Dispose();
            throw;
        }
        
        
        return sslStream;
        
        

        // Joins the PEM certificate with its PEM private key, then round-trips through PFX bytes
        // so the returned certificate is a new instance loaded from PFX with the key included.
        X509Certificate2 CreatePFXFromCertificateAndPrivateKey(byte[] Certificate, byte[] PrivateKey) 
        { 
            var chaincert = X509Certificate2.CreateFromPem(Decode(Certificate), Decode(PrivateKey));
            return new X509Certificate2(chaincert.Export(X509ContentType.Pfx));
        }

        // Reads the bytes as UTF-8 text, so the pair record fields must hold PEM text rather than
        // raw DER.
        string Decode(byte[] input)
        {
            return Encoding.UTF8.GetString(input);
        }        
    }

    /// <summary>
    /// Searches the current user's personal store. validOnly is false, so expired or untrusted
    /// certificates still match. FirstOrDefault returns null when no certificate has that
    /// thumbprint.
    /// </summary>
    public static X509Certificate2 GetCertificateFromCertStore(string thumbprint)
    {
        using var certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        certStore.Open(OpenFlags.ReadOnly);
        return certStore.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).FirstOrDefault();
    }
    
    internal class Certificates
    {
        // certificate private key signing algorithm
        private static HashAlgorithmName HashAlgorithmName = HashAlgorithmName.SHA1;

        /// <summary>
        /// Encodes PEM text as UTF-8, which is the same encoding EnableSSLOnStream's Decode step
        /// expects.
        /// </summary>
        internal static byte[] PemToBytes(string pem)
        {
            return Encoding.UTF8.GetBytes(pem);
        }

        /// <summary>
        /// Only the device's public key is imported. That is enough because CreateCertificate puts
        /// it in the request and signs with the root's key. Every PEM string gets a trailing
        /// newline appended.
        /// </summary>
        public static PairingCertificates CreatePairingCertificates(string devicePublicKeyPem)
        {
            using (RSA device = RSA.Create())
            {
                device.ImportFromPem(devicePublicKeyPem.ToCharArray());

                // Create a RSA key issuing host and host certificates
                using (RSA rootPrivKey = RSA.Create())
                using (RSA hostPrivateKey = RSA.Create())
                using (X509Certificate2 rootCert = CreateRootCertificate(rootPrivKey))
                {
                    // Both certificates are issued by the same root, so either one can be checked
                    // against the returned root PEM.
                    X509Certificate2 hostCertificate = CreateCertificate(rootCert, hostPrivateKey);
                    X509Certificate2 deviceCertificate = CreateCertificate(rootCert, device);

                    return new PairingCertificates(
                        rootCert: rootCert.ExportCertificatePem() + "\n",
                        hostCert: hostCertificate.ExportCertificatePem() + "\n",
                        deviceCert: deviceCertificate.ExportCertificatePem() + "\n",
                        rootPrivateKey: rootPrivKey.ExportRSAPrivateKeyPem() + "\n",
                        hostPrivateKey: hostPrivateKey.ExportRSAPrivateKeyPem() + "\n"
                    );
                }
            }
        }
        
        /// <summary>
        /// Creates a self-signed CA whose subject and issuer are both empty names, valid for ten
        /// years from now. It carries a SHA-1 subject key identifier.
        /// </summary>
        private static X509Certificate2 CreateRootCertificate(RSA privateKey)
        {
            var certReq = new CertificateRequest(
                new X500DistinguishedName(""),
                privateKey,
                HashAlgorithmName,
                RSASignaturePadding.Pkcs1);

            // The arguments mark the certificate as a CA with no path length constraint, so the 0
            // is ignored, and make the extension critical.
            var extension = new X509BasicConstraintsExtension(true, false, 0, true);

            certReq.CertificateExtensions.Add(extension);

            var skid = new X509SubjectKeyIdentifierExtension(
                certReq.PublicKey, X509SubjectKeyIdentifierHashAlgorithm.Sha1, false);

            certReq.CertificateExtensions.Add(skid);

            // Passing a generator to Create makes the signature algorithm identifier come from
            // RSASha1Pkcs1SignatureGenerator instead of the library's own choice.
            var x509SignatureGenerator = new RSASha1Pkcs1SignatureGenerator(privateKey);

            // The serial number is a single zero byte, and CreateCertificate uses the same value.
            var cert = certReq.Create(
                new X500DistinguishedName(""),
                x509SignatureGenerator,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow.AddYears(10),
                new byte[1]);

            // Create with a generator returns a certificate without a key. Attaching the key here
            // lets CreateCertificate call GetRSAPrivateKey on the root.
            return cert.CopyWithPrivateKey(privateKey);
        }

        /// <summary>
        /// Issues an end-entity certificate for certKey with an empty subject and critical
        /// key-usage and non-CA extensions. It takes its issuer from rootCert.IssuerName, which
        /// equals the root's subject because the root is self-signed. The result holds no private
        /// key; callers only export its certificate PEM.
        /// </summary>
        private static X509Certificate2 CreateCertificate(X509Certificate2 rootCert, RSA certKey)
        {
            var certReq = new CertificateRequest(
                "",
                certKey,
                HashAlgorithmName,
                RSASignaturePadding.Pkcs1);

            certReq.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
            certReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));

            // GetRSAPrivateKey returns null for a root without a key; roots from
            // CreateRootCertificate always carry one.
            var x509SignatureGenerator = new RSASha1Pkcs1SignatureGenerator(rootCert.GetRSAPrivateKey());

            var cert = certReq.Create(
                rootCert.IssuerName,
                x509SignatureGenerator,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow.AddYears(10),
                new byte[1]);

            return cert;
        }
    }
    
    /// <summary>
    /// Produces PKCS#1 v1.5 signatures with the sha1WithRSAEncryption algorithm identifier.
    /// </summary>
    private sealed class RSASha1Pkcs1SignatureGenerator : X509SignatureGenerator
    {
        private readonly X509SignatureGenerator _realRsaGenerator;

        /// <summary>
        /// Wraps the library's RSA PKCS#1 generator, which supplies the public key and the actual
        /// signature.
        /// </summary>
        internal RSASha1Pkcs1SignatureGenerator(RSA rsa)
        {
            _realRsaGenerator = X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1);
        }

        protected override PublicKey BuildPublicKey()
        {
            return _realRsaGenerator.PublicKey;
        }

        /// <summary>
        /// CertificateRequest passes in the request's hash algorithm. Any value other than SHA1
        /// throws, and otherwise the method returns a fixed DER-encoded algorithm identifier.
        /// </summary>
        public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hashAlgorithm)
        {
            // sha1 solely supported
            if (hashAlgorithm != HashAlgorithmName.SHA1)
                throw new InvalidOperationException();

            // hex representation form of sha1WithRSAEncryption
            return Convert.FromHexString("300D06092A864886F70D0101050500");
        }

        /// <summary>
        /// Signs with the same hash that the algorithm identifier above declares.
        /// </summary>
        public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
        {
            return _realRsaGenerator.SignData(data, hashAlgorithm);
        }
    }

    /// <summary>
    /// Immutable holder for the five PEM strings built by CreatePairingCertificates, each ending in
    /// a newline.
    /// </summary>
    internal class PairingCertificates
    {
        public string RootCert { get; private set; }
        public string HostCert { get; private set; }
        public string DeviceCert { get; private set; }
        public string RootPrivateKey { get; private set; }
        public string HostPrivateKey { get; private set; }

        public PairingCertificates(string rootCert, string hostCert, string deviceCert, string rootPrivateKey, string hostPrivateKey)
        {
            RootCert = rootCert;
            HostCert = hostCert;
            DeviceCert = deviceCert;
            RootPrivateKey = rootPrivateKey;
            HostPrivateKey = hostPrivateKey;
        }
    }
}
