/*
 * Keeps a SignalR client connected to the API hub and runs the manifest operations the hub
 * requests. InicializaHub gets a bearer token through GetTokenAuthentication, opens a long-polling
 * connection, registers four hub handlers that post their work to the UI SynchronizationContext,
 * and starts a static watchdog thread. The watchdog, the Error event and the Closed event all call
 * desconectar, which rebuilds the connection under a non-blocking lock. The handlers pass this
 * instance to WsConexaoSefaz, and replies go out through EnviaRetornoOperacao and
 * EnviaMensagemRetorno; conectarSingleton opens a throwaway connection only to test the
 * configuration.
 */
using CertServer;
using CertServer.Interface;
using CertServer.MisaLor;
using CertServer.Suporte;
using CertServer.WebService.Conexao;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IXVINIA.Framework.PushMessage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
namespace IXVINIA.Framework.PushMessage
{
    public class ClientPushMessage
    {
        public enum ENumStatusPushMessage { NaoLida = 0, Lida = 1, Exibicao = -1 }
        public enum ENumTipoPushMessage { Normal = 0, Warning = 1, Error = 2, Chat = 3, Agendamento = 4 }
        private Dictionary<string, DateTime> TemposProgress;
        /// <summary>
        /// Read by the watchdog thread and replaced by InicializaHub and conectarSingleton.
        /// </summary>
        private HubConnection hubConnection;
        private IHubProxy applicationHubProxy;
        /// <summary>
        /// Static, so a single watchdog thread serves every instance; once started it is never
        /// replaced.
        /// </summary>
        public static Thread ThreadPS;
        /// <summary>
        /// Connection ids recorded since the last rebuild; desconectar and ExitConect empty it.
        /// </summary>
        private List<string> _connections = new List<string>();
        /// <summary>
        /// Lock object that desconectar takes with TryEnter, so concurrent reconnect requests are
        /// dropped rather than queued.
        /// </summary>
        private readonly object reconexao = new object();
        /// <summary>
        /// Built from Parametros on every access, so a changed EnderecoAPI takes effect on the next
        /// token request or connection.
        /// </summary>
        private string EnderecoUrlApi { get { return Parametros.parametros.EnderecoAPI + "Api/"; } }
        public void InicializaHub()
        {
            try
            {
                // A new connection is built only when none exists or the current one is
                // disconnected; a live connection is left untouched and only the watchdog check
                // below runs.
                if (hubConnection == null || hubConnection.State == ConnectionState.Disconnected)
                {
                    // The token is fetched first, so an authentication failure throws out of here
                    // before any HubConnection is created.
                    var token = GetTokenAuthentication();
                    hubConnection = new HubConnection(EnderecoUrlApi);
                    hubConnection.Headers.Add("Authorization", string.Format("Bearer {0}", token));
                    // These 6-second limits apply to the Start call below.
                    hubConnection.DeadlockErrorTimeout = TimeSpan.FromSeconds(6d);
                    hubConnection.TransportConnectTimeout = TimeSpan.FromSeconds(6d);


                    _connections.Add(hubConnection.ConnectionId);
                    // Groups the recorded ids and throws when any id appears twice, ending the
                    // rebuild before the handlers are registered.
                    var duplicateConnections = _connections.GroupBy(x => x).Where(x => x.Count() > 1).ToList();
                    if (duplicateConnections.Count > 0) { throw new Exception("Entre em contato com a Northwind Software"); }
                    applicationHubProxy = hubConnection.CreateHubProxy("MyHubApi");
                    // Each handler posts its work to FormPrincipal.Context, so the manifest
                    // operation runs later on the UI thread and the SignalR receive callback
                    // returns at once.
                    applicationHubProxy.On<ManifestoObj>("AssinaEnviaManifesto", ob => FormPrincipal.Context.Post(d => { AssinaEnviaManifesto(ob); }, null));
                    applicationHubProxy.On<ManifestoObj>("ConsultaManifesto", ob => FormPrincipal.Context.Post(d => { ConsultaManifesto(ob); }, null));
                    applicationHubProxy.On<ManifestoObj>("CancelaManifesto", ob => FormPrincipal.Context.Post(d => { CancelaManifesto(ob); }, null));
                    applicationHubProxy.On<ManifestoObj>("EncerraManifesto", ob => FormPrincipal.Context.Post(d => { EncerraManifesto(ob); }, null));

                    // Both events lead to desconectar after a 2-second pause.
                    hubConnection.Error += new Action<Exception>(ErrorConnection);
                    hubConnection.Closed += new Action(StartConnection);
                    // Wait blocks the caller until the long-polling transport connects; a failure
                    // surfaces as an AggregateException and is rethrown to the caller.
                    hubConnection.Start(new Microsoft.AspNet.SignalR.Client.Transports.LongPollingTransport()).Wait();
                }
                //monitora conexão
                if (ThreadPS == null)
                {
                    // Background thread, so it does not keep the process alive after the form
                    // closes.
                    ThreadPS = new Thread(() => VerificaConexao()) { IsBackground = true };
                    ThreadPS.Start();
                }
            }
            catch (Exception error) { throw error; }
        }

