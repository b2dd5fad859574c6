/*
 * Windows Forms main window that runs the print server on a one-second timer. Each tick copies the
 * shared execution log into the text box, retries the hub connection every 30 ticks until the
 * first success, and starts one GerenteImpressao pass on a pool thread every 5 ticks. The hub
 * connection and the print passes run through Task.Run. The conectando and imprimindo flags,
 * swapped with Interlocked, keep at most one of each running at a time. Closing the form stops the
 * timer, ends the push connection and then finalizes the gestor.
 */
using CertServer.MisaLor;
using CertServer.Suporte;
using CertServer.WebService.Assinatura;
using IXVINIA.Framework.PushMessage;
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CertServer.Interface
{
    /// <summary>
    /// Janela principal: mostra o log de execução, mantém a conexão com o hub, busca as impressões
    /// pendentes a cada poucos segundos e oferece os testes de certificado e de conexão.
    /// </summary>
    public class FormPrincipal : Form
    {
        /// <summary>
        /// Contexto da thread da interface, para onde o hub envia as operações de manifesto.
        /// </summary>
        public static SynchronizationContext Context;

        private ObGestor gestor;
        private ClientPushMessage push;
        private TextBox txtLog;
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// Counts timer ticks since start; Ciclo takes it modulo 30 and modulo 5 to space out
        /// reconnects and print passes.
        /// </summary>
        private int ciclos;
        /// <summary>
        /// 1 while a hub connection attempt is running, 0 otherwise; set from the UI thread and
        /// cleared from the pool thread.
        /// </summary>
        private int conectando;
        /// <summary>
        /// 1 while a print pass is running, so a slow pass makes later ticks skip instead of piling
        /// up passes.
        /// </summary>
        private int imprimindo;
        /// <summary>
        /// Set only on success and never cleared here, so once true Ciclo stops starting connection
        /// attempts.
        /// </summary>
        private bool hubConectado;

        public FormPrincipal()
        {
            // Created here on the UI thread, so work sent through it from other threads, such as
            // WDAlert.iniciar, runs on this window's thread.
            Context = new WindowsFormsSynchronizationContext();
            Text = "PrintServer Ixvinia";
            Size = new Size(760, 480);

            var painel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 72 };
            painel.Controls.Add(new PictureBox { Image = Properties.Resources.logoIxvinia, Size = new Size(64, 64) });
            painel.Controls.Add(CriaBotao("Selecionar certificado", Properties.Resources.disk_blue, SelecionarCertificado));
            painel.Controls.Add(CriaBotao("Testar certificado", Properties.Resources.gear, TestarCertificado));
            painel.Controls.Add(CriaBotao("Testar conexão", Properties.Resources.printer_add, TestarConexao));

            txtLog = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            Controls.Add(txtLog);
            Controls.Add(painel);

            gestor = new ObGestor();
            gestor.inicializar();
            push = new ClientPushMessage();
            // Marked busy before the first attempt so that tick 30 cannot start a second attempt
            // while this one is still running.
            conectando = 1;
            ConectarHub();

            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += Ciclo;
            timer.Start();
        }

        private Button CriaBotao(string texto, Image imagem, EventHandler acao)
        {
            var botao = new Button { Text = texto, Image = imagem, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleRight, Size = new Size(180, 64) };
            botao.Click += acao;
            return botao;
        }

        private void ConectarHub()
        {
            Task.Run(() =>
            {
                try
                {
                    push.InicializaHub();
                    hubConectado = true;
                    ObLogExecucao.AddMessage("Conectado ao hub da API.");
                }
                catch (Exception erro)
                {
                    gestor.log.write("FALHA [FormPrincipal.ConectarHub]", erro);
                    ObLogExecucao.AddMessage("Falha na conexão com o hub: " + erro.GetBaseException().Message);
                }
                // Released after success and after failure alike; after a failure Ciclo tries
                // again at the next multiple of 30 ticks.
                Interlocked.Exchange(ref conectando, 0);
            });
        }

        /// <summary>
        /// A cada segundo atualiza o log; a cada 5 segundos busca a próxima impressão; enquanto a
        /// primeira conexão com o hub não foi feita, tenta de novo a cada 30 segundos (depois disso
        /// quem reconecta é o monitor do ClientPushMessage).
        /// </summary>
        private void Ciclo(object sender, EventArgs e)
        {
            string log = ObLogExecucao.GetMessage();
            // Only the lengths are compared, so the box is rewritten, and the scroll position
            // reset, only when the log text changes length.
            if (log.Length != txtLog.TextLength)
            {
                txtLog.Text = log;
                // Puts the caret at the end and scrolls to it so the newest message stays visible.
                txtLog.SelectionStart = log.Length;
                txtLog.ScrollToCaret();
            }
            ciclos++;
            // With a 1000 ms interval this fires at ticks 30, 60, 90 and so on, about every 30 s.
            // CompareExchange sets the flag to 1 only when it was 0, so an attempt still in
            // progress blocks a new one.
            if (!hubConectado && ciclos % 30 == 0 && Interlocked.CompareExchange(ref conectando, 1, 0) == 0)
                ConectarHub();
            // Passes start on ticks 5, 10, 15 and so on. If the previous pass still holds the
            // flag, the tick returns and waits for the next multiple of 5.
            if (ciclos % 5 != 0 || Interlocked.CompareExchange(ref imprimindo, 1, 0) != 0)
                return;
            Task.Run(() =>
            {
                try
                {
                    // A new GerenteImpressao is built for each pass and shares the form's gestor.
                    // Exceptions are only logged, and the flag below is released either way.
                    new GerenteImpressao(gestor).iniciar();
                }
                catch (Exception erro)
                {
                    gestor.log.write("FALHA [FormPrincipal.Impressao]", erro);
                }
                Interlocked.Exchange(ref imprimindo, 0);
            });
        }

        private void SelecionarCertificado(object sender, EventArgs e)
        {
            try
            {
                X509Certificate2 cert = CertificadoX509.ObterCertificado(Parametros.parametros.LocalCertificado, Handle);
                // Returns with nothing saved or shown when no certificate comes back.
                if (cert == null)
                    return;
                // Only the certificate's simple name is kept; Salvar writes just this setting back
                // to the file.
                Parametros.parametros.NomeCertificado = cert.GetNameInfo(X509NameType.SimpleName, false);
                Parametros.parametros.Salvar();
                MessageBox.Show("Certificado selecionado: " + Parametros.parametros.NomeCertificado, "Certificado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception erro)
            {
                gestor.log.write("FALHA [FormPrincipal.SelecionarCertificado]", erro);
                MessageBox.Show("Falha ao selecionar o certificado: " + erro.Message, "Certificado", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void TestarCertificado(object sender, EventArgs e)
        {
            try
            {
                var cert = new Certificado();
                cert.Nome = Parametros.parametros.NomeCertificado;
                cert.TipoLocal = Parametros.parametros.LocalCertificado;
                // Both the lookup by name and location and the PIN test report problems by
                // throwing, which ends up in the error box below.
                CertificadoX509.TestePinCertificate(CertificadoX509.ObterCertificadoX509(cert));
                MessageBox.Show("Certificado OK: " + cert.Nome, "Certificado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception erro)
            {
                gestor.log.write("FALHA [FormPrincipal.TestarCertificado]", erro);
                MessageBox.Show(erro.Message, "Certificado", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void TestarConexao(object sender, EventArgs e)
        {
            // The checks run on a pool thread so the window keeps responding. The await resumes on
            // the UI thread, so the log and the MessageBox below are used from there.
            string resultado = await Task.Run(() =>
            {
                string api = new ConfiguracaoAPI().VerificaConexao(gestor) ? "API: OK" : "API: sem conexão";
                try
                {
                    // Uses a new ClientPushMessage, separate from the form's push field, so the
                    // test does not touch the live hub connection.
                    new ClientPushMessage().conectarSingleton();
                    return api + "\r\nHub: OK";
                }
                catch (Exception erro)
                {
                    gestor.log.write("FALHA [FormPrincipal.TestarConexao]", erro);
                    return api + "\r\nHub: " + erro.GetBaseException().Message;
                }
            });
            // The same result is written to the log as one line, with "; " in place of the line
            // breaks.
            ObLogExecucao.AddMessage(resultado.Replace("\r\n", "; "));
            MessageBox.Show(resultado, "Teste de conexão", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopped first so that no further tick starts a reconnect or a print pass while the
            // connection and gestor are being shut down.
            timer.Stop();
            push.ExitConect();
            gestor.finalizar();
            base.OnFormClosing(e);
        }
    }
}
