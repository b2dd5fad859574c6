namespace CertServer.ReferenciaServico {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Always)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="MDFeRecepcaoSoap12", Namespace="http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeRecepcao/mdfeRecepcaoLote")]
    public partial class mdfeRecepcaoLoteRequest : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeRecepcao")]
        public CertServer.ReferenciaServico.mdfeCabecMsg mdfeCabecMsg;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeRecepcao", Order=0)]
        public System.Xml.XmlNode mdfeDadosMsg;
        
        private bool useDefaultCredentialsSetExplicitly;
        public mdfeRecepcaoLoteRequest() {
        }
        public mdfeRecepcaoLoteRequest(string endereco) {
            this.Url = endereco;
            if (IsLocalFileSystemWebService(this.Url) == true) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        public new string Url {
            get { return base.Url; }
            set {
                if (((
                            this.IsLocalFileSystemWebService(base.Url) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public mdfeRecepcaoLoteRequest(CertServer.ReferenciaServico.mdfeCabecMsg mdfeCabecMsg, System.Xml.XmlNode mdfeDadosMsg) {
            this.mdfeCabecMsg = mdfeCabecMsg;
            this.mdfeDadosMsg = mdfeDadosMsg;
        }
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class mdfeRecepcaoLoteResponse {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeRecepcao")]
        public CertServer.ReferenciaServico.mdfeCabecMsg mdfeCabecMsg;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeRecepcao", Order=0)]
        public System.Xml.XmlNode mdfeRecepcaoLoteResult;
        
        public mdfeRecepcaoLoteResponse() {
        }
        
        public mdfeRecepcaoLoteResponse(CertServer.ReferenciaServico.mdfeCabecMsg mdfeCabecMsg, System.Xml.XmlNode mdfeRecepcaoLoteResult) {
            this.mdfeCabecMsg = mdfeCabecMsg;
            this.mdfeRecepcaoLoteResult = mdfeRecepcaoLoteResult;
        }
    }
}
