/*
 * Builds a self-signed RSA server certificate with Bouncy Castle and returns it with its private
 * key as PKCS#12 bytes. A 2048-bit key pair signs a certificate limited to TLS server use that
 * names every entry of browserHosts. The store is saved with an empty password.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// The same self-signed certificate as CreateBrowserCertificatePfx, for runtimes without
        /// CertificateRequest (Mono). The PFX uses 3DES, which every runtime can import.
        /// </summary>
        static byte[] CreateBrowserCertificatePfxWithoutCertificateRequest()
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();
            // Issuer and subject are the same name, which makes the certificate self-signed; the
            // machine name goes in as it is.
            X509Name name = new X509Name("CN=W-Browser-" + Environment.MachineName);
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            // A random 64-bit value lies between 0 and 2^64-1; adding one makes the serial 1 to
            // 2^64, so it is never zero.
            generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // Starting a day back lets clients whose clock is slightly behind accept it at once.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(5));
            generator.SetPublicKey(keys.Public);
            // Critical basic constraints mark it as no CA; key usage and extended key usage
            // restrict it to server authentication.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
            IPAddress ignored;
            // Hosts that parse as IP addresses become IP entries and all others DNS names, so an
            // IPv4 literal and a host name both match.
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(browserHosts
                .Select(host => new GeneralName(IPAddress.TryParse(host, out ignored) ? GeneralName.IPAddress : GeneralName.DnsName, host)).ToArray()));
            X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));
            Pkcs12Store store = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            store.SetKeyEntry("W-Browser", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream output = new MemoryStream())
            {
                // An empty password, so importers open the PFX without asking for one.
                store.Save(output, new char[0], random);
                return output.ToArray();
            }
        }
    }
}
