/*
 * Payload that the ClientPushMessage hub handlers receive for each manifest operation and pass on
 * to WsConexaoSefaz as received.
 */
namespace IXVINIA.Framework.PushMessage
{
  public  class ManifestoObj
    {
        public int IdManifesto { get; set; }
        public string xmlManifesto { get; set; }
        public string chave { get; set; }
        public string versao { get; set; }
        public int UfEnvio { get; set; }
        public int TipoAmbiente { get; set; }
        public string NomeCertificado { get; set; }
    }
}
