/*
 * Client proxy of the messages web service: Komunikaty(SN) returns the messages for one serial
 * number as a DataTable with the columns Id, Tytul, Lead, TerminWaznosci, RodzajInformacji,
 * TerminPublikacji and KomunikatLink.
 */
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Services.Description;

namespace DrameLix.APP.KomunikatorWS
{
    [WebServiceBinding(Name = "InformatorSoap", Namespace = "http://tempuri.org/")]
    public class Informator : SoapHttpClientProtocol
    {
        public Informator()
        {
            Url = DrameLix.APP.Properties.Settings.Default.DrameLix_KomunikatorWS_Komunikator;
        }

        [SoapDocumentMethod("http://tempuri.org/Komunikaty", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public DataTable Komunikaty(string SN)
        {
            return (DataTable)Invoke("Komunikaty", new object[] { SN })[0];
        }
    }
}
