/*
 * Tests the print queue, remote SQL, form posts and the push hub end to end against the stub
 * servers. Each test gets a fresh ObGestor, marks leftover print jobs as printed, drives the
 * program's own classes and then checks the outcome through Servidor's control routes. The print
 * tests put a job on print server 1, run one GerenteImpressao pass and compare what the stub
 * printer received, counting its jobs beforehand so the new one can be told apart. Tests that
 * change static settings (IdPrintServer, TokenAcessoPS, Senha) restore them in finally. The
 * assembly attribute turns off parallel runs, because these statics, the database and the stub
 * printers are shared by every test.
 */
using CertServer.Interface;
using CertServer.MisaLor;
using CertServer.Suporte;
using IXVINIA.Framework.PushMessage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CertServer.Tests
{
    /// <summary>
    /// Os trabalhos que passam pela API central e pelo hub, contra os substitutos de stubs/Servidor.
    /// </summary>
    public class TestesApi
    {
        /// <summary>
        /// A minimal PDF text; the tests send it base64-encoded and expect the printer to receive
        /// exactly these bytes, so a PDF job passes through unchanged.
        /// </summary>
        private const string Pdf = "%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n";
        private readonly ObGestor gestor;

        /// <summary>
        /// xUnit builds a new instance for every test, so this setup runs once per test method.
        /// </summary>
        public TestesApi()
        {
            // Iniciar has an empty body; calling it forces Ambiente's static constructor, which
            // builds Parametros before the gestor is created.
            Ambiente.Iniciar();
            gestor = new ObGestor();
            gestor.inicializar();
            // Trabalhos que sobraram de outras execuções não entram na frente dos deste teste.
            gestor.ExecuteQuery1("UPDATE impressoes SET impresso = 1");
        }

        [Fact]
        public void ImpressaoTxtSaiComOsCodigosEpsonEFicaMarcada()
        {
            // UltimaImpressao waits for more than this many jobs, which is how it recognizes the
            // job sent by this test.
            int antes = Servidor.Recebidos("EPSON_LX300");
            long id = Servidor.Enfileira("[TXT] Pedido 10", "EPSON_LX300", 3, 2, "Pedido 10\r\n");
            new GerenteImpressao(gestor).iniciar();
            Assert.True(Servidor.Impresso(id));
            // With Cpp 3 and Lpp 2 the text comes after a reset prefix, \x0F and ESC "0", and is
            // followed by \x12. The second job, with Cpp 2 and Lpp 1, gets ESC M and ESC "2"
            // instead and no trailer, so the codes follow both settings. The escapes are split
            // ("\x1B" + "0...") because C# reads up to four hex digits after \x, and "\x1B0" would
            // become one other character.
            Assert.Equal("\x1B@\x1B!\0\x0F\x1B" + "0Pedido 10\r\n\x12", Encoding.GetEncoding("ISO-8859-1").GetString(Servidor.UltimaImpressao("EPSON_LX300", antes)));

            // The first job added one to the printer's count, so the second job is awaited beyond
            // that.
            antes++;
            id = Servidor.Enfileira("[TXT] Pedido 11", "EPSON_LX300", 2, 1, "Pedido 11");
            new GerenteImpressao(gestor).iniciar();
            Assert.Equal("\x1B@\x1B!\0\x1BM\x1B" + "2Pedido 11", Encoding.GetEncoding("ISO-8859-1").GetString(Servidor.UltimaImpressao("EPSON_LX300", antes)));
        }

        [Fact]
        public void ImpressaoTxtSemImpressoraSoEMarcada()
        {
            int antes = Servidor.Recebidos("EPSON_LX300");
            // A TXT job with an empty printer name is flagged as printed but never reaches
            // EPSON_LX300.
            long id = Servidor.Enfileira("[TXT] Sem impressora", "", 1, 1, "nada");
            new GerenteImpressao(gestor).iniciar();
            Assert.True(Servidor.Impresso(id));
            // The pause gives a stray job time to arrive before the count is compared, so a late
            // delivery would fail the test.
            Thread.Sleep(1000);
            Assert.Equal(antes, Servidor.Recebidos("EPSON_LX300"));
        }

        [Fact]
        public void ImpressaoPdfNaImpressoraNomeadaENaPadrao()
        {
            int antes = Servidor.Recebidos("HP_LASER");
            long id = Servidor.Enfileira("Nota 20", "HP_LASER", 0, 0, Convert.ToBase64String(Encoding.ASCII.GetBytes(Pdf)));
            new GerenteImpressao(gestor).iniciar();
            Assert.True(Servidor.Impresso(id));
            Assert.Equal(Pdf, Encoding.ASCII.GetString(Servidor.UltimaImpressao("HP_LASER", antes)));

            // Um nome de até 3 letras fica com a impressora padrão (HP_LASER, pelo stubs/iniciar.sh).
            id = Servidor.Enfileira("Nota 21", "HP", 0, 0, Convert.ToBase64String(Encoding.ASCII.GetBytes(Pdf)));
            new GerenteImpressao(gestor).iniciar();
            Assert.True(Servidor.Impresso(id));
            // Each earlier job in this test raised the HP_LASER count by one, hence antes + 1 here
            // and antes + 2 below.
            Assert.NotNull(Servidor.UltimaImpressao("HP_LASER", antes + 1));

            // Sem nome de impressora também fica com a padrão.
            id = Servidor.Enfileira("Nota 22", null, 0, 0, Convert.ToBase64String(Encoding.ASCII.GetBytes(Pdf)));
            new GerenteImpressao(gestor).iniciar();
            Assert.True(Servidor.Impresso(id));
            Assert.NotNull(Servidor.UltimaImpressao("HP_LASER", antes + 2));
        }

        [Fact]
        public void ImpressaoComBase64InvalidoTambemEMarcadaEAFalhaVaiParaOLog()
        {
            // A folder with a unique name holds only this run's log, which is why
            // GetFiles(pasta)[0] is the right file.
            string pasta = Path.Combine(Path.GetTempPath(), "logimpressao" + Guid.NewGuid().ToString("N"));
            gestor.log = new LogFile(pasta);
            int antes = Servidor.Recebidos("HP_LASER");
            // Text that is not base64 still ends with the job flagged as printed and nothing sent;
            // the assertion below expects the FormatException in the log.
            long id = Servidor.Enfileira("Nota 30", "HP_LASER", 0, 0, "isto não é base64");
            new GerenteImpressao(gestor).iniciar();
            Assert.True(Servidor.Impresso(id));
            Assert.Equal(antes, Servidor.Recebidos("HP_LASER"));
            // The log is closed before its file is read.
            gestor.log.fechar();
            Assert.Contains("FALHA [GerenteImpressao.iniciar] System.FormatException", File.ReadAllText(Directory.GetFiles(pasta)[0]));
        }

        [Fact]
        public void VerificaConexaoSoParaPrintServerConhecido()
        {
            Assert.True(new ConfiguracaoAPI().VerificaConexao(gestor));
            int id = Parametros.parametros.IdPrintServer;
            // 99 is a print server id the stub does not know. The old id goes back in finally
            // because Parametros.parametros is shared by later tests.
            Parametros.parametros.IdPrintServer = 99;
            try
            {
                Assert.False(new ConfiguracaoAPI().VerificaConexao(gestor));
            }
            finally
            {
                Parametros.parametros.IdPrintServer = id;
            }
        }

        [Fact]
        public void ConfiguracaoEncontradaOuVazia()
        {
            Assert.Contains("<impressora>EPSON_LX300</impressora>", new ConfiguracaoAPI().getConfiguracao(1, "PrintServer", gestor));
            // An unknown configuration name gives an empty string, not null.
            Assert.Equal("", new ConfiguracaoAPI().getConfiguracao(1, "Outra", gestor));
        }

        [Fact]
        public void ConsultasSqlRemotas()
        {
            var parametros = new Dictionary<string, object> { { "@id", 1 } };
            Assert.Equal("PrintServer Loja 1", gestor.ExecuteQuery("SELECT nome FROM printservers WHERE id = @id", parametros).Rows[0]["nome"]);

            // InsertReturnId returns the new row's id; it must be above 1 because row 1 already
            // exists.
            int novo = gestor.InsertReturnId("INSERT INTO printservers (nome) VALUES (@nome)", new Dictionary<string, object> { { "@nome", "Loja nova" } });
            Assert.True(novo > 1);
            Assert.Equal("Loja nova", gestor.ExecuteQuery1("SELECT nome FROM printservers WHERE id = " + novo).Rows[0]["nome"]);

            // On a failing statement neither helper throws: ExecuteQuery1 gives null and
            // InsertReturnId gives -1.
            Assert.Null(gestor.ExecuteQuery1("SELECT * FROM tabela_que_nao_existe"));
            Assert.Equal(-1, gestor.InsertReturnId("INSERT INTO tabela_que_nao_existe VALUES (1)", new Dictionary<string, object>()));
        }

        [Fact]
        public void TokenDeAcessoErradoRecebe407EAviso()
        {
            string token = Parametros.TokenAcessoPS;
            Parametros.TokenAcessoPS = "errado";
            try
            {
                // The query runs on a worker thread so that this thread stays free to find and
                // close the warning window.
                var consulta = Task.Run(() => gestor.ExecuteQuery1("SELECT 1"));
                // O aviso do FactoryAPI é uma caixa de mensagem: o teste a fecha quando ela aparece.
                Form aviso = null;
                // Polls every 100 ms, up to 100 times, which is about 10 seconds.
                for (int i = 0; i < 100 && aviso == null; i++)
                {
                    Thread.Sleep(100);
                    aviso = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Atenção - Ixvinia WEB");
                }
                Assert.NotNull(aviso);
                // Invoke closes the form on the thread that owns it, as WinForms requires for
                // controls.
                aviso.Invoke(new Action(aviso.Close));
                // Task.Wait wraps the failure in an AggregateException; GetBaseException reaches
                // the original exception and its message.
                var erro = Assert.ThrowsAny<Exception>(() => consulta.Wait(10000));
                Assert.Contains("Falha na comunicação com o serviço MisaLor API", erro.GetBaseException().Message);
            }
            finally
            {
                Parametros.TokenAcessoPS = token;
            }
        }

        [Fact]
        public void PostDeFormularioGuardaAResposta()
        {
            // The parameter is sent with the next form post. executaConsulta0 returns true on
            // success and keeps the reply for getResposta.
            gestor.gerAPI.AddParametros("IdPrintServer", "1");
            Assert.True(gestor.gerAPI.executaConsulta0("VerificaConexao"));
            Assert.Contains("TesteConexao", gestor.gerAPI.getResposta());

            // An unknown method name makes executaConsulta0 return false and sets falhou.
            Assert.False(gestor.gerAPI.executaConsulta0("MetodoQueNaoExiste"));
            Assert.True(gestor.gerAPI.falhou);
        }

        [Fact]
        public void HubConectaRecebeOperacoesEResponde()
        {
            // No form runs in the test, so FormPrincipal.Context is given a plain
            // SynchronizationContext.
            FormPrincipal.Context = new SynchronizationContext();
            var push = new ClientPushMessage();
            push.InicializaHub();
            // The stub pushes a manifest query with an empty certificate name through the hub. The
            // client's reply is found by its method and IdManifesto 4101, and its xMotivo must
            // match exactly, trailing space included.
            Servidor.Post("stub/manifesto/ConsultaManifesto", new { IdManifesto = 4101, TipoAmbiente = 2, NomeCertificado = "" });
            var retorno = Servidor.Retorno(r => (string)r["Metodo"] == "EnviaRetornoOperacao" && (int)r["Argumentos"][0]["IdManifesto"] == 4101);
            Assert.NotNull(retorno);
            Assert.Equal("O Nome do certificado está em branco ", (string)retorno["Argumentos"][0]["xMotivo"]);
            push.ExitConect();

            // ExitConect closes the first connection before conectarSingleton opens a new one; the
            // stub must then receive the client's self-test message.
            Assert.True(new ClientPushMessage().conectarSingleton());
            Assert.NotNull(Servidor.Retorno(r => (string)r["Metodo"] == "EnviaMensagemRetorno" && (string)r["Argumentos"][0] == "Teste de funcionamento CertServer"));
        }

        [Fact]
        public void HubRecusaSenhaErradaComAMensagemDoServidor()
        {
            string senha = Parametros.parametros.Senha;
            Parametros.parametros.Senha = "errada";
            try
            {
                // With a wrong password InicializaHub throws, and the exception message is the
                // server's text unchanged.
                var erro = Assert.ThrowsAny<Exception>(() => new ClientPushMessage().InicializaHub());
                Assert.Equal("Usuário ou senha inválidos", erro.Message);
            }
            finally
            {
                Parametros.parametros.Senha = senha;
            }
        }
    }
}
