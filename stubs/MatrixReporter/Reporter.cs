// Stand-in for the MatrixReporter library (not served by any registry): it gathers the text of a job
// and hands its bytes unchanged to the CUPS queue named by Output ("lp -d NAME -o raw").
using System;
using System.Text;

namespace MatrixReporter
{
    public class Reporter
    {
        private StringBuilder texto;
        private bool encerrado;

        public string Output { get; set; }

        public void StartJob()
        {
            texto = new StringBuilder();
            encerrado = false;
        }

        public void PutText(string trecho)
        {
            if (texto == null || encerrado)
                throw new InvalidOperationException("Nenhum trabalho de impressão aberto.");
            texto.Append(trecho);
        }

        public void EndJob()
        {
            encerrado = true;
        }

        public void PrintJob()
        {
            if (!encerrado)
                throw new InvalidOperationException("O trabalho de impressão não foi encerrado.");
            // Latin-1 keeps each character of the text as one byte, control codes included.
            byte[] dados = Encoding.GetEncoding("ISO-8859-1").GetBytes(texto.ToString());
            Stubs.Cups.Imprime(Output, dados);
        }
    }
}
