using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;

namespace CertServer.WebService
{
    public class GerenteWS
    {
        public static string AssinaManifesto(string xml)
        {
            // The callback is combined with any already registered rather than replacing it, and
            // the setting is process wide for every HTTPS call; an entry left by an earlier call is
            // removed first, so it is registered once however often this runs.
            ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, new RemoteCertificateValidationCallback(CertificadoServidorValido)), new RemoteCertificateValidationCallback(CertificadoServidorValido));


            return xml;
        }

        private static bool CertificadoServidorValido(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors policyErrors)
        {
            // Accepts the server certificate only when there are no policy errors.
            return policyErrors == SslPolicyErrors.None;
        }

        public SoapHttpClientProtocol ObterConsultaCadastro()
        {

            return new ReferenciaServico.mdfeRecepcaoLoteRequest();
        }

        public SoapHttpClientProtocol ObterConsultaCadastro(string endereco)
        {

            return new ReferenciaServico.mdfeRecepcaoLoteRequest(endereco);
        }
    }
}
