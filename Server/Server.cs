/*
 * Acts as a SOAP client for a web service with a single GetServer operation, which takes a UI
 * culture string and returns a string. The constructor picks the endpoint URL once. GetServer
 * makes a blocking call through Invoke, while BeginGetServer and EndGetServer split the same call
 * into a start and a finish.
 */
namespace Viewer.Server {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.Web.Services;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ServerSoap", Namespace="http://tempuri.org/")]
    public class Server : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// The appSettings entry "Viewer.Server.Server" names the endpoint; without it the default is used.
        /// </summary>
        public Server() {
            // The setting is read only here, so a change to it reaches objects built afterwards
            // but not this one.
            string urlSetting = System.Configuration.ConfigurationManager.AppSettings["Viewer.Server.Server"];
            if ((urlSetting != null)) {
                this.Url = urlSetting;
            }
            else {
                this.Url = "http://www.viewer-host.example/server/Server.asmx";
            }
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetServer", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetServer(string UICulture) {
            // Invoke sends the arguments in array order under the attribute's wrapped, literal
            // SOAP style, and results[0] holds the single return value.
            object[] results = this.Invoke("GetServer", new object[] {
                        UICulture});
            return ((string)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginGetServer(string UICulture, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetServer", new object[] {
                        UICulture}, callback, asyncState);
        }

        /// <remarks/>
        public string EndGetServer(System.IAsyncResult asyncResult) {
            // EndInvoke needs the IAsyncResult returned by BeginGetServer and blocks until that
            // call finishes.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }

}
