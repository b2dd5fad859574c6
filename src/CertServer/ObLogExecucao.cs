using CertServer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CertServer
{
    /// <summary>
    /// classe de log em memoria, para armazenar toda a execução do aplicativo
    /// </summary>
    public class ObLogExecucao
    {
        public static List<string> log;

        /// <summary>
        /// envia uma mensagem, e preenche
        /// </summary>
        /// <param name="msg">mensagem</param>
        public static void AddMessage(string msg)
        {
            if (log == null)
            {
                log = new List<string>();
            }
            string dt = DateTime.Now.ToLongTimeString();
            msg = dt + "> " + msg + "\r\n";
            log.Add(msg);
            // When the list reaches 2000 entries, the oldest 1999 are dropped and only the newest
            // line is kept.
            if (log.Count >= 2000)
            {
                log.RemoveRange(0, 1999);
            }
        }

        /// <summary>
        /// retorna todas as mensagens como uma string
        /// </summary>
        /// <returns></returns>
        public static string GetMessage()
        {
            if (log != null)
            {
                // Copies the list to an array first so that building the string does not iterate
                // the live list.
                string[] list = log.ToArray();
                if (log != null)
                {
                    string msg = "";
                    foreach (var item in list)
                    {
                        msg += item;
                    }
                    return msg;
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        }

    }
}
