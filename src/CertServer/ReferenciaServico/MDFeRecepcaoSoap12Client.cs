namespace CertServer.ReferenciaServico {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class MDFeRecepcaoSoap12Client : System.ServiceModel.ClientBase<MDFeRecepcaoSoap12>, MDFeRecepcaoSoap12 {
        
        /// <remarks/>
        public MDFeRecepcaoSoap12Client() {
        }
        
        /// <remarks/>
        public MDFeRecepcaoSoap12Client(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <remarks/>
        public MDFeRecepcaoSoap12Client(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public MDFeRecepcaoSoap12Client(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public MDFeRecepcaoSoap12Client(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        mdfeRecepcaoLoteResponse MDFeRecepcaoSoap12.mdfeRecepcaoLote(mdfeRecepcaoLoteRequest request) {
            return base.Channel.mdfeRecepcaoLote(request);
        }
        
        /// <remarks/>
        public System.Xml.XmlNode mdfeRecepcaoLote(ref mdfeCabecMsg mdfeCabecMsg, System.Xml.XmlNode mdfeDadosMsg) {
            mdfeRecepcaoLoteRequest inValue = new mdfeRecepcaoLoteRequest();
            inValue.mdfeCabecMsg = mdfeCabecMsg;
            inValue.mdfeDadosMsg = mdfeDadosMsg;
            mdfeRecepcaoLoteResponse retVal = ((MDFeRecepcaoSoap12)(this)).mdfeRecepcaoLote(inValue);
            mdfeCabecMsg = retVal.mdfeCabecMsg;
            return retVal.mdfeRecepcaoLoteResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<mdfeRecepcaoLoteResponse> MDFeRecepcaoSoap12.mdfeRecepcaoLoteAsync(mdfeRecepcaoLoteRequest request) {
            return base.Channel.mdfeRecepcaoLoteAsync(request);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<mdfeRecepcaoLoteResponse> mdfeRecepcaoLoteAsync(mdfeCabecMsg mdfeCabecMsg, System.Xml.XmlNode mdfeDadosMsg) {
            mdfeRecepcaoLoteRequest inValue = new mdfeRecepcaoLoteRequest();
            inValue.mdfeCabecMsg = mdfeCabecMsg;
            inValue.mdfeDadosMsg = mdfeDadosMsg;
            return ((MDFeRecepcaoSoap12)(this)).mdfeRecepcaoLoteAsync(inValue);
        }
    }
}
