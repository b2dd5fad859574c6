/*
 * Looks up a certificate by subject name in the personal store of the chosen location and turns it
 * into two strings that can be kept and used later: the private key as RSA XML and the certificate
 * itself as Base64. GetCertificado reverses this and rebuilds a usable certificate only when both
 * strings are non-empty. Each Set method searches the store on its own, so both must run before
 * GetCertificado can return anything but null.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertServer.WebService.Assinatura
{
    public class Certificado
    {
        public virtual string Nome { get; set; }

        public enum Local
        {
            LocalMachine,
            CurrentUser,
        }

        public virtual Certificado.Local TipoLocal { get; set; }

        public virtual string PrivateKey { get; private set; }

        public virtual string PublicKey { get; private set; }

        /// <summary>
        /// With salvarNoBanco false, or with no match in the store, PrivateKey becomes empty, which
        /// later makes GetCertificado return null. ToXmlString(true) includes the private
        /// parameters, so the key must be exportable. Any failure is rethrown as
        /// ApplicationException carrying only the original message.
        /// </summary>
        public virtual void SetPrivateKey(bool salvarNoBanco)
        {
            try
            {
                if (salvarNoBanco)
                {
                    var certificado = ProcurarCertificado();
                    if (certificado == null)
                    {
                        PrivateKey = string.Empty;
                        return;
                    }
                    var rsa = certificado.PrivateKey as RSACryptoServiceProvider;
                    PrivateKey = rsa.ToXmlString(true);
                }
                else
                    PrivateKey = string.Empty;

            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Erro ao obter chave privada do Certificado: {0}", ex.Message));
            }
        }
        public virtual void SetPublicKey(bool salvarNoBanco)
        {
            try
            {
                if (salvarNoBanco)
                {
                    var certificado = ProcurarCertificado();
                    if (certificado == null)
                    {
                        PublicKey = string.Empty;
                        return;
                    }
                    // RawData is the DER encoding of the certificate; its Base64 text is what
                    // GetCertificado hands back to the X509Certificate2 constructor.
                    PublicKey = Convert.ToBase64String(certificado.RawData);
                }
                else
                    PublicKey = string.Empty;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Erro ao obter chave public do Certificado: {0}", ex.Message));
            }
        }
        public virtual X509Certificate2 GetCertificado()
        {
            if (string.IsNullOrEmpty(PublicKey))
                return null;
            if (string.IsNullOrEmpty(PrivateKey))
                return null;

            // The certificate rebuilt from its DER bytes has no key, so the RSA key restored from
            // the stored XML is attached to it for signing.
            var cert = new X509Certificate2(Convert.FromBase64String(PublicKey));
            var rsaProvider = new RSACryptoServiceProvider();
            rsaProvider.FromXmlString(PrivateKey);
            cert.PrivateKey = rsaProvider;
            return cert;
        }

        private X509Certificate2 ProcurarCertificado()
        {
            var store =
                new X509Store(StoreName.My, TipoLocal == Certificado.Local.LocalMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);

            store.Open(OpenFlags.ReadOnly);
            // With validOnly true, certificates that fail validation are not returned.
            // FindBySubjectName matches any subject containing Nome, so when several match, the
            // first one in store order is used.
            var certs = store.Certificates.Find(X509FindType.FindBySubjectName, Nome, true);
            store.Close();
            if (certs.Count > 0)
                return certs[0];
            return null;
        }
    }
}
