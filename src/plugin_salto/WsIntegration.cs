/*
 * SOAP client proxy whose run method posts an access key, an XML payload and an operation code to
 * the service's run operation and returns its string result.
 */
using System.Web.Services;
using System.Web.Services.Protocols;

namespace proxy
{
    [WebServiceBinding(Name = "WsIntegrationBinding", Namespace = "http://WSNFESalto/")]
    public class WsIntegration : SoapHttpClientProtocol
    {
        [SoapDocumentMethod]
        public string run(string chave, string xml, string operacao)
        {
            return (string)Invoke("run", new object[] { chave, xml, operacao })[0];
        }
    }
}
