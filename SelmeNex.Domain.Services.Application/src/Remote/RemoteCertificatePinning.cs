/*
 * Decides whether a remote TLS certificate is accepted, with the signature of a server-certificate
 * validation callback. A certificate whose hash string matches a pinned thumbprint is accepted
 * even when the platform reported policy errors. Otherwise any policy error rejects it. With no
 * policy error, the first self-signed certificate found in the chain is picked out, and that
 * certificate's own Verify result decides.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace SelmeNex.Domain.Services.Application.Remote {

    public class RemoteCertificatePinning
    {
        private readonly string[] remoteCertThumbprint = {
            "7EF995F9F0E828143F64E3E24587ADBAFAFDE1F6",
        };

        public RemoteCertificatePinning()
        {
        }

        public bool IsValid(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslpolicyerrors)
        {
            // A missing certificate or chain rejects the certificate before anything is logged.
            if(certificate == default(X509Certificate)) {
                return false;
            }

            if(chain == default(X509Chain)) {
                return false;
            }

            Logger.LogInfo("Validate Certifcate Pinning");
            Logger.LogInfo("Replay Pinned Thumbprints: " + string.Join(", ", remoteCertThumbprint).Trim().TrimEnd(','));
            Logger.LogInfo("Certifcate Thumbprint: " + certificate.GetCertHashString());
            Logger.LogInfo("Certifcate Subject: " + certificate.Subject + " - Issuer: " + certificate.Issuer + " - Expiration Date: " + certificate.GetExpirationDateString());

            // Contains is an exact, case-sensitive string match, and GetCertHashString returns
            // uppercase hex with no separators, so pinned entries must be written the same way.
            if(remoteCertThumbprint.Contains(certificate.GetCertHashString())) {
                Logger.LogInfo("Telbelio Certifcate IsValid: " + certificate.GetCertHashString());
                return true;
            }

            Logger.LogInfo("Telbelio pinned certificate not found: " + certificate.GetCertHashString());

            if(sslpolicyerrors != SslPolicyErrors.None) {
                Logger.LogInfo(string.Format("Certifcate Policy Error: {0}", sslpolicyerrors));
                return false;
            }

            Logger.LogInfo("Root Certificate Chain Validation");
            // Verify runs the platform's default chain validation on the root certificate only,
            // not on the leaf that was presented.
            return this.CertificateChainValidation(chain).Verify();
        }

        /// <summary>
        /// Walks the chain elements in order and returns the first one whose subject name equals
        /// its issuer name. If there is none, it throws, and the exception propagates out of
        /// IsValid.
        /// </summary>
        private X509Certificate2 CertificateChainValidation(X509Chain chain)
        {
            Logger.LogDebug("Build Root Certificate Chain");
            foreach(X509ChainElement element in chain.ChainElements) {
                Logger.LogDebug("SubjectName: " + element.Certificate.SubjectName.Name + " - IssuerName: " + element.Certificate.IssuerName.Name);
                if(element.Certificate.SubjectName.Name == element.Certificate.IssuerName.Name) {
                    return element.Certificate;
                }
            }

            throw new Exception("Root CA certificate not found.");
        }
    }
}
