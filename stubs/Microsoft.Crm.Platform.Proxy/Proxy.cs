// Replacement for the CRM server's SOAP client proxy assembly (Microsoft.Crm.Platform.Proxy), which no
// package registry serves: SOAP 1.1 client proxies for the calls that BriviLor makes, and nothing more.
// Each call is a SOAP request to the proxy's Url; a server fault comes back as a SoapException.
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Microsoft.Crm.Platform.Proxy
{
  public class CUserAuth
  {
    public string UserId;
  }

  //---------------------------------------------------------------------------------
  //---------------------------------------------------------------------------------
  [WebServiceBinding]
  public class BizUser : SoapHttpClientProtocol
  {
    [SoapDocumentMethod]
    public CUserAuth WhoAmI()
    {
      return (CUserAuth)Invoke("WhoAmI", new object[0])[0];
    }
  }

  //---------------------------------------------------------------------------------
  //---------------------------------------------------------------------------------
  [WebServiceBinding]
  public class CRMQuery : SoapHttpClientProtocol
  {
    [SoapDocumentMethod]
    public string ExecuteQuery(CUserAuth Caller, string fetchXml)
    {
      return (string)Invoke("ExecuteQuery", new object[] { Caller, fetchXml })[0];
    }
  }

  //---------------------------------------------------------------------------------
  //---------------------------------------------------------------------------------
  [WebServiceBinding]
  public class CRMCustomization : SoapHttpClientProtocol
  {
    [SoapDocumentMethod]
    public string RetrieveEntityXml(CUserAuth Caller, int objectTypeCode)
    {
      return (string)Invoke("RetrieveEntityXml", new object[] { Caller, objectTypeCode })[0];
    }
  }

  //---------------------------------------------------------------------------------
  // An activity keeps the XML of its parties beside its own.
  //---------------------------------------------------------------------------------
  [WebServiceBinding]
  public class CRMActivity : SoapHttpClientProtocol
  {
    [SoapDocumentMethod]
    public string Create(CUserAuth Caller, string xml, string partiesXml)
    {
      return (string)Invoke("Create", new object[] { Caller, xml, partiesXml })[0];
    }

    [SoapDocumentMethod]
    public string Retrieve(CUserAuth Caller, string id, out string partiesXml)
    {
      object[] results = Invoke("Retrieve", new object[] { Caller, id });
      partiesXml = (string)results[1];
      return (string)results[0];
    }

    [SoapDocumentMethod]
    public void Update(CUserAuth Caller, string id, string xml, string partiesXml)
    {
      Invoke("Update", new object[] { Caller, id, xml, partiesXml });
    }

    [SoapDocumentMethod]
    public void Delete(CUserAuth Caller, string id)
    {
      Invoke("Delete", new object[] { Caller, id });
    }
  }

  //---------------------------------------------------------------------------------
  // The calls that every entity service answers.
  //---------------------------------------------------------------------------------
  [WebServiceBinding]
  public class CRMEntityService : SoapHttpClientProtocol
  {
    [SoapDocumentMethod]
    public string Create(CUserAuth Caller, string xml)
    {
      return (string)Invoke("Create", new object[] { Caller, xml })[0];
    }

    [SoapDocumentMethod]
    public string Retrieve(CUserAuth Caller, string id, string columnSetXml)
    {
      return (string)Invoke("Retrieve", new object[] { Caller, id, columnSetXml })[0];
    }

    [SoapDocumentMethod]
    public void Update(CUserAuth Caller, string id, string xml)
    {
      Invoke("Update", new object[] { Caller, id, xml });
    }

    [SoapDocumentMethod]
    public void Delete(CUserAuth Caller, string id)
    {
      Invoke("Delete", new object[] { Caller, id });
    }
  }

  public class CRMNotesManager : CRMEntityService {}
  public class CRMAccount : CRMEntityService {}
  public class CRMContact : CRMEntityService {}
  public class CRMLead : CRMEntityService {}
  public class CRMOpportunity : CRMEntityService {}
  public class CRMInvoice : CRMEntityService {}
  public class CRMInvoiceDetail : CRMEntityService {}
  public class CRMSalesOrder : CRMEntityService {}
  public class CRMSalesOrderDetail : CRMEntityService {}
  public class CRMContract : CRMEntityService {}
  public class CRMContractDetail : CRMEntityService {}
  public class CRMQuote : CRMEntityService {}
  public class CRMQuoteDetail : CRMEntityService {}
  public class CRMDiscount : CRMEntityService {}
  public class CRMDiscountType : CRMEntityService {}
  public class CRMPriceLevel : CRMEntityService {}
  public class CRMProduct : CRMEntityService {}
  public class CRMProductPriceLevel : CRMEntityService {}
  public class CRMCompetitor : CRMEntityService {}
  public class CRMCustomerAddress : CRMEntityService {}
  public class CRMOpportunityProduct : CRMEntityService {}
}
