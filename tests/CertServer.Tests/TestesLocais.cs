/*
 * Tests the parts that need no stub server: the execution log and alert, the log file,
 * certificates from the Mono store, XML signing and checking, schema validation, password helpers
 * and the WsConexaoSefaz helpers. Assinado signs dados/mdfe.xml with the test certificate, and
 * Confere verifies the result, so most signature tests chain these two. ConexaoCom puts a
 * ManifestoObj into WsConexaoSefaz's private field so the XML builders and reply parsers can run
 * alone. Tests that change static state either reset it first (ObLogExecucao.log) or restore it in
 * finally (Parametros.AlertaExecucao).
 */
using CertServer.Interface;
using CertServer.Suporte;
using CertServer.WebService;
using CertServer.WebService.Assinatura;
using CertServer.WebService.Conexao;
using IXVINIA.Framework.Helpers;
using IXVINIA.Framework.PushMessage;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using WebApi.DAL.xsd;
using Xunit;

namespace CertServer.Tests
{
    /// <summary>
    /// Os trabalhos que não dependem de servidor: log, alerta, certificados, assinatura, validação,
    /// senhas e os auxiliares do WsConexaoSefaz.
    /// </summary>
    public class TestesLocais
    {
        /// <summary>
        /// "MDFe" plus the 44-digit key. Digits 7 to 20 of the key are 12345678000190, the same
        /// number as in the test certificate's name. The signer is expected to use "#" plus this
        /// whole value as the reference URI.
        /// </summary>
        private const string Chave = "MDFe43261212345678000190580010000000011123456782";

        /// <summary>
        /// Gives a WsConexaoSefaz a ManifestoObj without going through the code that normally sets
        /// it.
        /// </summary>
        private static WsConexaoSefaz ConexaoCom(ManifestoObj ob)
        {
            var ws = new WsConexaoSefaz();
            // The field is found by name at run time, so renaming ob breaks these tests only when
            // they run, not when they compile.
            typeof(WsConexaoSefaz).GetField("ob", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ws, ob);
            return ws;
        }

        /// <summary>
        /// AssinarXml writes the signed text back into ob.xmlManifesto, which is then loaded here.
        /// </summary>
        private static XmlDocument Assinado()
        {
            var ob = new ManifestoObj { chave = Chave, xmlManifesto = Ambiente.Dado("mdfe.xml") };
            new AssinadorArquivoXml(Ambiente.Certificado(), ob).AssinarXml();
            // PreserveWhitespace keeps the text exactly as it was signed; dropping whitespace
            // would change the canonical form and make the digest fail.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(ob.xmlManifesto);
            return doc;
        }

        private static bool Confere(XmlDocument doc)
        {
            var signed = new SignedXmlWithId(doc);
            signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // Passing true checks only the signature value against the given certificate, not its
            // chain or validity, so the test certificate passes.
            return signed.CheckSignature(Ambiente.Certificado(), true);
        }

        [Fact]
        public void LogDeExecucaoGuardaAsMensagensECortaEm2000()
        {
            // Clearing the static log first keeps messages from other tests out of the count.
            ObLogExecucao.log = null;
            ObLogExecucao.AddMessage("primeira");
            Assert.EndsWith("> primeira\r\n", ObLogExecucao.GetMessage());
            for (int i = 2; i <= 2000; i++)
                ObLogExecucao.AddMessage("linha " + i);
            // After 2000 messages in total the log holds a single entry, and that entry ends with
            // the 2000th message.
            Assert.Single(ObLogExecucao.log);
            Assert.EndsWith("> linha 2000\r\n", ObLogExecucao.GetMessage());
        }

        [Fact]
        public void AlertaDeExecucaoMostraEtapaEMensagensQuandoLigado()
        {
            Ambiente.Iniciar();
            FormPrincipal.Context = new SynchronizationContext();
            // The alert is switched on only for this test; finally sets it back off for the
            // others.
            Parametros.AlertaExecucao = true;
            try
            {
                var gestor = new ObGestor();
                gestor.inicializar();
                // The step number given with a message shows up in WDAlert.etapa. Setting a title
                // resets it to -1 and adds the title between [tit] markers, both to the alert text
                // and to the execution log.
                gestor.SetMensagemAlert("passo um", 3);
                Assert.Equal(3, WDAlert.etapa);
                gestor.SetTituloAlert("Envio");
                Assert.Equal(-1, WDAlert.etapa);
                Assert.Contains("passo um\r\n[tit]Envio[tit]\r\n", WDAlert.mensagem);
                Assert.Contains("> [tit]Envio[tit]", ObLogExecucao.GetMessage());
                gestor.finalizar();
            }
            finally
            {
                Parametros.AlertaExecucao = false;
            }
        }

