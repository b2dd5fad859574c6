/*
 * Reads every setting from the .config file mapped next to the assembly. The log folder, alert
 * flag and access token go to statics; the rest go to instance fields. The opened Configuration is
 * kept so Salvar can write back NomeCertificado, the only setting ever saved.
 */
using CertServer.WebService.Assinatura;
using System;
using System.Configuration;

namespace CertServer.Suporte
{
    /// <summary>
    /// Configurações do programa, lidas do arquivo de configuração ao lado do executável
    /// (PrintServer.exe.config); a última instância criada fica em Parametros.parametros.
    /// </summary>
    public class Parametros
    {
        public static Parametros parametros;
        public static string EnderecoLog;
        public static bool AlertaExecucao;
        public static string TokenAcessoPS;

        public string EnderecoAPI;
        public int IdPrintServer;
        public string Usuario;
        public string Senha;
        public string NomeCertificado;
        public Certificado.Local LocalCertificado;

        private Configuration arquivo;

        public Parametros()
        {
            var mapa = new ExeConfigurationFileMap();
            // The path comes from the assembly's location, not from the working directory.
            mapa.ExeConfigFilename = typeof(Parametros).Assembly.Location + ".config";
            arquivo = ConfigurationManager.OpenMappedExeConfiguration(mapa, ConfigurationUserLevel.None);
            var config = arquivo.AppSettings.Settings;

            // A key missing from appSettings yields a null entry, so reading .Value throws and the
            // constructor fails.
            EnderecoLog = config["EnderecoLog"].Value;
            AlertaExecucao = Convert.ToBoolean(config["AlertaExecucao"].Value);
            TokenAcessoPS = config["TokenAcessoPS"].Value;
            EnderecoAPI = config["EnderecoAPI"].Value;
            IdPrintServer = Convert.ToInt32(config["IdPrintServer"].Value);
            Usuario = config["Usuario"].Value;
            Senha = config["Senha"].Value;
            NomeCertificado = config["NomeCertificado"].Value;
            // Enum.Parse is case-sensitive here and accepts either a member name or a numeric
            // value.
            LocalCertificado = (Certificado.Local)Enum.Parse(typeof(Certificado.Local), config["LocalCertificado"].Value);
            parametros = this;
        }

        /// <summary>
        /// Grava no arquivo de configuração o certificado escolhido.
        /// </summary>
        public void Salvar()
        {
            arquivo.AppSettings.Settings["NomeCertificado"].Value = NomeCertificado;
            // Modified mode writes only the settings that were changed.
            arquivo.Save(ConfigurationSaveMode.Modified);
        }
    }
}
