using System.Collections.Generic;
using System.Data;

namespace CertServer.MisaLor
{
    /// <summary>
    /// Resultado de uma chamada à API.
    /// </summary>
    public class RetornoBO
    {
        public bool Sucesso { get; set; }
        public string Mensagem { get; set; }
    }

    /// <summary>
    /// Consulta SQL executada pela API (ExecuteQuery): a consulta, seus parâmetros e as linhas em dt.
    /// </summary>
    public class QuerySelectSatBO
    {
        public string Token { get; set; }
        public string Query { get; set; }
        public Dictionary<string, object> Param { get; set; }
        public DataTable dt { get; set; }
        public RetornoBO Retorno { get; set; }
    }

    /// <summary>
    /// XML de configuração guardado na API por empresa e nome (GetConfiguracao).
    /// </summary>
    public class ConfiguracaoSatBO
    {
        public int IdEmpresa { get; set; }
        public string Nome { get; set; }
        public string Token { get; set; }
        public string xmlConfiguracao { get; set; }
        public RetornoBO Retorno { get; set; }
    }

    /// <summary>
    /// Trabalho de impressão da fila do print server.
    /// </summary>
    public class ImpressaoPS
    {
        public int IdPrintServer { get; set; }
        public string Nome { get; set; }
        public string Impressora { get; set; }
        public int Cpp { get; set; }
        public int Lpp { get; set; }
        public string Arquivo { get; set; }
    }
}