        public void VerificaConexao()
        {
            //esse método irá rodar em um método background para verificar se a rede sumiu, se sumiu ele desconecta o ps e conecta novamente
            while (true)
            {
                try
                {
                    // A missing or disconnected connection triggers a rebuild; if another thread
                    // is already inside desconectar the call returns at once.
                    if (hubConnection == null)
                    {
                        desconectar();
                    }
                    if (hubConnection != null)
                    {
                        if (hubConnection.State == ConnectionState.Disconnected)
                        {
                            desconectar();
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Poll interval: a dropped connection is retried at most every 2 seconds, and a
                // rebuild that throws is simply tried again on the next pass.
                Thread.Sleep(2000);
            }
        }

        public void ErrorConnection(Exception e)
        {
            try
            {
                //aqui significa que a conexão só morre no caso de um erro grave, criticar
                Thread.Sleep(2000);
                // Exceptions from the rebuild are discarded here, so the error event handler never
                // throws back into the client library.
                desconectar();
            }
            catch (Exception) { }
        }
        public void StartConnection()
        {
            // Closed handler: it rebuilds only when the connection is absent or disconnected,
            // after a 2-second pause; unlike ErrorConnection, exceptions from the rebuild are not
            // caught here.
            if (hubConnection == null || (hubConnection != null && hubConnection.State == ConnectionState.Disconnected))
            {
                Thread.Sleep(2000);
                desconectar();
            }
        }
        public void AssinaEnviaManifesto(ManifestoObj ob)
        {
            // The log is created outside the try, so it is closed on both success and failure; an
            // exception from EnviaLote is reported to the hub as a failure message.
            LogFile log = new LogFile(Parametros.EnderecoLog);
            try
            {
                WsConexaoSefaz ws = new WsConexaoSefaz(log, this);
                ws.EnviaLote(ob);
            }
            catch (Exception e)
            {
                EnviaMensagemRetorno(e.Message, false);
            }
            log.fechar();
        }
        public void CancelaManifesto(ManifestoObj ob)
        {
            try
            {
                LogFile log = new LogFile(Parametros.EnderecoLog);
                // WsConexaoSefaz receives this client so it can send its results back through the
                // hub.
                WsConexaoSefaz ws = new WsConexaoSefaz(log, this);
                ws.CancelaManifesto(ob);
                log.fechar();
            }
            catch (Exception e)
            {
                // Any exception in the block, including one from creating the log, is reported to
                // the hub with retorno set to false.
                EnviaMensagemRetorno(e.Message, false);
            }
        }
        public void EncerraManifesto(ManifestoObj ob)
        {
            try
            {
                LogFile log = new LogFile(Parametros.EnderecoLog);
                WsConexaoSefaz ws = new WsConexaoSefaz(log, this);
                ws.EncerraManifesto(ob);
                log.fechar();
            }
            catch (Exception e)
            {
                EnviaMensagemRetorno(e.Message, false);
            }
        }
        public void ConsultaManifesto(ManifestoObj ob)
        {
            try
            {
                LogFile log = new LogFile(Parametros.EnderecoLog);
                WsConexaoSefaz ws = new WsConexaoSefaz(log, this);
                ws.ConsultaManifesto(ob);
                log.fechar();
            }
            catch (Exception e)
            {
                EnviaMensagemRetorno(e.Message, false);
            }
        }
        public void EnviaRetornoOperacao(RespostaRecepcaoLote rrl)
        {
            try
            {
                // Blocks until the hub invocation completes; a failure reaches the caller as the
                // exception thrown by Wait.
                applicationHubProxy.Invoke("EnviaRetornoOperacao", rrl).Wait();
            }
            catch (Exception e) { throw e; }
        }

        /// <summary>
        /// envia uma mensagem para o central dizendo que rolou algum erro no ps
        /// </summary>
        /// <param name="mensagem">mensagem</param>
        public void EnviaMensagemRetorno(string mensagem, bool retorno)
        {
            try
            {
                // retorno tells the hub whether mensagem reports success; the fallback below sends
                // the exception text with false instead.
                applicationHubProxy.Invoke("EnviaMensagemRetorno", mensagem, retorno).Wait();
            }
            catch (Exception e)
            {
                //caso falhe o envio de mensgem de retorno
                try
                {
                    applicationHubProxy.Invoke("EnviaMensagemRetorno", e.Message, false).Wait();
                }
                catch (Exception erro)
                {
                    // Com a conexão caída a nova tentativa falha também: fica no log de execução em
                    // vez de sair do handler na thread da interface.
                    ObLogExecucao.AddMessage("Falha ao enviar a mensagem de retorno ao hub: " + erro.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// verifica se o certserver está configurado corretamente
        /// </summary>
        public bool VerificaDados(int IdPedido)
        {
            try
            {

                // Sends a test message flagged as success; the method returns true when the hub
                // accepts it and otherwise throws, so it never returns false.
                applicationHubProxy.Invoke("EnviaMensagemRetorno", new object[] { "Teste de funcionamento CertServer", true}).Wait();
                return true;
            }
            catch (Exception error)
            { throw error; }
        }

        private string GetTokenAuthentication()
        {
            try
            {
                // The client is disposed when the token request ends, whether it succeeds or
                // throws.
                using (var client = NewHttpClient())
                {
                    var credenciais = new
                    {
                        UserName = Parametros.parametros.Usuario,
                        Password = Parametros.parametros.Senha,
                        IdEmpresa = 1,
                        UrlConexaoApi = EnderecoUrlApi,
                        NomeCertificado = Parametros.parametros.NomeCertificado
                    };
                    // Takes the first comma-separated part of the certificate name and keeps what
                    // follows its first colon: for CN=EMPRESA:123,OU=X the value is 123; with no
                    // colon IndexOf gives -1 and the whole part is kept.
                    var parCNPJ = credenciais.NomeCertificado.Split(',');
                    string UrlRequestApi = EnderecoUrlApi;
                    string CNPJCertServer = parCNPJ[0].Substring(parCNPJ[0].IndexOf(':') + 1);
                    var valoresFormulario = new List<KeyValuePair<string, string>>() {
                    new KeyValuePair<string, string>("grant_type", "password"),
                    new KeyValuePair<string, string>("username", credenciais.UserName),
                    new KeyValuePair<string, string>("password", credenciais.Password),
                    new KeyValuePair<string, string>("companyId", (credenciais.IdEmpresa == 0 ? 1 : credenciais.IdEmpresa).ToString()),
                    new KeyValuePair<string, string>("urlConexaoApi", credenciais.UrlConexaoApi ?? UrlRequestApi),
                    new KeyValuePair<string, string>("CNPJCertServer",CNPJCertServer),
                    new KeyValuePair<string, string>("versao", "1.8.2"),
                    new KeyValuePair<string, string>("origem", "CertServer"),
                    };

                    var encodedContent = new FormUrlEncodedContent(valoresFormulario);
                    // Result blocks the calling thread on the POST and on reading the body; the
                    // body is read before the status check so it can supply the error text.
                    var response = client.PostAsync("token", encodedContent).Result;
                    var responseString = response.Content.ReadAsStringAsync().Result;
                    // 404 and 500 get fixed messages; any other failure uses error_description
                    // from the JSON body with a Warning: prefix removed, or a generic message when
                    // the body cannot be parsed that way.
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorMessage = "";
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            errorMessage = "Endereço não encontrado, verifique!";
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            errorMessage = "Falha interna no servidor de dados, verifique!";
                        }
                        else
                        {
                            try
                            {
                                dynamic erro = JsonConvert.DeserializeObject(responseString);
                                errorMessage = ((string)erro.error_description).Replace("Warning: ", "");
                            }
                            catch (Exception)
                            {
                                errorMessage = "Falha na conexão com o servidor de dados, verifique!";
                            }
                        }

                        throw new Exception(errorMessage);
                    }
                    // A successful response must contain access_token; otherwise the indexer
                    // yields null and ToString throws.
                    var accessToken = JObject.Parse(responseString)["access_token"].ToString();
                    return accessToken;
                }
            }
            catch (Exception error)
            { throw error; }
        }

        private HttpClient NewHttpClient()
        {
            HttpClient client = new HttpClient();
            // BaseAddress ends with Api/, so the relative path token used in
            // GetTokenAuthentication resolves to EnderecoAPI + Api/token.
            client.BaseAddress = new Uri(EnderecoUrlApi);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "");
            return client;
        }

        /// <summary>
        /// Disposes the current connection and builds a new one straight away; this is the single
        /// reconnect path for the watchdog and the event handlers. Only one thread reconnects at a
        /// time: a call made while another thread is reconnecting returns at once.
        /// </summary>
        public void desconectar()
        {
            if (!Monitor.TryEnter(reconexao))
                return;
            try
            {
                // The old connection is disposed and the id list cleared before InicializaHub
                // runs, so the duplicate check starts empty; if InicializaHub throws, the finally
                // block still releases the lock and the exception reaches the caller.
                if (hubConnection != null)
                {
                    hubConnection.Dispose();
                    _connections.Clear();
                }
                InicializaHub();
            }
            finally
            {
                Monitor.Exit(reconexao);
            }
        }

        public void ExitConect()
        {
            // Disposes the connection without rebuilding it, and the field keeps the disposed
            // object rather than null.
            if (hubConnection != null)
            {
                hubConnection.Dispose();
                _connections.Clear();
            }
        }

        public bool conectarSingleton()
        {
            // Opens a connection with no message handlers and no Error or Closed wiring, only to
            // run VerificaDados once, then disposes it.
            try
            {
                var token = GetTokenAuthentication();
                hubConnection = new HubConnection(EnderecoUrlApi);
                hubConnection.Headers.Add("Authorization", string.Format("Bearer {0}", token));
                hubConnection.DeadlockErrorTimeout = TimeSpan.FromSeconds(6d);
                hubConnection.TransportConnectTimeout = TimeSpan.FromSeconds(6d);
                applicationHubProxy = hubConnection.CreateHubProxy("MyHubApi");
                hubConnection.Start(new Microsoft.AspNet.SignalR.Client.Transports.LongPollingTransport()).Wait();

                // Either true or an exception, since VerificaDados never returns false.
                var result = VerificaDados(0);
                ExitConect();
                // With the proxy cleared, EnviaMensagemRetorno and EnviaRetornoOperacao cannot
                // reach the hub until InicializaHub runs again.
                applicationHubProxy = null;
                return result;
            }
            catch (Exception error)
            { throw error; }
        }
    }
}
