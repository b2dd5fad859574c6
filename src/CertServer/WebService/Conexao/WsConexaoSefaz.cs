/*
 * Sends MDF-e messages to the two MDF-e service hosts over HTTPS with a client certificate, and
 * reports the outcome of each of the four operations through the push-message client. Each
 * operation stores the manifesto, its operation code and the certificate in fields, signs the XML
 * where needed, and calls executaOperacao, which wraps the payload in a SOAP 1.2 envelope from
 * GeraPacoteSoap and posts it. trataRespostaRecepcaoLote then copies the reply tags into a
 * RespostaRecepcaoLote. Because those helpers read ob, IdOperacao and xCertificado, an operation
 * must set them first, and one instance serves one operation at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.IO.Compression;
using System.IO;
using IXVINIA.Framework.PushMessage;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net;
using CertServer.WebService.Assinatura;

namespace CertServer.WebService.Conexao
{
    public class WsConexaoSefaz
    {
        /// <summary>
        /// Copied into every response so the receiver can tell which operation it answers: 1 sends
        /// the batch, 2 queries, and 3 is used by both the cancel and the closing event.
        /// </summary>
        int IdOperacao = 0;
        /// <summary>
        /// Only AddParametros and limpaParametros use these collections, and only the two-argument
        /// constructor creates them.
        /// </summary>
        private NameValueCollection outgoingQueryString;

        private Dictionary<string, string> param = null;
        private string postData;
        private string Resposta;
        private ManifestoObj ob;
        private Suporte.LogFile log;
        private ClientPushMessage _cpm;
        public bool falhou;
        private X509Certificate2 xCertificado;

        /// <summary>
        /// Leaves log, _cpm and the parameter collections null, so the operations and AddParametros
        /// need the other constructor.
        /// </summary>
        public WsConexaoSefaz()
        {
        }

        public WsConexaoSefaz(Suporte.LogFile log, ClientPushMessage cpm)
        {
            param = new Dictionary<string, string>();
            this.log = log;
            falhou = false;
            _cpm = cpm;
            outgoingQueryString = HttpUtility.ParseQueryString(string.Empty);
        }

        /// <summary>
        /// Type 2 gives the homologação host and 1 the production host. Any other value returns an
        /// empty string, so the address has no host, the request cannot be built, and the
        /// operation's catch reports the failure.
        /// </summary>
        private string DefineEndereco(int tipoAmbiente)
        {
            if (tipoAmbiente == 2)
            {
                return "https://mdfe-homologacao.svrs.rs.gov.br";
            }

            if (tipoAmbiente == 1)
                return "https://mdfe.svrs.rs.gov.br";

            return "";
        }




        /// <summary>
        /// Queries a manifesto's status without signing. It posts a consSitMDFe body with the SOAP
        /// header, and it is the only operation that puts the raw reply into XmlRetorno.
        /// </summary>
        public void ConsultaManifesto(ManifestoObj _ob)
        {
            try
            {
                IdOperacao = 2;
                ob = _ob;
                if (String.IsNullOrWhiteSpace(_ob.NomeCertificado))
                {
                    throw new Exception("O Nome do certificado está em branco ");
                }
                var endereco = DefineEndereco(ob.TipoAmbiente);


                var cert = new Certificado();
                cert.Nome = _ob.NomeCertificado;
                cert.TipoLocal = CertServer.Suporte.Parametros.parametros.LocalCertificado;
                xCertificado = CertificadoX509.ObterCertificadoX509(cert);

                // monta xml da operação
                var xml = GeraXMLMdfeConsultaMDF(ob.versao, ob.TipoAmbiente);
                // envia mensagem
                var resultado = executaOperacao(endereco + "/ws/MDFeConsulta/MDFeConsulta.asmx", xml, "MDFeConsulta", true);

                var recRec = trataRespostaRecepcaoLote(resultado);
                recRec.XmlRetorno = resultado;
                _cpm.EnviaRetornoOperacao(recRec);
            }
            catch (Exception ex)
            {
                // Any failure, including a blank certificate name or a WebException, becomes a
                // response with the message in xMotivo and the same IdOperacao. The push client
                // therefore always receives an answer, with the remaining reply fields left null.
                var rec = new RespostaRecepcaoLote(ob.IdManifesto);
                rec.IdOperacao = IdOperacao;
                rec.tpAmb = Convert.ToString(ob.TipoAmbiente);
                rec.xMotivo = ex.Message;
                _cpm.EnviaRetornoOperacao(rec);
            }
        }

        /// <summary>
        /// Accents are removed before signing because the signature covers the exact text. Any
        /// change after AssinarXml would no longer match the digest.
        /// </summary>
        public void EnviaLote(ManifestoObj _ob)
        {
            try
            {
                IdOperacao = 1;
                ob = _ob;
                if (String.IsNullOrWhiteSpace(_ob.NomeCertificado))
                {
                    throw new Exception("É necessário preencher o Nome do Ceritificado");
                }

                var cert = new Certificado();
                cert.Nome = _ob.NomeCertificado;
                cert.TipoLocal = CertServer.Suporte.Parametros.parametros.LocalCertificado;
                ob.xmlManifesto = RemoveAcentos(ob.xmlManifesto);
                xCertificado = CertificadoX509.ObterCertificadoX509(cert);

                var assinador = new AssinadorArquivoXml(xCertificado, ob);

                // AssinarXml writes the signed XML back into ob.xmlManifesto, which is why the
                // following lines read it from ob.
                assinador.AssinarXml();


                // Only this exact declaration text is removed; a declaration spelled differently,
                // for example with lowercase utf-8, stays in the payload.
                var assnXML = ob.xmlManifesto.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");

                log.write("XML ENvio:" + assnXML);
                // Passing false selects the envelope with no header and a gzip-then-Base64 body.
                var resultado = executaOperacao(DefineEndereco(ob.TipoAmbiente) + "/ws/MDFeRecepcaoSinc/MDFeRecepcaoSinc.asmx", assnXML, "MDFeRecepcaoSinc", false);

                var recLote = trataRespostaRecepcaoLote(resultado);
                _cpm.EnviaRetornoOperacao(recLote);
            }
            catch (Exception ex)
            {
                var rec = new RespostaRecepcaoLote(ob.IdManifesto);
                rec.IdOperacao = IdOperacao;
                rec.tpAmb = Convert.ToString(ob.TipoAmbiente);
                rec.xMotivo = ex.Message;
                _cpm.EnviaRetornoOperacao(rec);
            }
        }

        /// <summary>
        /// Signs the event XML and posts it to the event service with the SOAP header. Unlike
        /// EnviaLote, the signed text is sent as-is, including any XML declaration it carries.
        /// </summary>
        public void CancelaManifesto(ManifestoObj _ob)
        {
            try
            {
                IdOperacao = 3;
                ob = _ob;
                if (String.IsNullOrWhiteSpace(_ob.NomeCertificado))
                {
                    throw new Exception("O Nome do certificado está em branco ");
                }
                var cert = new Certificado();
                cert.Nome = _ob.NomeCertificado;
                cert.TipoLocal = CertServer.Suporte.Parametros.parametros.LocalCertificado;
                ob.xmlManifesto = RemoveAcentos(ob.xmlManifesto);
                xCertificado = CertificadoX509.ObterCertificadoX509(cert);


                var assinador = new AssinadorArquivoXml(xCertificado, ob);

                assinador.AssinarXml();

                var resultado = executaOperacao(DefineEndereco(ob.TipoAmbiente) + "/ws/MDFeRecepcaoEvento/MDFeRecepcaoEvento.asmx", ob.xmlManifesto, "MDFeRecepcaoEvento", true);

                var recLote = trataRespostaRecepcaoLote(resultado);
                _cpm.EnviaRetornoOperacao(recLote);
            }
            catch (Exception ex)
            {
                var rec = new RespostaRecepcaoLote(ob.IdManifesto);
                rec.IdOperacao = IdOperacao;
                rec.tpAmb = Convert.ToString(ob.TipoAmbiente);
                rec.xMotivo = ex.Message;
                _cpm.EnviaRetornoOperacao(rec);
            }
        }

        /// <summary>
        /// Follows the same steps as CancelaManifesto, including operation code 3. Only the content
        /// of ob.xmlManifesto distinguishes the two events.
        /// </summary>
        public void EncerraManifesto(ManifestoObj _ob)
        {
            try
            {
                IdOperacao = 3;
                ob = _ob;
                if (String.IsNullOrWhiteSpace(_ob.NomeCertificado))
                {
                    throw new Exception("O Nome do certificado está em branco ");
                }
                var cert = new Certificado();
                cert.Nome = _ob.NomeCertificado;
                cert.TipoLocal = CertServer.Suporte.Parametros.parametros.LocalCertificado;

                ob.xmlManifesto = RemoveAcentos(ob.xmlManifesto);
                xCertificado = CertificadoX509.ObterCertificadoX509(cert);


                var assinador = new AssinadorArquivoXml(xCertificado, ob);

                assinador.AssinarXml();

                var resultado = executaOperacao(DefineEndereco(ob.TipoAmbiente) + "/ws/MDFeRecepcaoEvento/MDFeRecepcaoEvento.asmx", ob.xmlManifesto, "MDFeRecepcaoEvento", true);

                var recLote = trataRespostaRecepcaoLote(resultado);
                _cpm.EnviaRetornoOperacao(recLote);
            }
            catch (Exception ex)
            {
                var rec = new RespostaRecepcaoLote(ob.IdManifesto);
                rec.IdOperacao = IdOperacao;
                rec.tpAmb = Convert.ToString(ob.TipoAmbiente);
                rec.xMotivo = ex.Message;
                _cpm.EnviaRetornoOperacao(rec);
            }
        }

        /// <summary>
        /// Throws NullReferenceException when txt is null. The listed characters are replaced by
        /// hand before the encoding round trip below.
        /// </summary>
        public static String RemoveAcentos(String txt)
        {
            txt = txt.Replace("ß", "B")
                     .Replace("°", "o")
                     .Replace("ð", "d")
                     .Replace("´", string.Empty)
                     .Replace("`", string.Empty);


            // Accented Latin letters come out as their base letters through the encoder's best-fit
            // mapping, so "ação" becomes "acao". Any byte above 127 that survives is read back by
            // ASCII as '?'.
            byte[] bytes = Encoding.GetEncoding("Cyrillic").GetBytes(txt);
            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Needs ob and xCertificado set by an operation, because the header values and the client
        /// certificate come from them. Returns the raw response text on success.
        /// </summary>
        public string executaOperacao(string endereco, string Envio, string ns, bool Assincrono)
        {
            try
            {
                // This policy is process-wide and is replaced on every call.
                ServicePointManager.CertificatePolicy = new PoliticaCertificado();
                string resp = string.Empty;
                var xmlSoap = GeraPacoteSoap(Envio, Convert.ToString(ob.UfEnvio), ob.versao, ns, Assincrono);

                Uri urlAddress = new Uri(endereco);
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(urlAddress);
                System.Text.Encoding encoding = System.Text.Encoding.UTF8;

                Stream loRequestStream;
                StreamWriter loRequestStreamWriter;
                WebResponse loWebResponse;
                Stream loResponseStream;
                StreamReader loResponseStreamReader;
                // The length is counted in UTF-8 bytes, not characters. For "ç", that is 2 bytes
                // but 1 character.
                webRequest.ContentLength = encoding.GetBytes(xmlSoap).Length;


                // The service authenticates the caller by this TLS client certificate.
                webRequest.ClientCertificates.Add(xCertificado);


                webRequest.ContentType = "application/soap+xml; charset=utf-8";
                webRequest.Method = "POST"; //used to send data to web server.
                loRequestStream = webRequest.GetRequestStream();
                // StreamWriter over a stream writes UTF-8 without a byte-order mark, so the bytes
                // sent equal ContentLength; a mark would add three extra bytes.
                loRequestStreamWriter = new StreamWriter(loRequestStream);
                loRequestStreamWriter.Flush();
                loRequestStreamWriter.Write(xmlSoap);
                loRequestStreamWriter.Close();



                // An HTTP error status, such as a SOAP fault returned with status 500, throws
                // WebException here instead of returning a response.
                loWebResponse = webRequest.GetResponse();

                loResponseStream = loWebResponse.GetResponseStream();

                loResponseStreamReader = new StreamReader(loResponseStream);
                resp = loResponseStreamReader.ReadToEnd();
                // Kept for getResposta. The field is set only when a response arrives without an
                // error.
                Resposta = resp;
                // Closing the response frees its connection; without it (seen under Mono) the third
                // call waits for one of the two connections a host gets and times out.
                loWebResponse.Close();
                return resp;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (var stream = ex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        reader.ReadToEnd();
                    }
                }

                // The bare throw keeps the original stack, and the exception ends in the calling
                // operation's catch, which reports its message.
                throw;
            }
        }

        /// <summary>
        /// Reads each tag's text from the reply into a response tagged with the current manifesto
        /// and operation code. A tag absent from the reply is stored as whatever ExtraiDadoTag
        /// returns for it.
        /// </summary>
        public RespostaRecepcaoLote trataRespostaRecepcaoLote(string mensagem)
        {
            var rec = new RespostaRecepcaoLote(ob.IdManifesto);
            rec.IdOperacao = IdOperacao;
            Suporte.Cortes retorno = new Suporte.Cortes(mensagem);
            rec.tpAmb = retorno.ExtraiDadoTag("tpAmb");
            rec.cUF = retorno.ExtraiDadoTag("cUF");
            rec.cStat = retorno.ExtraiDadoTag("cStat");
            rec.xMotivo = retorno.ExtraiDadoTag("xMotivo");
            rec.nRec = retorno.ExtraiDadoTag("nRec");
            rec.dhRecbto = retorno.ExtraiDadoTag("dhRecbto");
            rec.tMed = retorno.ExtraiDadoTag("tMed");

            // The protocol fields are read from the infProt fragment alone. Tags such as cStat and
            // xMotivo therefore come from the protocol, not from the outer reply, and infProt
            // stays null when the fragment is empty.
            var infProtXML = retorno.ExtraiDadoTag("infProt");
            if (infProtXML.Length > 0)
            {
                Suporte.Cortes protocolo = new Suporte.Cortes(infProtXML);
                rec.infProt = new RespostainfProt();
                rec.infProt.tpAmb = protocolo.ExtraiDadoTag("tpAmb");
                rec.infProt.verAplic = protocolo.ExtraiDadoTag("verAplic");
                rec.infProt.chMDFe = protocolo.ExtraiDadoTag("chMDFe");
                rec.infProt.dhRecbto = protocolo.ExtraiDadoTag("dhRecbto");
                rec.infProt.digVal = protocolo.ExtraiDadoTag("digVal");
                rec.infProt.cStat = protocolo.ExtraiDadoTag("cStat");
                rec.infProt.xMotivo = protocolo.ExtraiDadoTag("xMotivo");
                rec.infProt.nProt = protocolo.ExtraiDadoTag("nProt");
            }

            return rec;
        }

        /// <summary>
        /// Builds a receipt query whose values go in as-is. With tipoAmbiente 2 and nRec "123", the
        /// body holds &lt;tpAmb&gt;2&lt;/tpAmb&gt;&lt;nRec&gt;123&lt;/nRec&gt;.
        /// </summary>
        public string GeraXMLmdfeRetRecepcao(string versao, int tipoAmbiente, RespostaRecepcaoLote resp)
        {
            StringBuilder sXML = new StringBuilder();
            sXML.Append("<consReciMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"" + versao + "\">");
            sXML.Append("<tpAmb>" + tipoAmbiente + "</tpAmb>");
            sXML.Append("<nRec>" + resp.nRec + "</nRec>");
            sXML.Append("</consReciMDFe>");
            return sXML.ToString();
        }

        public string GeraXMLMdfeConsultaMDF(string versao, int tipoAmbiente)
        {
            StringBuilder sXML = new StringBuilder();
            sXML.Append("<consSitMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"" + versao + "\">");
            sXML.Append("<tpAmb>" + tipoAmbiente + "</tpAmb>");
            sXML.Append("<xServ>CONSULTAR</xServ>");
            // The stored key carries an "MDFe" prefix for the signature reference, which is
            // removed here: "MDFe123" becomes "123".
            sXML.Append("<chMDFe>" + ob.chave.Replace("MDFe", "") + "</chMDFe>");
            sXML.Append("</consSitMDFe>");
            return sXML.ToString();
        }

        /// <summary>
        /// Returns raw gzip bytes with no Base64 step.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream stream = new GZipStream(ms, CompressionMode.Compress))
                {
                    stream.Write(data, 0, data.Length);
                }
                // The gzip stream must be disposed before ToArray so its trailer is written.
                // ToArray still works after disposal closes the MemoryStream.
                return ms.ToArray();
            }
        }

        public static string CompactarXmlEmGZipBase64(string xml)
        {
            byte[] xmlBytes = System.Text.Encoding.UTF8.GetBytes(xml);

            using (MemoryStream output = new MemoryStream())
            {
                // leaveOpen true keeps output usable after the gzip block closes; closing the
                // block flushes the trailer, so compressedBytes is a complete gzip stream.
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress, true))
                {
                    gzip.Write(xmlBytes, 0, xmlBytes.Length);
                }

                byte[] compressedBytes = output.ToArray();
                string base64 = Convert.ToBase64String(compressedBytes);

                return base64;
            }
        }

        /// <summary>
        /// Reverses CompactarXmlEmGZipBase64. Text that is not valid Base64 throws FormatException,
        /// and bytes that are not gzip fail during CopyTo.
        /// </summary>
        public static string DecompressFromBase64(string base64Input)
        {
            byte[] compressed = Convert.FromBase64String(base64Input);

            using (MemoryStream input = new MemoryStream(compressed))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gzip.CopyTo(output);
                byte[] xmlBytes = output.ToArray();

                // Converte os bytes de volta para string UTF8
                string xml = System.Text.Encoding.UTF8.GetString(xmlBytes);
                return xml;
            }
        }


        /// <summary>
        /// With Assincrono true, the envelope carries an mdfeCabecMsg header with cUF and
        /// versaoDados, and the XML goes into the body unchanged. With false, there is no header
        /// and the body holds the gzip-Base64 text. ns selects the service namespace suffix in both
        /// cases.
        /// </summary>
        private string GeraPacoteSoap(string xml, string CodigoUF, string versaoDados, string ns, bool Assincrono)
        {
            if (Assincrono)
            {
                StringBuilder sSOAP = new StringBuilder();
                sSOAP.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sSOAP.Append("<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">");
                sSOAP.Append("<soap12:Header>");
                sSOAP.Append("<mdfeCabecMsg xmlns=\"http://www.portalfiscal.inf.br/mdfe/wsdl/" + ns + "\">");
                sSOAP.Append("<cUF>" + CodigoUF + "</cUF>");
                sSOAP.Append("<versaoDados>" + versaoDados + "</versaoDados>");
                sSOAP.Append("</mdfeCabecMsg>");
                sSOAP.Append("</soap12:Header>");
                sSOAP.Append("<soap12:Body>");
                sSOAP.Append("<mdfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/mdfe/wsdl/" + ns + "\">" + xml + "</mdfeDadosMsg>");
                sSOAP.Append("</soap12:Body>");
                sSOAP.Append("</soap12:Envelope>");
                return sSOAP.ToString();
            }
            else
            {

                // The compressed form is Base64 text, so it needs no escaping inside mdfeDadosMsg.
                string valorComprimido = CompactarXmlEmGZipBase64(xml);
                StringBuilder sSOAP = new StringBuilder();
                sSOAP.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sSOAP.Append("<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">");
                sSOAP.Append("<soap12:Body>");
                sSOAP.Append("<mdfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/mdfe/wsdl/" + ns + "\">" + valorComprimido + "</mdfeDadosMsg>");
                sSOAP.Append("</soap12:Body>");
                sSOAP.Append("</soap12:Envelope>");
                return sSOAP.ToString();
            }
        }
        /// <summary>
        /// adiciona parametros para envio por post
        /// </summary>
        /// <param name="chave"></param>
        /// <param name="valor"></param>
        public void AddParametros(String chave, String valor)
        {
            // postData is rebuilt URL-encoded after every add. Adding ("a","1") and then ("b","2
            // 3") gives "a=1&b=2+3".
            outgoingQueryString.Add(chave, valor);
            postData = outgoingQueryString.ToString();
            // A repeated key is accepted by the query collection but makes the dictionary Add
            // throw ArgumentException, after the query string has already taken the value.
            param.Add(chave, valor);
        }

        public void limpaParametros()
        {
            // Clears both collections and postData together so they stay in step for the next set
            // of parameters.
            outgoingQueryString.Clear();
            param.Clear();
            postData = string.Empty;
        }

        /// <summary>
        /// obtem resposta do servidor caso enviado com sucesso
        /// </summary>
        /// <returns></returns>
        public string getResposta()
        {
            // Returns the last successful raw response. It is null before any call succeeds, and a
            // failed call does not change it.
            return Resposta;
        }

        public class PoliticaCertificado : ICertificatePolicy
        {
            public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
            {
                // A certificateProblem of 0 means the server certificate validated; any other
                // value rejects the connection.
                return certificateProblem == 0;
            } // end CheckValidationResult
        } // class PoliticaCertificado

    }

    /// <summary>
    /// Holds the reply tags as raw text. It is filled either from the service reply or, on the
    /// error path, with only tpAmb, xMotivo and the identifiers.
    /// </summary>
    public class RespostaRecepcaoLote
    {
        public RespostaRecepcaoLote(int _IdManifesto)
        {
            IdManifesto = _IdManifesto;
        }
        public string tpAmb { get; set; }
        public string cUF { get; set; }
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public string nRec { get; set; }
        public string dhRecbto { get; set; }
        public string tMed { get; set; }

        public int IdManifesto { get; set; }

        /// <summary>
        /// Set only by ConsultaManifesto.
        /// </summary>
        public string XmlRetorno { get; set; }

        /// <summary>
        /// Stays null unless the reply contains a non-empty infProt.
        /// </summary>
        public RespostainfProt infProt { get; set; }
        public int IdOperacao { get; set; }
    }

    public class RespostainfProt
    {
        public string tpAmb { get; set; }
        public string verAplic { get; set; }
        public string chMDFe { get; set; }
        public string dhRecbto { get; set; }
        public string digVal { get; set; }
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public string nProt { get; set; }

        public int IdManifesto { get; set; }
    }
}
