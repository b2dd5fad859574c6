// Part of the printing stand-ins (stubs/MatrixReporter, stubs/DevExpress), linked into both: hands a
// job's bytes unchanged to a CUPS queue ("lp -d NAME -o raw"; the default queue when NAME is empty).
using System;
using System.Diagnostics;

namespace Stubs
{
    internal static class Cups
    {
        public static void Imprime(string impressora, byte[] dados)
        {
            var info = new ProcessStartInfo("lp", (string.IsNullOrEmpty(impressora) ? "" : "-d \"" + impressora + "\" ") + "-o raw")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };
            using (var lp = Process.Start(info))
            {
                lp.StandardInput.BaseStream.Write(dados, 0, dados.Length);
                lp.StandardInput.Close();
                string erro = lp.StandardError.ReadToEnd();
                lp.WaitForExit();
                if (lp.ExitCode != 0)
                    throw new InvalidOperationException("Falha ao imprimir em " + impressora + ": " + erro);
            }
        }
    }
}
