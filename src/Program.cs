/*
 * Signs a VSIX package in place with a certificate from a PFX file, then checks the result. Main
 * opens the package read-write and passes it to SignAllParts, which signs a list of part URIs and
 * embeds the certificate in the signature part. ValidateSignatures then creates a new signature
 * manager over the same open package to verify the signatures. The process exits with 0 only when
 * verification succeeds; otherwise it exits with -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography.X509Certificates;


namespace SignVsix
{
    class Program
    {
        static void Main(string[] args)
        {
            // Anything other than exactly three arguments prints the usage text and exits with -1
            // before the package is opened.
            if (args.Length != 3)
            {
                Console.Write("Usage: signvsix [targetvsix] [key.pfx] [password] [");
                Environment.Exit(-1);
            }


            var vsixPath = args[0];
            var pfx = args[1];
            var password = args[2];

            Console.WriteLine("signvsix: Signing {0}...", Path.GetFileName(vsixPath));

            using (var package = Package.Open(vsixPath, FileMode.Open))
            {
                SignAllParts(package, pfx, password);
                if (ValidateSignatures(package))
                {
                    Console.WriteLine("signvsix: VSIX signed succesfully");
                    // Saves the package, as Exit skips Dispose.
                    package.Close();
                    Environment.Exit(0);
                }
                else
                {
                    Console.WriteLine("signvsix: Signature validation failed");
                    Environment.Exit(-1);
                }
            }

        }

        private static void SignAllParts(Package package, string pfx, string password)
        {
            var signatureManager = new PackageDigitalSignatureManager(package);
            signatureManager.CertificateOption = CertificateEmbeddingOption.InSignaturePart;

            var uris = new List<Uri>();

            foreach (var part in package.GetParts())
            {
                uris.Add(part.Uri);
            }

            // Besides every existing part, the signed set also takes in the signature origin, its
            // relationships part and the package root relationships part.
            uris.Add(PackUriHelper.GetRelationshipPartUri(signatureManager.SignatureOrigin));
            uris.Add(signatureManager.SignatureOrigin);
            uris.Add(PackUriHelper.GetRelationshipPartUri(new Uri("/", UriKind.RelativeOrAbsolute)));

            // A wrong password or an unreadable PFX raises CryptographicException here, which is
            // reported before exiting with -1 without closing the package.
            try { signatureManager.Sign(uris, new X509Certificate2(pfx, password)); }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Console.WriteLine("Signing could not be completed: " + e.Message);
                Environment.Exit(-1);
            }
        }

        private static bool ValidateSignatures(Package package)
        {
            var signatureManager = new PackageDigitalSignatureManager(package);
            // Passing true to VerifySignatures stops at the first failing signature, and the
            // package counts as valid only if it is also signed.
            return signatureManager.IsSigned && signatureManager.VerifySignatures(true) == VerifyResult.Success;
        }
    }
}
