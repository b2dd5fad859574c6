using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace CertServer.Interface
{
    /// <summary>
    /// Janela de alerta da execução: mostra a etapa atual e acumula as mensagens enviadas pelo gestor.
    /// </summary>
    public class WDAlert : Form
    {
        private static WDAlert janela;
        private static readonly StringBuilder mensagens = new StringBuilder();

        public static int etapa;

        /// <summary>
        /// Cada valor atribuído é acrescentado às mensagens da janela.
        /// </summary>
        public static string mensagem
        {
            get { lock (mensagens) return mensagens.ToString(); }
            set { lock (mensagens) mensagens.Append(value); }
        }

        private Label lblEtapa;
        private TextBox txtMensagens;

        public WDAlert()
        {
            Text = "Execução PrintServer";
            Size = new Size(480, 320);
            lblEtapa = new Label { Dock = DockStyle.Top };
            txtMensagens = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            Controls.Add(txtMensagens);
            Controls.Add(lblEtapa);
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                lblEtapa.Text = etapa < 0 ? "Etapa: título" : "Etapa: " + etapa;
                string texto = mensagem;
                if (texto.Length != txtMensagens.TextLength)
                    txtMensagens.Text = texto;
            };
            timer.Start();
        }

        /// <summary>
        /// Abre a janela na thread da interface, qualquer que seja a thread que a pede.
        /// </summary>
        public static void iniciar()
        {
            FormPrincipal.Context.Send(d =>
            {
                janela = new WDAlert();
                janela.Show();
            }, null);
        }
    }
}