        [Fact]
        public void LogFileEscreveLinhasComHoraNoArquivoDoDia()
        {
            // A folder with a unique name holds only this log's file of the day, so
            // GetFiles(pasta)[0] finds it.
            string pasta = Path.Combine(Path.GetTempPath(), "logteste" + Guid.NewGuid().ToString("N"));
            var log = new LogFile(pasta);
            log.write("mensagem");
            log.write("falha", new InvalidOperationException("motivo"));
            log.fechar();
            string texto = File.ReadAllText(Directory.GetFiles(pasta)[0]);
            // Each line starts with a "yyyy-MM-dd HH:mm:ss" timestamp. A write with an exception
            // adds the exception's type and message after the text.
            Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} mensagem", texto);
            Assert.Contains("falha System.InvalidOperationException: motivo", texto);
        }

        [Fact]
        public void CertificadoDoRepositorioEPeloParDeChavesGuardado()
        {
            var cert = new Certificado { Nome = Ambiente.NomeCertificado, TipoLocal = Certificado.Local.CurrentUser };
            // GetCertificado is still null before the keys are read. SetPublicKey and
            // SetPrivateKey then keep the certificate in base64 and the private key as XML, which
            // the <D> element shows.
            Assert.Null(cert.GetCertificado());
            cert.SetPublicKey(true);
            cert.SetPrivateKey(true);
            var doRepositorio = Ambiente.Certificado();
            Assert.Equal(doRepositorio.Thumbprint, new X509Certificate2(Convert.FromBase64String(cert.PublicKey)).Thumbprint);
            Assert.Contains("<D>", cert.PrivateKey);
            // The store certificate has its private key, so the PIN test must not throw here.
            CertificadoX509.TestePinCertificate(doRepositorio);
            // O Mono não aceita atribuir PrivateKey a um certificado (PlatformNotSupportedException):
            // o par guardado só vira certificado no .NET Framework.
            if (Type.GetType("Mono.Runtime") == null)
            {
                var guardado = CertificadoX509.ObterCertificadoX509(cert);
                Assert.Equal(doRepositorio.Thumbprint, guardado.Thumbprint);
                Assert.True(guardado.HasPrivateKey);
            }

            // For a name not in the store, SetPublicKey leaves an empty string, and
            // ObterCertificadoX509 throws an ApplicationException that names the missing
            // certificate.
            var inexistente = new Certificado { Nome = "NAO EXISTE", TipoLocal = Certificado.Local.CurrentUser };
            inexistente.SetPublicKey(true);
            Assert.Equal("", inexistente.PublicKey);
            var erro = Assert.Throws<ApplicationException>(() => CertificadoX509.ObterCertificadoX509(inexistente));
            Assert.Contains("NAO EXISTE", erro.Message);
        }

        [Fact]
        public void TesteDoPinFalhaSemChavePrivada()
        {
            // A certificate rebuilt from RawData carries only the public part, so the PIN test
            // fails with its fixed message prefix.
            var semChave = new X509Certificate2(Ambiente.Certificado().RawData);
            var erro = Assert.Throws<ApplicationException>(() => CertificadoX509.TestePinCertificate(semChave));
            Assert.StartsWith("Erro ao testar o certificado: ", erro.Message);
        }

        [Fact]
        public void AssinaturaDoManifestoConfereEFalhaQuandoAlterado()
        {
            var doc = Assinado();
            Assert.Equal("#" + Chave, doc.GetElementsByTagName("Reference", SignedXml.XmlDsigNamespaceUrl)[0].Attributes["URI"].Value);
            Assert.True(Confere(doc));

            // Changing a signed value after signing breaks the reference digest, so the check must
            // now fail.
            doc.GetElementsByTagName("vCarga")[0].InnerText = "9999.00";
            Assert.False(Confere(doc));
        }

