/*
 * Offers two ways to call the MisaLor API. executaConsulta<T> posts an object as JSON to a
 * Printserver route and reads the reply back as the same type. executaConsulta0 posts
 * form-urlencoded parameters gathered through AddParametros and keeps the raw UTF-8 body for
 * getResposta, with falhou showing whether that call failed. The form path depends on shared
 * state: parameters added before the call are sent along with the Token, then cleared after every
 * call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.IO;
using CertServer.Suporte;
using System.Collections.Specialized;
using System.Web;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Windows.Forms;

namespace CertServer.MisaLor
{
    public class FactoryAPI
    {
        /// <summary>
        /// Builds postData as URL-encoded key=value pairs joined by '&amp;'.
        /// </summary>
        private NameValueCollection outgoingQueryString;
        private Dictionary<string, string> param;
        private string postData;
        private string Resposta;
        private LogFile log;
        public bool falhou;
        public FactoryAPI(LogFile log)
        {
            param = new Dictionary<string, string>();
            this.log = log;
            falhou = false;
            outgoingQueryString = HttpUtility.ParseQueryString(string.Empty);
        }
        public T executaConsulta<T>(string metodo, T Envio)
        {
            try
            {
                HttpClient client = new HttpClient();
                // The method name becomes the last path segment, e.g. "MarcaImpresso" for marking
                // a job as printed.
                string uri = Parametros.parametros.EnderecoAPI + "Api/api/Printserver/" + metodo;
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                HttpContent Conteudo = CreateHttpRequestMessage(Envio);
                // .Result blocks the calling thread until the response arrives.
                HttpResponseMessage response = client.PostAsync(uri, Conteudo).Result;
                if (response.IsSuccessStatusCode)
                {
                    // The reply body replaces Envio, so callers must use the returned value rather
                    // than the object they passed in.
                    Envio = response.Content.ReadAsAsync<T>().Result;
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        MessageBox.Show("Você não possui autorização para acessar o IXVINIA Web\r\nVerifique o Token de acesso e atualize nas configuraçãos do IXVINIA WEB", "Atenção - Ixvinia WEB", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }else if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        // The body is read here, but EnsureSuccessStatusCode below still throws,
                        // so this value is never returned.
                        Envio = response.Content.ReadAsAsync<T>().Result;
                        MessageBox.Show(response.ReasonPhrase, "Atenção - Ixvinia WEB", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // Every non-success status ends here by throwing. The catch below swaps that
                    // exception for one with a fixed message, so the details reach only the log.
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception erro)
            {
                log.write("Falha [FactoryAPI.executaConsulta]", erro);
                throw new Exception("Falha na comunicação com o serviço MisaLor API, verifique se o serviço esta ativo e se o endereço de conexão esta correto");
            }
            return Envio;
        }

        /// <summary>
        /// ObjectContent serializes data with the JSON formatter when the request is sent.
        /// </summary>
        private HttpContent CreateHttpRequestMessage<T>(T data)
        {
            var mediaType = new MediaTypeHeaderValue("application/json");
            var formatter = new JsonMediaTypeFormatter();
            HttpContent content = new ObjectContent<T>(data, formatter, mediaType);
            return content;
        }

        /// <summary>
        /// Returns true only when a response body was read. On any exception it returns false and
        /// sets falhou.
        /// </summary>
        public bool executaConsulta0(string metodo)
        {
            falhou = false;
            bool ret = false;
            try
            {

                WebResponse objResponse = null;

                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(Parametros.parametros.EnderecoAPI + metodo);
                objRequest.Method = "POST";
                // The Token is added after any parameters the caller set. A caller who also added
                // "Token" makes the Dictionary add throw, which sends the call to the catch below.
                AddParametros("Token", Parametros.TokenAcessoPS);
                byte[] btPostArray = Encoding.UTF8.GetBytes(postData);
                objRequest.ContentType = "application/x-www-form-urlencoded";
                objRequest.ContentLength = btPostArray.Length;
                Stream objStream = objRequest.GetRequestStream();
                objStream.Write(btPostArray, 0, btPostArray.Length);
                objStream.Close();
                objResponse = objRequest.GetResponse();
                MemoryStream stmInput = new MemoryStream();
                if (objResponse != null)
                {
                    Stream objResultado = objResponse.GetResponseStream();

                    int bufferSize = 1024;
                    Byte[] buffer = new Byte[bufferSize];

                    int deslocamento = 0;
                    int count = 0;
                    int totalbytes = 0;
                    // bufferSize never changes, so the loop ends only through the break below. A
                    // failed read is treated like end of stream, and the bytes read so far are
                    // kept.
                    while (bufferSize > 0)
                    {
                        count = 0;
                        try
                        {
                            // deslocamento stays 0, so each chunk fills the buffer from its start
                            // before being copied out.
                            count = objResultado.Read(buffer, deslocamento, bufferSize);
                        }
                        catch (Exception)
                        {
                            count = 0;
                        }
                        if (count <= 0) break;
                        totalbytes += count;
                        stmInput.Write(buffer, 0, count);
                    }

                    // stmInput's buffer can be longer than its content. A stream created with
                    // capacity totalbytes has a buffer of exactly that length, e.g. 1500 bytes
                    // read as 1024 + 476, so the decoded text has no trailing zero bytes.
                    MemoryStream stmOutput = new MemoryStream(totalbytes);
                    stmOutput.Write(stmInput.GetBuffer(), 0, totalbytes);
                    byte[] bt = stmOutput.GetBuffer();
                    Resposta = Encoding.UTF8.GetString(bt);
                    ret = true;
                }

            }
            catch (Exception erro)
            {
                falhou = true;
                this.log.write("FALHA [FactoryAPI.executaConsulta]: ", erro);
            }
            // Clearing runs after both success and failure, so parameters never carry over to the
            // next call.
            limpaParametros();
            return ret;
        }
        public void AddParametros(string chave, string valor)
        {
            outgoingQueryString.Add(chave, valor);
            postData = outgoingQueryString.ToString();
            param.Add(chave, valor);
        }
        public void limpaParametros()
        {
            outgoingQueryString.Clear();
            param.Clear();
        }
        /// <summary>
        /// Holds the last body read successfully; a failed call leaves an earlier response in
        /// place.
        /// </summary>
        public string getResposta()
        {
            return Resposta;
        }

    }
}
