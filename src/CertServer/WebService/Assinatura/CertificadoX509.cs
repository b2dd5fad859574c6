/*
 * Finds an X509Certificate2 to sign with and checks that its private key can be used.
 * ObterCertificadoX509 takes the certificate straight from the Certificado object when both key
 * strings are filled. Otherwise it searches the personal (My) store of the current user or the
 * local machine by subject name through ObterCertificadoCliente. ObterCertificado lets a user pick
 * a certificate in a dialog instead. TestePinCertificate signs a small built-in XML document with
 * the private key, so any key access prompt or failure surfaces there as an ApplicationException.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace CertServer.WebService.Assinatura
{
    public static class CertificadoX509
    {
        public static X509Certificate2 ObterCertificadoX509(Certificado certificado)
        {
            X509Certificate2 certificadoCliente = null;

            // Both PrivateKey and PublicKey must be non-empty; if either is null or empty, the
            // store search by Nome is used instead.
            if (!string.IsNullOrEmpty(certificado.PrivateKey) && !string.IsNullOrEmpty(certificado.PublicKey))
                certificadoCliente = certificado.GetCertificado();
            else
            {
                // Any TipoLocal other than CurrentUser falls through to the LocalMachine store.
                if (certificado.TipoLocal == Certificado.Local.CurrentUser)
                {
                    certificadoCliente = ObterCertificadoCliente(StoreLocation.CurrentUser,
                        StoreName.My, X509FindType.FindBySubjectName,
                        certificado.Nome);
                }
                else
                {
                    certificadoCliente = ObterCertificadoCliente(StoreLocation.LocalMachine,
                        StoreName.My, X509FindType.FindBySubjectName,
                        certificado.Nome);
                }
            }

            return certificadoCliente;
        }

        private static X509Certificate2 ObterCertificadoCliente(StoreLocation location,
        StoreName name, X509FindType findType, string findValue)
        {
            var store = new X509Store(name, location);
            try
            {
                store.Open(OpenFlags.ReadOnly);

                // Passing true keeps only certificates the platform considers valid.
                // FindBySubjectName matches a substring of the subject, so several certificates
                // can match one name.
                var certificates = store.Certificates.Find(findType, findValue, true);
                X509Certificate2 clientCertificate = null;

                // When several certificates match, the first one in the collection is taken.
                if (certificates != null && certificates.Count > 0)
                {
                    clientCertificate = certificates[0];
                }

                if (clientCertificate != null)
                {
                    return clientCertificate;
                }

                // Reached only when nothing matched; the message names the searched value so the
                // caller can see which name failed.
                throw new ApplicationException($"Nao foi possivel encontrar o certificado X509 com o nome: {findValue}");
            }
            finally
            {
                // Runs in finally, so the store is closed whether a certificate is returned or the
                // exception is thrown.
                store.Close();
            }
        }

        /// <summary>
        /// Recuperar Certificado
        /// </summary>
        /// <param name="local">Informar local do Certificado</param>
        /// <param name="handleParent">Informar Handle da janela de dialog</param>
        public static X509Certificate2 ObterCertificado(Certificado.Local local, IntPtr handleParent)
        {
            X509Certificate2 certPFX = null;

            var store =
                new X509Store("MY",
                    local == Certificado.Local.CurrentUser
                        ? StoreLocation.CurrentUser
                        : StoreLocation.LocalMachine);
            // OpenExistingOnly makes Open throw rather than create the store when it does not
            // exist.
            store.Open(OpenFlags.OpenExistingOnly);

            var x509Col = store.Certificates;

            // Filters first by validity at the current local time, then by key usage; with false
            // as the third argument, no chain validation is done.
            var fcollection = x509Col.Find(X509FindType.FindByTimeValid,
                DateTime.Now, false);
            var scollection = fcollection.Find(X509FindType.FindByKeyUsage,
                X509KeyUsageFlags.DigitalSignature, false);

            // The dialog lists only certificates valid now whose key usage includes
            // DigitalSignature, and the user can pick only one.
            var collection =
                X509Certificate2UI.SelectFromCollection(scollection,
                    "Certificado(s) Digital(is) disponível(is)",
                    "Selecione o certificado digital para uso no aplicativo",
                    X509SelectionFlag.SingleSelection, handleParent
                );

            // An empty selection, for example a cancelled dialog, leaves certPFX null, and null is
            // returned.
            if (collection.Count > 0)
            {
                certPFX = collection[0];
            }

            return certPFX;
        }

        public static void TestePinCertificate(X509Certificate2 certificado)
        {
            try
            {
                SolicitarPinCertificado(certificado);
            }
            catch (Exception ex)
            {
                // The inner message follows the outer message with no separator, and is empty when
                // there is no inner exception.
                throw new ApplicationException(string.Format("Erro ao testar o certificado: {0}{1}",
                   ex.Message, ex.InnerException?.Message ?? string.Empty));
            }

        }

        private static void SolicitarPinCertificado(X509Certificate2 certificado)
        {
            var xmlDoc = new XmlDocument();
            var strBuilderMensagemXml = new StringBuilder();
            strBuilderMensagemXml.AppendLine($"<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            strBuilderMensagemXml.AppendLine($"<Teste Id=\"NFe1234\">");
            strBuilderMensagemXml.AppendLine($"<Teste2>Valor</Teste2>");
            strBuilderMensagemXml.AppendLine($"</Teste>");

            xmlDoc.LoadXml(strBuilderMensagemXml.ToString());
            var reference = new Reference();
            // The Uri points at the Id attribute of the root element, so the reference covers the
            // whole Teste element.
            reference.Uri = "#NFe1234";
            // The enveloped transform keeps a signature element out of its own digest, and the
            // C14N transform canonicalizes the XML before hashing.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            var signedXml = new SignedXml(xmlDoc);
            // Reading PrivateKey and computing the signature is the step that uses the key. The
            // signature is neither added to the document nor returned.
            signedXml.SigningKey = certificado.PrivateKey;
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
        }
    }
}