        [Fact]
        public void AssinaturaDeMensagemPeloNomeDoElemento()
        {
            // The signer also takes plain XML text; AssinarMensagemXml signs the element named by
            // the second argument, which is referenced by the given URI.
            var assinador = new AssinadorArquivoXml(Ambiente.Certificado(), "<evento><infEvento Id=\"ID110111\"><x>1</x></infEvento></evento>");
            var doc = new XmlDocument();
            doc.LoadXml(assinador.AssinarMensagemXml("#ID110111", "infEvento"));
            // The root stays evento, and Signature becomes its last child: beside infEvento, not
            // inside it.
            Assert.Equal("evento", doc.DocumentElement.LastChild.ParentNode.Name);
            Assert.Equal("Signature", doc.DocumentElement.LastChild.LocalName);
            Assert.True(Confere(doc));
        }

        [Fact]
        public void ValidadorAceitaManifestoAssinadoERecusaOQuebrado()
        {
            string assinado = Assinado().OuterXml;
            var validador = new ValidadorXML();
            // VerificarXMLEnvio returns true when it finds a fault, so a valid manifest gives
            // false; the message is passed along to show the reason if this ever fails.
            Assert.False(validador.VerificarXMLEnvio(assinado), validador.MsgFalhaValidacao);

            var semEmitente = new ValidadorXML();
            // Removing the issuer's name is a schema fault; the message starts with the schema
            // prefix and names the element.
            Assert.True(semEmitente.VerificarXMLEnvio(assinado.Replace("<xNome>EMPRESA TESTE</xNome>", "")));
            Assert.StartsWith("Falha nos dados do cupom: ", semEmitente.MsgFalhaValidacao);
            Assert.Contains("xNome", semEmitente.MsgFalhaValidacao);

            var chaveRuim = new ValidadorXML();
            // Replacing "MDFe4326" with "MDFe26" drops two digits from the Id, and the fault names
            // that attribute.
            Assert.True(chaveRuim.VerificarXMLEnvio(assinado.Replace("Id=\"MDFe4326", "Id=\"MDFe26")));
            Assert.Contains("Id", chaveRuim.MsgFalhaValidacao);

            var naoXml = new ValidadorXML();
            // Text that is not well-formed XML fails before the schema check, under a different
            // message prefix.
            Assert.True(naoXml.VerificarXMLEnvio("<MDFe"));
            Assert.StartsWith("Falha na verificação interna do cupom: ", naoXml.MsgFalhaValidacao);
        }

