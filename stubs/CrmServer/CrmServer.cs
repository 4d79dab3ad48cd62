// Stand-in for the CRM server, which is not rebuilt: it answers the SOAP 1.1 calls of the proxy in
// stubs/Microsoft.Crm.Platform.Proxy over HttpListener, holds its records in memory while it runs,
// checks no password and knows one user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace CrmServer
{
  public class Server
  {
    static readonly XNamespace SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly string[] ENTITY_ENDPOINTS = {
      "CRMAccount.srf", "CRMActivity.srf", "CRMContact.srf", "CRMLead.srf", "CRMNotesManager.srf",
      "CRMOpportunity.srf", "CRMInvoice.srf", "CRMInvoiceDetail.srf", "CRMSalesOrder.srf",
      "CRMSalesOrderDetail.srf", "CRMContract.srf", "CRMContractDetail.srf", "CRMQuote.srf",
      "CRMQuoteDetail.srf", "CRMDiscount.srf", "CRMDiscountType.srf", "CRMPriceLevel.srf", "CRMProduct.srf",
      "CRMProductPriceLevel.srf", "CRMCompetitor.srf", "CRMCustomerAddress.srf", "CRMOpportunityProduct.srf"
    };
    static readonly Dictionary<int, string> TYPE_CODE_TO_NAME = new Dictionary<int, string> {
      { 1, "account" }, { 2, "contact" }, { 3, "opportunity" }, { 4, "lead" }, { 5, "annotation" },
      { 8, "user" }, { 9, "team" }, { 123, "competitor" }, { 134, "activity" }, { 135, "activity party" },
      { 136, "fax" }, { 137, "phone call" }, { 138, "e-mail" }, { 141, "letter" }, { 142, "appointment" },
      { 1010, "contract" }, { 1011, "contractdetail" }, { 1013, "discount" }, { 1022, "pricelevel" },
      { 1024, "product" }, { 1026, "productpricelevel" }, { 1071, "customeraddress" }, { 1080, "discounttype" },
      { 1083, "opportunityproduct" }, { 1084, "quote" }, { 1085, "quotedetail" }, { 1088, "salesorder" },
      { 1089, "salesorderdetail" }, { 1090, "invoice" }, { 1091, "invoicedetail" }
    };

    private HttpListener m_listener = new HttpListener();
    private string m_strUserId = Guid.NewGuid().ToString("B").ToUpper();
    private Dictionary<string, Dictionary<string, XElement>> m_records = new Dictionary<string, Dictionary<string, XElement>>();
    private Dictionary<string, string> m_parties = new Dictionary<string, string>();

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public static void Main(string[] args)
    {
      string strPrefix = args.Length > 0 ? args[0] : "http://localhost:5555/";
      new Server().Start(strPrefix);
      Console.WriteLine("CRM stand-in server listening on " + strPrefix);
      Thread.Sleep(Timeout.Infinite);
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public void Start(string strPrefix)
    {
      foreach (string strEndpoint in ENTITY_ENDPOINTS)
        m_records[strEndpoint] = new Dictionary<string, XElement>();
      m_listener.Prefixes.Add(strPrefix);
      m_listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }

    //---------------------------------------------------------------------------------
    // One request at a time, so the records need no lock.
    //---------------------------------------------------------------------------------
    private void Serve()
    {
      while (true)
      {
        HttpListenerContext context = m_listener.GetContext();
        XElement body;
        try
        {
          XElement request = XDocument.Load(context.Request.InputStream).Root.Element(SOAP_NS + "Body").Elements().First();
          body = Call(context.Request.Url.Segments.Last(), request);
        }
        catch (Exception e)
        {
          context.Response.StatusCode = 500;
          body = new XElement(SOAP_NS + "Fault",
                   new XElement("faultcode", "soap:Server"),
                   new XElement("faultstring", e.Message),
                   new XElement("detail", new XElement("error", e.Message)));
        }
        context.Response.ContentType = "text/xml; charset=utf-8";
        using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
          writer.Write(new XElement(SOAP_NS + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP_NS),
                         new XElement(SOAP_NS + "Body", body)).ToString(SaveOptions.DisableFormatting));
      }
    }

    //---------------------------------------------------------------------------------
    // Answers one method's request element with its response element.
    //---------------------------------------------------------------------------------
    private XElement Call(string strEndpoint, XElement request)
    {
      XNamespace ns = request.Name.Namespace;
      string strMethod = request.Name.LocalName;
      Func<string, string> Arg = strName => (string)request.Element(ns + strName) ?? string.Empty;
      XElement response = new XElement(ns + (strMethod + "Response"));
      Action<object> Answer = value => response.Add(new XElement(ns + (strMethod + "Result"), value));

      if (strEndpoint == "BizUser.srf" && strMethod == "WhoAmI")
      {
        Answer(new XElement(ns + "UserId", m_strUserId));
        return response;
      }

      XElement caller = request.Element(ns + "Caller");
      if (caller == null || (string)caller.Element(ns + "UserId") != m_strUserId)
        throw new Exception("Unknown caller.");

      if (strEndpoint == "CRMQuery.srf" && strMethod == "ExecuteQuery")
        Answer(ExecuteQuery(XElement.Parse(Arg("fetchXml"))));
      else if (strEndpoint == "CRMCustomization.srf" && strMethod == "RetrieveEntityXml")
        Answer(RetrieveEntityXml(int.Parse(Arg("objectTypeCode"))));
      else if (m_records.ContainsKey(strEndpoint) && strMethod == "Create")
      {
        XElement record = XElement.Parse(Arg("xml"));
        string strId = Guid.NewGuid().ToString("B").ToUpper();
        record.SetElementValue(record.Name.LocalName + "id", strId);
        m_records[strEndpoint][strId] = record;
        if (request.Element(ns + "partiesXml") != null)
          m_parties[strId] = Arg("partiesXml");
        Answer(strId);
      }
      else if (m_records.ContainsKey(strEndpoint) && strMethod == "Retrieve")
      {
        XElement record = Find(strEndpoint, Arg("id"));
        string strColumnSet = Arg("columnSetXml");
        if (strColumnSet.Length != 0)
        {
          List<string> columns = XElement.Parse(strColumnSet).Elements("column").Select(c => c.Value).ToList();
          columns.Add(record.Name.LocalName + "id");
          record = new XElement(record.Name, record.Elements().Where(c => columns.Contains(c.Name.LocalName)));
        }
        Answer(record.ToString(SaveOptions.DisableFormatting));
        if (strEndpoint == "CRMActivity.srf")
          response.Add(new XElement(ns + "partiesXml", m_parties[Arg("id")]));
      }
      else if (m_records.ContainsKey(strEndpoint) && strMethod == "Update")
      {
        XElement record = Find(strEndpoint, Arg("id"));
        foreach (XElement column in XElement.Parse(Arg("xml")).Elements())
        {
          if (record.Element(column.Name) != null)
            record.Element(column.Name).ReplaceWith(column);
          else
            record.Add(column);
        }
        if (request.Element(ns + "partiesXml") != null)
          m_parties[Arg("id")] = Arg("partiesXml");
      }
      else if (m_records.ContainsKey(strEndpoint) && strMethod == "Delete")
      {
        Find(strEndpoint, Arg("id"));
        m_records[strEndpoint].Remove(Arg("id"));
      }
      else
        throw new Exception("Unknown method " + strEndpoint + " " + strMethod + ".");

      return response;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    private XElement Find(string strEndpoint, string strId)
    {
      XElement record;
      if (false == m_records[strEndpoint].TryGetValue(strId, out record))
        throw new Exception("No record with id " + strId + ".");
      return record;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    private IEnumerable<XElement> RecordsOf(string strEntityName)
    {
      return m_records.Values.SelectMany(d => d.Values).Where(r => r.Name.LocalName == strEntityName);
    }

    //---------------------------------------------------------------------------------
    // Conditions all must hold: 'eq', or 'like' with % wildcards, neither case-sensitive.
    //---------------------------------------------------------------------------------
    private string ExecuteQuery(XElement fetch)
    {
      XElement entity = fetch.Element("entity");
      IEnumerable<XElement> records = RecordsOf((string)entity.Attribute("name"));
      foreach (XElement condition in entity.Descendants("condition"))
      {
        string strAttribute = (string)condition.Attribute("attribute");
        string strOperator = (string)condition.Attribute("operator");
        string strPattern = Regex.Escape((string)condition.Attribute("value"));
        if (strOperator == "like")
          strPattern = strPattern.Replace("%", ".*");
        else if (strOperator != "eq")
          throw new Exception("Operator '" + strOperator + "' is not supported.");
        Regex regex = new Regex("^" + strPattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        records = records.Where(r => regex.IsMatch((string)r.Element(strAttribute) ?? string.Empty));
      }

      XElement order = entity.Element("order");
      if (order != null)
      {
        Func<XElement, string> Key = r => (string)r.Element((string)order.Attribute("attribute")) ?? string.Empty;
        records = (string)order.Attribute("descending") == "true"
          ? records.OrderByDescending(Key, StringComparer.Ordinal)
          : records.OrderBy(Key, StringComparer.Ordinal);
      }

      List<XElement> matches = records.ToList();
      int nCount = (int?)fetch.Attribute("count") ?? 0;
      int nPage = (int?)fetch.Attribute("page") ?? 1;
      bool bMoreRecords = false;
      if (nCount > 0)
      {
        bMoreRecords = matches.Count > nPage * nCount;
        matches = matches.Skip((nPage - 1) * nCount).Take(nCount).ToList();
      }

      bool bAllAttributes = entity.Element("all-attributes") != null;
      List<string> attributes = entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToList();
      return new XElement("resultset", new XAttribute("morerecords", bMoreRecords ? "1" : "0"),
               matches.Select(r => new XElement("result",
                 r.Elements().Where(c => bAllAttributes || attributes.Contains(c.Name.LocalName)))))
             .ToString(SaveOptions.DisableFormatting);
    }

    //---------------------------------------------------------------------------------
    // The columns of an entity are its id and those that its records hold.
    //---------------------------------------------------------------------------------
    private string RetrieveEntityXml(int nObjectTypeCode)
    {
      string strName;
      if (false == TYPE_CODE_TO_NAME.TryGetValue(nObjectTypeCode, out strName))
        throw new Exception("Unknown object type code " + nObjectTypeCode + ".");
      IEnumerable<string> columns = new[] { strName + "id" }
        .Concat(RecordsOf(strName).SelectMany(r => r.Elements().Select(c => c.Name.LocalName))).Distinct();
      return new XElement("entity", new XAttribute("name", strName), new XAttribute("objecttypecode", nObjectTypeCode),
               columns.Select(c => new XElement("attribute", new XAttribute("name", c))))
             .ToString(SaveOptions.DisableFormatting);
    }
  }
}
