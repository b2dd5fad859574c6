/*
 * Wraps calls to the remote API made through gestor.gerAPI.executaConsulta: fetching a
 * configuration XML by company and name, checking the connection, taking the next print job and
 * marking a job as printed. Each method fills a request object, posts it under a method name and
 * reads the answer from the object that comes back in its place. The print calls stamp
 * IdPrintServer from Parametros.parametros before sending. Only getConfiguracao rethrows failures;
 * the others log them and return false or null.
 */
using CertServer.Suporte;
using System;
using System.Linq;

namespace CertServer.MisaLor
{
    public class ConfiguracaoAPI
    {
        public ConfiguracaoAPI() { }


        public string getConfiguracao(int IdEmpresa, string nome, ObGestor gestor)
        {
            string xmlConfiguracao = "";
            try
            {

                ConfiguracaoSatBO cParametros = new ConfiguracaoSatBO();
                cParametros.IdEmpresa = IdEmpresa;
                cParametros.Nome = nome;
                cParametros.Token = "sssssss";

                // The returned object replaces the request object; its Retorno carries the success
                // flag and the message logged on failure.
                cParametros = gestor.gerAPI.executaConsulta<ConfiguracaoSatBO>("GetConfiguracao", cParametros);

                // When Retorno reports failure, the message is logged and the caller gets the
                // empty string.
                if (cParametros.Retorno.Sucesso)
                    xmlConfiguracao = cParametros.xmlConfiguracao;
                else
                    gestor.log.write(cParametros.Retorno.Mensagem);
            }catch(Exception erro)
            {
                gestor.log.write("FALHA getConfiguracao", erro);
                // The exception is rethrown after logging, so callers must handle it.
                throw erro;
            }
            return xmlConfiguracao;
        }
        public bool VerificaConexao(ObGestor gestor)
        {
            bool ret = false;
            try
            {

                ImpressaoPS cParametros = new ImpressaoPS();
                cParametros.IdPrintServer = Parametros.parametros.IdPrintServer;
                cParametros = gestor.gerAPI.executaConsulta<ImpressaoPS>("VerificaConexao", cParametros);

                // The connection counts as working only if the returned Nome contains
                // "TesteConexao". A null Nome throws here, is caught below, and gives false.
                if (cParametros.Nome.Contains("TesteConexao"))
                    ret = true;
            }
            catch (Exception erro)
            {
                gestor.log.write("FALHA getConfiguracao", erro);
            }
            return ret;
        }
        /*PRINT*/

        public ImpressaoPS AdquireProximaImpressao(ObGestor gestor)
        {
            try
            {

                ImpressaoPS cParametros = new ImpressaoPS();
                cParametros.IdPrintServer = Parametros.parametros.IdPrintServer;
                cParametros = gestor.gerAPI.executaConsulta<ImpressaoPS>("AdquireProximaImpressao", cParametros);
               
                // A null or empty Nome means there is no pending job, and the caller gets null,
                // just as it does after an error.
                if (cParametros.Nome == null || cParametros.Nome.Length == 0)
                    return null;
                return cParametros;
            }
            catch (Exception erro)
            {
                gestor.log.write("FALHA getConfiguracao", erro);
            }
            return null;
        }

        public ImpressaoPS MarcaImpresso(ObGestor gestor, ImpressaoPS ips)
        {
            try
            {
                // The caller's ips object is changed in place before it is sent.
                ips.IdPrintServer = Parametros.parametros.IdPrintServer;
                ips = gestor.gerAPI.executaConsulta<ImpressaoPS>("MarcaImpresso", ips);
                
                // The caller must use the returned object, because ips now refers to the server's
                // answer.
                if (ips.Nome == null || ips.Nome.Length == 0)
                    return null;
                return ips;
            }
            catch (Exception erro)
            {
                gestor.log.write("FALHA getConfiguracao", erro);
            }
            return null;
        }
        

    }
}