        [Fact]
        public void SenhaCriptografadaVoltaAoOriginalESenhaDinamicaPesaCadaLetra()
        {
            // The round trip includes non-ASCII letters, so the helper must keep them through
            // encryption.
            string cifrada = PasswordHelper.Criptografar("segredo çã");
            Assert.NotEqual("segredo çã", cifrada);
            Assert.Equal("segredo çã", PasswordHelper.Descriptografar(cifrada));

            // The expected value is rebuilt by hand. Each letter's code is multiplied by weights
            // taken in turn from 5, 6, 6, 4, 8, then the week number (weeks starting Monday, first
            // week starting on 1 January) is multiplied by the next weight. For "ab" in week 10:
            // 485 + 588 + 60 = 1133.
            int semana = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(DateTime.Now, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
            // 'a' (97) * 5 + 'b' (98) * 6, mais a semana vezes o próximo dígito (6) de "56648".
            Assert.Equal((97 * 5 + 98 * 6 + semana * 6).ToString(), PasswordHelper.GetSenhaDinamicaUsuario("ab"));
            // Depois do quinto dígito a sequência volta ao início.
            Assert.Equal((97 * (5 + 6 + 6 + 4 + 8 + 5) + semana * 6).ToString(), PasswordHelper.GetSenhaDinamicaUsuario("aaaaaa"));
        }

        [Fact]
        public void CompactacaoGZipBase64IdaEVolta()
        {
            string xml = "<MDFe>conteúdo</MDFe>";
            // Compressing to base64 and back must give the same text, accents included.
            Assert.Equal(xml, WsConexaoSefaz.DecompressFromBase64(WsConexaoSefaz.CompactarXmlEmGZipBase64(xml)));

            // Compress yields a plain gzip stream that the library's own GZipStream can read.
            byte[] compactado = WsConexaoSefaz.Compress(Encoding.UTF8.GetBytes(xml));
            using (var gzip = new GZipStream(new MemoryStream(compactado), CompressionMode.Decompress))
            using (var leitor = new StreamReader(gzip))
                Assert.Equal(xml, leitor.ReadToEnd());
        }

        [Fact]
        public void RemoveAcentosTrocaSimbolosEDeixaSoAscii()
        {
            // The tags are kept; ß becomes B and ° becomes o, while ´ and ` are removed.
            Assert.Equal("<xNome>Rua B 10o</xNome>", WsConexaoSefaz.RemoveAcentos("<xNome>Rua ß 10°´`</xNome>"));
            // A letra acentuada vira a letra simples no Windows e "?" no Mono; nos dois casos, ASCII.
            Assert.Matches("^P[a?]o$", WsConexaoSefaz.RemoveAcentos("Pão"));
        }

        [Fact]
        public void XmlsDeConsultaLevamVersaoAmbienteReciboEChave()
        {
            // The query carries the key without the "MDFe" prefix, the given version and
            // environment, and the MDF-e namespace, with no XML declaration.
            var ws = ConexaoCom(new ManifestoObj { chave = Chave });
            Assert.Equal("<consSitMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"3.00\"><tpAmb>2</tpAmb><xServ>CONSULTAR</xServ><chMDFe>43261212345678000190580010000000011123456782</chMDFe></consSitMDFe>",
                ws.GeraXMLMdfeConsultaMDF("3.00", 2));
            // The receipt query takes nRec from the reply object passed in, not from the
            // ManifestoObj.
            Assert.Equal("<consReciMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"3.00\"><tpAmb>1</tpAmb><nRec>431000012345</nRec></consReciMDFe>",
                ws.GeraXMLmdfeRetRecepcao("3.00", 1, new RespostaRecepcaoLote(0) { nRec = "431000012345" }));
        }

        [Fact]
        public void RespostaDaRecepcaoComESemProtocolo()
        {
            // The parser copies IdManifesto from the connection's ManifestoObj into every reply it
            // builds (7 here).
            var ws = ConexaoCom(new ManifestoObj { IdManifesto = 7 });
            var autorizado = ws.trataRespostaRecepcaoLote("<retMDFe versao=\"3.00\"><tpAmb>2</tpAmb><cUF>43</cUF><verAplic>RS1</verAplic><cStat>104</cStat><xMotivo>Arquivo processado</xMotivo>"
                + "<protMDFe versao=\"3.00\"><infProt Id=\"MDFe943000000000001\"><tpAmb>2</tpAmb><verAplic>RS1</verAplic><chMDFe>43261212345678000190580010000000011123456782</chMDFe><dhRecbto>2026-12-14T10:00:01-03:00</dhRecbto>"
                + "<nProt>943000000000001</nProt><digVal>abc=</digVal><cStat>100</cStat><xMotivo>Autorizado o uso do MDF-e</xMotivo></infProt></protMDFe></retMDFe>");
            Assert.Equal(7, autorizado.IdManifesto);
            Assert.Equal("104", autorizado.cStat);
            Assert.Equal("Arquivo processado", autorizado.xMotivo);
            Assert.Equal("43", autorizado.cUF);
            Assert.Equal("100", autorizado.infProt.cStat);
            Assert.Equal("943000000000001", autorizado.infProt.nProt);
            Assert.Equal("abc=", autorizado.infProt.digVal);
            Assert.Equal("Autorizado o uso do MDF-e", autorizado.infProt.xMotivo);

            // A rejection without protMDFe still parses: infProt stays null and nRec becomes an
            // empty string, not null.
            var rejeitado = ws.trataRespostaRecepcaoLote("<retMDFe><tpAmb>2</tpAmb><cStat>297</cStat><xMotivo>Rejeicao: Assinatura difere do calculado</xMotivo></retMDFe>");
            Assert.Equal("297", rejeitado.cStat);
            Assert.Equal("", rejeitado.nRec);
            Assert.Null(rejeitado.infProt);
        }
    }
}
