// Stands in for WindowsBase's package signing classes, which the System.IO.Packaging package lacks.
// A signature part holds, as text, the certificate, the RSA signature and the signed parts' names.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace System.IO.Packaging
{
    public enum CertificateEmbeddingOption
    {
        InSignaturePart
    }

    public enum VerifyResult
    {
        Success,
        InvalidSignature
    }

    public class PackageDigitalSignatureManager
    {
        private const string Types = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/";
        private readonly Package package;

        public PackageDigitalSignatureManager(Package package)
        {
            this.package = package;
        }

        /// <summary>
        /// Sign never reads this setting, unlike WindowsBase, where it decides where the
        /// certificate is stored; here the certificate is always written inside the signature part.
        /// </summary>
        public CertificateEmbeddingOption CertificateOption { get; set; }

        public Uri SignatureOrigin { get; } = new Uri("/package/services/digital-signature/origin.psdsor", UriKind.Relative);

        public bool IsSigned => Signatures().Any();

        /// <summary>
        /// Returns nothing in this stub, unlike WindowsBase, whose Sign returns the new
        /// PackageDigitalSignature.
        /// </summary>
        public void Sign(IEnumerable<Uri> parts, X509Certificate certificate)
        {
            if (!package.PartExists(SignatureOrigin))
            {
                package.CreatePart(SignatureOrigin, "application/vnd.openxmlformats-package.digital-signature-origin");
                package.CreateRelationship(SignatureOrigin, TargetMode.Internal, Types + "origin");
            }
            // The part gets the text/plain content type and plain text, not the XML signature
            // content type and markup that WindowsBase writes.
            var signature = package.CreatePart(new Uri("/package/services/digital-signature/xml-signature/" + Guid.NewGuid() + ".psdsxs", UriKind.Relative), "text/plain");
            package.GetPart(SignatureOrigin).CreateRelationship(signature.Uri, TargetMode.Internal, Types + "signature");
            // Writes the relationship parts before they are digested.
            package.Flush();

            var names = string.Join("\n", parts);
            using (var rsa = ((X509Certificate2)certificate).GetRSAPrivateKey() ?? throw new CryptographicException("No private key"))
            using (var writer = new StreamWriter(signature.GetStream()))
            {
                writer.WriteLine(Convert.ToBase64String(certificate.GetRawCertData()));
                writer.WriteLine(Convert.ToBase64String(rsa.SignData(Digests(names), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
                writer.Write(names);
            }
        }

        // Always stops at the first failure: the result is the same.
        public VerifyResult VerifySignatures(bool exitOnFailure)
        {
            foreach (var signature in Signatures())
            {
                using (var reader = new StreamReader(signature.GetStream()))
                using (var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(reader.ReadLine())))
                {
                    var value = Convert.FromBase64String(reader.ReadLine());
                    if (!certificate.GetRSAPublicKey().VerifyData(Digests(reader.ReadToEnd()), value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return VerifyResult.InvalidSignature;
                    }
                }
            }
            return VerifyResult.Success;
        }

        private IEnumerable<PackagePart> Signatures() => package.GetRelationshipsByType(Types + "origin")
            .SelectMany(origin => package.GetPart(origin.TargetUri).GetRelationshipsByType(Types + "signature"))
            .Select(signature => package.GetPart(signature.TargetUri));

        private byte[] Digests(string names)
        {
            var digests = names;
            foreach (var name in names.Split('\n'))
            {
                using (var stream = package.GetPart(new Uri(name, UriKind.Relative)).GetStream())
                {
                    digests += Convert.ToBase64String(SHA256.HashData(stream));
                }
            }
            return Encoding.UTF8.GetBytes(digests);
        }
    }
}
