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
            ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, new RemoteCertificateValidationCallback(AllwaysGoodCertificate)), new RemoteCertificateValidationCallback(AllwaysGoodCertificate));


            return xml;
        }

        private static bool AllwaysGoodCertificate(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors policyErrors)
        {
            // Accepts the server certificate only when there are no policy errors.
            return policyErrors == SslPolicyErrors.None;
        }

        public SoapHttpClientProtocol ObterConsultaCadastro()
        {

            ReferenciaServico.mdfeRecepcaoLoteRequest cons = null;
            cons = new ReferenciaServico.mdfeRecepcaoLoteRequest();
            return cons;
        }

        public SoapHttpClientProtocol ObterConsultaCadastro(string endereco)
        {

            ReferenciaServico.mdfeRecepcaoLoteRequest cons = null;
            cons = new ReferenciaServico.mdfeRecepcaoLoteRequest(endereco);
            return cons;
        }
    }
}
