using System;

namespace CertServer.Suporte
{
    /// <summary>
    /// Recorta trechos de um texto XML pelo nome da tag.
    /// </summary>
    public class Cortes
    {
        private string texto;

        public Cortes(string texto)
        {
            this.texto = texto ?? "";
        }

        /// <summary>
        /// Retorna o conteúdo do primeiro elemento com o nome informado, com ou sem atributos;
        /// "" quando não há esse elemento.
        /// </summary>
        public string ExtraiDadoTag(string tag)
        {
            int inicio = 0;
            while ((inicio = texto.IndexOf("<" + tag, inicio, StringComparison.Ordinal)) >= 0)
            {
                int depois = inicio + tag.Length + 1;
                if (depois < texto.Length && (texto[depois] == '>' || char.IsWhiteSpace(texto[depois])))
                {
                    int abre = texto.IndexOf('>', depois);
                    int fecha = texto.IndexOf("</" + tag + ">", abre, StringComparison.Ordinal);
                    if (abre < 0 || fecha < 0)
                        return "";
                    return texto.Substring(abre + 1, fecha - abre - 1);
                }
                inicio = depois;
            }
            return "";
        }
    }
}
