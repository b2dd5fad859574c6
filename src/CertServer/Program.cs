/*
 * Starts the Windows Forms application: when a second copy is detected it warns and exits,
 * otherwise it constructs Parametros and runs FormPrincipal as the main form on the STA thread.
 */
using CertServer.Suporte;
using CertServer.WebService.Conexao;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace CertServer
{
    static class Program
    {
        public static WsConexaoSefaz ws;
        /// <summary>
        /// ponto de entrada principal para o aplicativo.
        /// </summary>
        [STAThread]
        static void Main()
        {
            AppContext.SetSwitch("Switch.System.Security.Cryptography.Xml.UseInsecureHashAlgorithms", true);
            AppContext.SetSwitch("Switch.System.Security.Cryptography.Pkcs.UseInsecureHashAlgorithms", true);

            if (ExisteProcesso())
            {
                System.Windows.Forms.MessageBox.Show("Esse programa já está em execução.", "Informação PrintServer Ixvinia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Environment.Exit(0);
            }
            else
            {
                // Only the constructor's effects matter here, since the new instance is not
                // stored; it runs before the main form is created.
                new Parametros();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Interface.FormPrincipal());
            }


        }

        static bool ExisteProcesso()
        {
            // Counts processes with that exact name; more than one is treated as a copy already
            // running.
            if (Process.GetProcessesByName("PrintServer").Length > 1)
                return true;
            else return false;
        }
    }

}
