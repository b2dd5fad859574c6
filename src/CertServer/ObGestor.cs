using CertServer.Interface;
using CertServer.MisaLor;
using CertServer.Suporte;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace CertServer
{
    /// <summary>
    /// Holds the log and the API factory used for remote queries and execution alerts.
    /// </summary>
    public class ObGestor
    {
        public LogFile log;

        public FactoryAPI gerAPI;
        public string strConfiguracaoGeral;
        public string strConfiguracaoEmitente;
        public object ConfiguracaoEmitente;

        bool frmLigado = false;

        public bool IsWebApi;
        /// <summary>
        /// Inicializas os principais parametros da classe gestor (pega caminhos de log e arquivos, e os principais objetos de integração do SAT e NFCe
        /// </summary>
        /// <param name="path"></param> caminho para a pasta onde o log deverá ser armazenado
        public bool inicializar(string path)
        {
            bool error = true;
            // path is appended directly to the log folder, with no separator added.
            log = new LogFile(Parametros.EnderecoLog + path);
            IsWebApi = true;
            gerAPI = new FactoryAPI(log);
            error = gerAPI.falhou;
            if (error == false)
            {
                frmLigado = false;
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool inicializar()
        {
            bool error = true;
            log = new LogFile(Parametros.EnderecoLog);
            IsWebApi = true;
            gerAPI = new FactoryAPI(log);
            error = gerAPI.falhou;
            if (error == false)
            {
                frmLigado = false;
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// finaliza os objetos ativos (LOG, FACTORY, conexoes) e limpa objetos do gestor
        /// </summary>
        public void finalizar()
        {
            log.fechar();
            strConfiguracaoGeral = null;
            ConfiguracaoEmitente = null;
        }
        private void iniciarFormAlertExec()
        {
            if (!frmLigado)
            {
                frmLigado = true;
                WDAlert.iniciar();
            }
        }
        /// <summary>
        /// Envia uma mensagem para o log e para a janela de execução de $Paramentros::AlertaExecucao
        /// </summary>
        /// <param name="msg"></param> texto a ser escrito no log
        /// <param name="etapa"></param> etapa da execução (ainda não utilizado)
        public void SetMensagemAlert(string msg, int etapa)
        {
            if (Parametros.AlertaExecucao)
            {
                iniciarFormAlertExec();
                WDAlert.etapa = etapa;
                WDAlert.mensagem = msg + "\r\n";
                // Short pause after each message, presumably so the alert window can show it
                // before the next update.
                System.Threading.Thread.Sleep(60);

            }
            ObLogExecucao.AddMessage(msg);
        }
        /// <summary>
        /// envia uma mensagem no formato título para o log e para a janela de execução de $Paramentros::AlertaExecucao
        /// </summary>
        /// <param name="msg"></param>
        public void SetTituloAlert(string msg)
        {
            SetMensagemAlert("[tit]" + msg + "[tit]", -1);
        }

        /// <summary>
        /// Exibe uma caixa de dialogo no ícone de warning na janela do Alert
        /// </summary>
        /// <param name="msg"></param>
        public void DisparaWarning(string msg)
        {
            MessageBox.Show(msg, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public DataTable ExecuteQuery1(string query)
        {
            QuerySelectSatBO qs = new QuerySelectSatBO();
            qs.Token = Parametros.TokenAcessoPS;
            qs.Query = query;
            // The query runs remotely through the API using the process access token. null is
            // returned on failure, so callers must check for it.
            qs = gerAPI.executaConsulta<QuerySelectSatBO>("ExecuteQuery", qs);
            if (qs.Retorno.Sucesso) return qs.dt; else return null;
        }

        public DataTable ExecuteQuery(string query, Dictionary<string, object> parametros)
        {
            QuerySelectSatBO qs = new QuerySelectSatBO();
            qs.Token = Parametros.TokenAcessoPS;
            qs.Query = query;
            qs.Param = parametros;
            qs = gerAPI.executaConsulta<QuerySelectSatBO>("ExecuteQuery", qs);
            if (qs.Retorno.Sucesso) return qs.dt; else return null;
        }

        public int InsertReturnId(string query, Dictionary<string, object> parametros)
        {
            QuerySelectSatBO qs = new QuerySelectSatBO();
            qs.Token = Parametros.TokenAcessoPS;
            // SCOPE_IDENTITY is added in the same batch so it returns the identity of this insert.
            // Returns -1 on failure.
            qs.Query = query + "; SELECT CAST(SCOPE_IDENTITY() as int)";
            qs.Param = parametros;
            qs = gerAPI.executaConsulta<QuerySelectSatBO>("ExecuteQuery", qs);
            if (qs.Retorno.Sucesso) return Convert.ToInt32(qs.dt.Rows[0][0]); else return -1;
        }
    }
}
