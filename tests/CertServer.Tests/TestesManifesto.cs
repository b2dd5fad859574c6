using CertServer.ReferenciaServico;
using CertServer.WebService;
using IXVINIA.Framework.PushMessage;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using Xunit;

namespace CertServer.Tests
{
    /// <summary>
    /// As operações de manifesto pelos handlers do ClientPushMessage, contra o substituto dos serviços
    /// MDF-e (stubs/Servidor, Sefaz.cs); o retorno de cada uma é lido no hub substituto.
    /// </summary>
    public class TestesManifesto : IDisposable
    {
        /// <summary>
        /// Starts at a random value in [100000, 900000) and is pre-incremented by every Manifesto
        /// call, so each object built in the process gets a distinct IdManifesto, which Retorno
        /// depends on to pick out its own response.
        /// </summary>
        private static int proximoId = new Random().Next(100000, 900000);
        private static readonly Random sorteio = new Random();
        private readonly ClientPushMessage push = new ClientPushMessage();

        public TestesManifesto()
        {
            Ambiente.Iniciar();
            push.InicializaHub();
        }

        public void Dispose()
        {
            push.ExitConect();
        }

        /// <summary>Uma chave nova a cada chamada: o cMDF é sorteado e o dígito calculado (módulo 11).</summary>
        private static string NovaChave()
        {
            // A 35-digit fixed prefix plus an 8-digit random cMDF gives 43 digits, and the check
            // digit appended below makes 44.
            string chave = "43261212345678000190580010000000011" + sorteio.Next(10000000, 99999999);
            int soma = 0, peso = 2;
            // Weights run 2 to 9 from the rightmost digit and wrap back to 2.
            for (int i = chave.Length - 1; i >= 0; i--)
            {
                soma += (chave[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            // A remainder of 0 or 1 gives digit 0; otherwise the digit is 11 minus the remainder,
            // so a remainder of 5 gives 6.
            return chave + (soma % 11 < 2 ? 0 : 11 - soma % 11);
        }

        private static ManifestoObj Manifesto(string chave, string xml)
        {
            return new ManifestoObj { IdManifesto = ++proximoId, chave = chave, xmlManifesto = xml, versao = "3.00", UfEnvio = 43, TipoAmbiente = 2, NomeCertificado = Ambiente.NomeCertificado };
        }

        private static ManifestoObj MDFe(string chave)
        {
            // Swaps the template's key and its cMDF/cDV pair for the new key's digits 35 to 42 and
            // digit 43, so the XML content agrees with the key.
            string xml = Ambiente.Dado("mdfe.xml").Replace("43261212345678000190580010000000011123456782", chave)
                .Replace("<cMDF>12345678</cMDF><cDV>2</cDV>", "<cMDF>" + chave.Substring(35, 8) + "</cMDF><cDV>" + chave[43] + "</cDV>");
            return Manifesto("MDFe" + chave, xml);
        }

        private static ManifestoObj Evento(string chave, string tipo, string detalhe)
        {
            string id = "ID" + tipo + chave + "01";
            return Manifesto(id, "<eventoMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"3.00\"><infEvento Id=\"" + id + "\"><cOrgao>43</cOrgao><tpAmb>2</tpAmb>"
                + "<CNPJ>12345678000190</CNPJ><chMDFe>" + chave + "</chMDFe><dhEvento>2026-12-14T11:00:00-03:00</dhEvento><tpEvento>" + tipo + "</tpEvento><nSeqEvento>1</nSeqEvento>"
                + "<detEvento versaoEvento=\"3.00\">" + detalhe + "</detEvento></infEvento></eventoMDFe>");
        }

        private static ManifestoObj Cancelamento(string chave)
        {
            return Evento(chave, "110111", "<evCancMDFe><descEvento>Cancelamento</descEvento><nProt>943000000000001</nProt><xJust>Erro na emissao do manifesto</xJust></evCancMDFe>");
        }

        private static ManifestoObj Encerramento(string chave)
        {
            return Evento(chave, "110112", "<evEncMDFe><descEvento>Encerramento</descEvento><nProt>943000000000001</nProt><dtEnc>2026-12-15</dtEnc><cUF>42</cUF><cMun>4205407</cMun></evEncMDFe>");
        }

        private static JToken Retorno(ManifestoObj ob)
        {
            // Matches only EnviaRetornoOperacao calls whose first argument carries this object's
            // IdManifesto; the assertion fails the test when the hub never received it.
            var retorno = Servidor.Retorno(r => (string)r["Metodo"] == "EnviaRetornoOperacao" && (int)r["Argumentos"][0]["IdManifesto"] == ob.IdManifesto);
            Assert.NotNull(retorno);
            return retorno["Argumentos"][0];
        }

        private string Autorizado()
        {
            string chave = NovaChave();
            var ob = MDFe(chave);
            push.AssinaEnviaManifesto(ob);
            Assert.Equal("100", (string)Retorno(ob)["infProt"]["cStat"]);
            return chave;
        }

        [Fact]
        public void EnvioAssinadoEAutorizado()
        {
            string chave = NovaChave();
            var ob = MDFe(chave);
            push.AssinaEnviaManifesto(ob);
            var retorno = Retorno(ob);
            // 104 is the batch-level status and 100 the per-manifest status inside infProt;
            // IdOperacao is 1 for a send, 2 for a query and 3 for a cancel.
            Assert.Equal("104", (string)retorno["cStat"]);
            Assert.Equal(1, (int)retorno["IdOperacao"]);
            Assert.Equal("100", (string)retorno["infProt"]["cStat"]);
            Assert.Equal(chave, (string)retorno["infProt"]["chMDFe"]);
            Assert.Matches("^[0-9]{15}$", (string)retorno["infProt"]["nProt"]);
            var assinado = new XmlDocument();
            // The send writes the signed XML back into ob.xmlManifesto, so its DigestValue can be
            // compared with the digVal returned in the protocol.
            assinado.LoadXml(ob.xmlManifesto);
            Assert.Equal(assinado.GetElementsByTagName("DigestValue", "http://www.w3.org/2000/09/xmldsig#")[0].InnerText, (string)retorno["infProt"]["digVal"]);

            var semCertificado = MDFe(NovaChave());
            // A name made only of whitespace is enough to be refused before any send.
            semCertificado.NomeCertificado = " ";
            push.AssinaEnviaManifesto(semCertificado);
            Assert.Equal("É necessário preencher o Nome do Ceritificado", (string)Retorno(semCertificado)["xMotivo"]);
        }

        [Fact]
        public void EnvioRejeitadoPorAmbienteOuChave()
        {
            var producao = MDFe(NovaChave());
            // TipoAmbiente 1 is changed on the object only, while the XML body is left as built.
            producao.TipoAmbiente = 1;
            push.AssinaEnviaManifesto(producao);
            Assert.Equal("252", (string)Retorno(producao)["cStat"]);

            string chave = NovaChave();
            // Raises the last digit by one, with 9 wrapping to 0, so the key keeps 44 digits but
            // its check digit is always wrong; the rejection comes with a null infProt.
            var digitoErrado = MDFe(chave.Substring(0, 43) + (chave[43] == '9' ? '0' : (char)(chave[43] + 1)));
            push.AssinaEnviaManifesto(digitoErrado);
            var retorno = Retorno(digitoErrado);
            Assert.Equal("236", (string)retorno["cStat"]);
            Assert.Equal(JTokenType.Null, retorno["infProt"].Type);
        }

        [Fact]
        public void AssinaturaComChaveQueNaoEOIdVoltaComAFalha()
        {
            var ob = MDFe(NovaChave());
            // A different fresh key replaces chave while the XML still holds the first one; the
            // failure comes back as an xMotivo with no cStat.
            ob.chave = "MDFe" + NovaChave();
            push.AssinaEnviaManifesto(ob);
            var retorno = Retorno(ob);
            Assert.False(string.IsNullOrEmpty((string)retorno["xMotivo"]));
            Assert.Null((string)retorno["cStat"]);
        }

        [Fact]
        public void ConsultaDoEnviadoEDeChaveDesconhecida()
        {
            string chave = Autorizado();
            // A query carries no XML and relies only on the key.
            var consulta = Manifesto("MDFe" + chave, null);
            push.ConsultaManifesto(consulta);
            var retorno = Retorno(consulta);
            Assert.Equal("100", (string)retorno["cStat"]);
            Assert.Equal(2, (int)retorno["IdOperacao"]);
            Assert.Equal(chave, (string)retorno["infProt"]["chMDFe"]);
            Assert.Contains("<retConsSitMDFe", (string)retorno["XmlRetorno"]);

            var desconhecida = Manifesto("MDFe" + NovaChave(), null);
            push.ConsultaManifesto(desconhecida);
            Assert.Equal("217", (string)Retorno(desconhecida)["cStat"]);
        }

        [Fact]
        public void CancelamentoRegistradoEEventoSobreCanceladoRecusado()
        {
            string chave = Autorizado();
            var cancelamento = Cancelamento(chave);
            push.CancelaManifesto(cancelamento);
            var retorno = Retorno(cancelamento);
            Assert.Equal("135", (string)retorno["cStat"]);
            Assert.Equal(3, (int)retorno["IdOperacao"]);

            var encerramento = Encerramento(chave);
            push.EncerraManifesto(encerramento);
            // Once the key is cancelled, a later close event on it is refused with 218.
            Assert.Equal("218", (string)Retorno(encerramento)["cStat"]);
        }

        [Fact]
        public void EncerramentoRegistradoEConsultadoComoEncerrado()
        {
            string chave = Autorizado();
            var encerramento = Encerramento(chave);
            push.EncerraManifesto(encerramento);
            Assert.Equal("135", (string)Retorno(encerramento)["cStat"]);

            var consulta = Manifesto("MDFe" + chave, null);
            push.ConsultaManifesto(consulta);
            // After the close event, a query on the same key reports 132 instead of 100.
            Assert.Equal("132", (string)Retorno(consulta)["cStat"]);

            var semChaveConhecida = Cancelamento(NovaChave());
            push.CancelaManifesto(semChaveConhecida);
            Assert.Equal("217", (string)Retorno(semChaveConhecida)["cStat"]);
        }

        [Fact]
        public void HandlerComOHubCaidoNaoLancaEAnotaAFalha()
        {
            // Sem conexão com o hub, o retorno e a mensagem de erro falham os dois.
            new ClientPushMessage().ConsultaManifesto(Manifesto("MDFe" + NovaChave(), null));
            // The handler swallows both failed hub calls, and the log message is the only trace
            // left behind.
            Assert.Contains("Falha ao enviar a mensagem de retorno ao hub", ObLogExecucao.GetMessage());
        }

        [Fact]
        public void ClientesSoapDoServicoDeRecepcao()
        {
            const string endereco = "https://mdfe-homologacao.svrs.rs.gov.br/ws/MDFerecepcao/MDFeRecepcao.asmx";
            // The returned client must keep the exact address it was given.
            Assert.Equal(endereco, new GerenteWS().ObterConsultaCadastro(endereco).Url);
            // Called once first so that any certificate-validation callback is already registered
            // before counting; the count would throw if no callback were registered by then.
            GerenteWS.AssinaManifesto("<MDFe/>");
            int registrados = ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Length;
            Assert.Equal("<MDFe/>", GerenteWS.AssinaManifesto("<MDFe/>"));
            // A second call returns its input unchanged and must not add another callback to the
            // invocation list.
            Assert.Equal(registrados, ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Length);

            var transporte = new HttpsTransportBindingElement { RequireClientCertificate = true };
            var binding = new CustomBinding(new TextMessageEncodingBindingElement(MessageVersion.Soap12, Encoding.UTF8), transporte);
            var cliente = new MDFeRecepcaoSoap12Client(binding, new EndpointAddress(endereco));
            cliente.ClientCredentials.ClientCertificate.Certificate = Ambiente.Certificado();
            var cabecalho = new mdfeCabecMsg { cUF = "43", versaoDados = "3.00" };
            var dados = new XmlDocument();
            dados.LoadXml("<enviMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"3.00\"><idLote>1</idLote></enviMDFe>");
            var resposta = cliente.mdfeRecepcaoLote(ref cabecalho, dados.DocumentElement);
            // A minimal lot holding just an idLote is answered with 103, which is read from the
            // response by local name regardless of namespace.
            Assert.Equal("103", resposta.SelectSingleNode("//*[local-name()='cStat']").InnerText);
        }
    }
}
