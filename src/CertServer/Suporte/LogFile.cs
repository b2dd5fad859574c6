using System;
using System.IO;

namespace CertServer.Suporte
{
    /// <summary>
    /// Log em arquivo: uma linha com data e hora por mensagem, no arquivo do dia dentro da pasta informada.
    /// </summary>
    public class LogFile
    {
        private StreamWriter arquivo;

        public LogFile(string pasta)
        {
            Directory.CreateDirectory(pasta);
            string caminho = Path.Combine(pasta, "PrintServer_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            arquivo = new StreamWriter(new FileStream(caminho, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            arquivo.AutoFlush = true;
        }

        public void write(string msg)
        {
            lock (this)
            {
                arquivo.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg);
            }
        }

        public void write(string msg, Exception erro)
        {
            write(msg + " " + erro);
        }

        public void fechar()
        {
            arquivo.Close();
        }
    }
}
