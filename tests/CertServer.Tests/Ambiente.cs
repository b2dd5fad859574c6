using CertServer.Suporte;
using CertServer.WebService.Assinatura;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace CertServer.Tests
{
    /// <summary>
    /// O que os testes têm em comum: os parâmetros do arquivo de configuração do programa e o
    /// certificado de teste que stubs/certificados.sh põe no repositório do Mono.
    /// </summary>
    static class Ambiente
    {
        public const string NomeCertificado = "EMPRESA TESTE:12345678000190";

        static Ambiente()
        {
            new Parametros();
        }

        public static void Iniciar()
        {
        }

        public static X509Certificate2 Certificado()
        {
            return CertificadoX509.ObterCertificadoX509(new WebService.Assinatura.Certificado { Nome = NomeCertificado, TipoLocal = WebService.Assinatura.Certificado.Local.CurrentUser });
        }

        public static string Dado(string nome)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados", nome));
        }
    }
}
