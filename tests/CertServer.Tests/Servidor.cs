using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace CertServer.Tests
{
    /// <summary>
    /// As rotas de controle do servidor substituto (stubs/Servidor), que stubs/iniciar.sh põe no ar.
    /// </summary>
    static class Servidor
    {
        private static readonly HttpClient http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080/") };

        public static JToken Get(string rota)
        {
            return JToken.Parse(http.GetStringAsync(rota).Result);
        }

        public static JToken Post(string rota, object corpo)
        {
            var resposta = http.PostAsync(rota, new StringContent(JsonConvert.SerializeObject(corpo), Encoding.UTF8, "application/json")).Result;
            return JToken.Parse(resposta.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Põe um trabalho na fila do print server 1 e devolve o seu id.</summary>
        public static long Enfileira(string nome, string impressora, int cpp, int lpp, string arquivo)
        {
            return (long)Post("stub/impressao", new { IdPrintServer = 1, Nome = nome, Impressora = impressora, Cpp = cpp, Lpp = lpp, Arquivo = arquivo })["id"];
        }

        public static bool Impresso(long id)
        {
            return (long)Get("stub/impressao/" + id)["impresso"] == 1;
        }

        /// <summary>Espera até 15 s que a impressora substituta receba mais de "antes" trabalhos e devolve o último.</summary>
        public static byte[] UltimaImpressao(string impressora, int antes)
        {
            for (int i = 0; i < 150; i++)
            {
                var recebidos = Get("stub/impressoes/" + impressora);
                if (recebidos.Count() > antes)
                    return Convert.FromBase64String((string)recebidos.Last());
                Thread.Sleep(100);
            }
            return null;
        }

        public static int Recebidos(string impressora)
        {
            return Get("stub/impressoes/" + impressora).Count();
        }

        /// <summary>Espera até 30 s um retorno do cliente ao hub que satisfaça a condição.</summary>
        public static JToken Retorno(Func<JToken, bool> condicao)
        {
            for (int i = 0; i < 300; i++)
            {
                var achado = Get("stub/retornos").FirstOrDefault(condicao);
                if (achado != null)
                    return achado;
                Thread.Sleep(100);
            }
            return null;
        }
    }
}
