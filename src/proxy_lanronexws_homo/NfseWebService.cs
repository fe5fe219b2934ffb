namespace proxy_lanronexws_homo {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.Web.Services.Description;
    
    [System.CodeDom.Compiler.GeneratedCode("SharpDevelop", "4.4.1.9729-7196a277")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [WebServiceBinding(Name="NfseWebServiceBinding", Namespace="http://www3.ereceita.net.br/soap/NfseWebService")]
    public class NfseWebService : SoapHttpClientProtocol {
        
        public NfseWebService() {
            this.Url = "http://www3.ereceita.net.br/ereceita/rpp/ws/ssparaiso/wsHomologacao.php";
        }
        [SoapDocumentMethod("https://www3.ereceita.net.br/ereceita/rpp/RecepcionarLoteRps", RequestElementName="RecepcionarLoteRpsRequest", RequestNamespace="http://www3.ereceita.net.br/soap/NfseWebService", ResponseNamespace="http://www3.ereceita.net.br/soap/NfseWebService", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElement("outputXML")]
        public string RecepcionarLoteRps(string nfseCabecMsg, string nfseDadosMsg) {
            object[] results = this.Invoke("RecepcionarLoteRps", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginRecepcionarLoteRps(string nfseCabecMsg, string nfseDadosMsg, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("RecepcionarLoteRps", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg}, callback, asyncState);
        }
        
        public string EndRecepcionarLoteRps(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        [SoapDocumentMethod("https://www3.ereceita.net.br/ereceita/rpp/RecepcionarLoteRpsSincrono", RequestElementName="RecepcionarLoteRpsSincronoRequest", RequestNamespace="http://www3.ereceita.net.br/soap/NfseWebService", ResponseNamespace="http://www3.ereceita.net.br/soap/NfseWebService", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElement("outputXML")]
        public string RecepcionarLoteRpsSincrono(string nfseCabecMsg, string nfseDadosMsg) {
            object[] results = this.Invoke("RecepcionarLoteRpsSincrono", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginRecepcionarLoteRpsSincrono(string nfseCabecMsg, string nfseDadosMsg, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("RecepcionarLoteRpsSincrono", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg}, callback, asyncState);
        }
        
        public string EndRecepcionarLoteRpsSincrono(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        [SoapDocumentMethod("https://www3.ereceita.net.br/ereceita/rpp/GerarNfse", RequestElementName="GerarNfseRequest", RequestNamespace="http://www3.ereceita.net.br/soap/NfseWebService", ResponseNamespace="http://www3.ereceita.net.br/soap/NfseWebService", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElement("outputXML")]
        public string GerarNfse(string nfseCabecMsg, string nfseDadosMsg) {
            object[] results = this.Invoke("GerarNfse", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginGerarNfse(string nfseCabecMsg, string nfseDadosMsg, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GerarNfse", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg}, callback, asyncState);
        }
        
        public string EndGerarNfse(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        [SoapDocumentMethod("https://www3.ereceita.net.br/ereceita/rpp/CancelarNfse", RequestElementName="CancelarNfseRequest", RequestNamespace="http://www3.ereceita.net.br/soap/NfseWebService", ResponseNamespace="http://www3.ereceita.net.br/soap/NfseWebService", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElement("outputXML")]
        public string CancelarNfse(string nfseCabecMsg, string nfseDadosMsg) {
            object[] results = this.Invoke("CancelarNfse", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginCancelarNfse(string nfseCabecMsg, string nfseDadosMsg, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("CancelarNfse", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg}, callback, asyncState);
        }
        
        public string EndCancelarNfse(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        [SoapDocumentMethod("https://www3.ereceita.net.br/ereceita/rpp/SubstituirNfse", RequestElementName="SubstituirNfseRequest", RequestNamespace="http://www3.ereceita.net.br/soap/NfseWebService", ResponseNamespace="http://www3.ereceita.net.br/soap/NfseWebService", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElement("outputXML")]
        public string SubstituirNfse(string nfseCabecMsg, string nfseDadosMsg) {
            object[] results = this.Invoke("SubstituirNfse", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginSubstituirNfse(string nfseCabecMsg, string nfseDadosMsg, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("SubstituirNfse", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg}, callback, asyncState);
        }
        
        public string EndSubstituirNfse(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        [SoapDocumentMethod("https://www3.ereceita.net.br/ereceita/rpp/ConsultarLoteRps", RequestElementName="ConsultarLoteRpsRequest", RequestNamespace="http://www3.ereceita.net.br/soap/NfseWebService", ResponseNamespace="http://www3.ereceita.net.br/soap/NfseWebService", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElement("outputXML")]
        public string ConsultarLoteRps(string nfseCabecMsg, string nfseDadosMsg) {
            object[] results = this.Invoke("ConsultarLoteRps", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginConsultarLoteRps(string nfseCabecMsg, string nfseDadosMsg, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ConsultarLoteRps", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg}, callback, asyncState);
        }
        
        public string EndConsultarLoteRps(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        [SoapDocumentMethod("https://www3.ereceita.net.br/ereceita/rpp/ConsultarNfsePorRps", RequestElementName="ConsultarNfsePorRpsRequest", RequestNamespace="http://www3.ereceita.net.br/soap/NfseWebService", ResponseNamespace="http://www3.ereceita.net.br/soap/NfseWebService", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElement("outputXML")]
        public string ConsultarNfsePorRps(string nfseCabecMsg, string nfseDadosMsg) {
            object[] results = this.Invoke("ConsultarNfsePorRps", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginConsultarNfsePorRps(string nfseCabecMsg, string nfseDadosMsg, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ConsultarNfsePorRps", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg}, callback, asyncState);
        }
        
        public string EndConsultarNfsePorRps(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        [SoapDocumentMethod("https://www3.ereceita.net.br/ereceita/rpp/ConsultarNfseFaixa", RequestElementName="ConsultarNfseFaixaRequest", RequestNamespace="http://www3.ereceita.net.br/soap/NfseWebService", ResponseNamespace="http://www3.ereceita.net.br/soap/NfseWebService", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElement("outputXML")]
        public string ConsultarNfseFaixa(string nfseCabecMsg, string nfseDadosMsg) {
            object[] results = this.Invoke("ConsultarNfseFaixa", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginConsultarNfseFaixa(string nfseCabecMsg, string nfseDadosMsg, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ConsultarNfseFaixa", new object[] {
                        nfseCabecMsg,
                        nfseDadosMsg}, callback, asyncState);
        }
        
        public string EndConsultarNfseFaixa(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }
}
