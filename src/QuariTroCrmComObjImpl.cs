/*
 * Exposes a CRM web-service client behind the TelreNex_IF interface and moves XML between caller
 * and server through two temp files rather than through method arguments. SetConnectionInfo must
 * run first. It normalizes the server URL, splits the account into domain and user, builds an NTLM
 * credential cache and tests the connection with a WhoAmI call; that call's result gates every
 * later operation through IsConnected. Each data method reads its request XML from the master temp
 * file, picks a typed proxy by entity-type string, points it at the matching endpoint through
 * setWebClient, and writes the server's reply back over the same file. A second temp file carries
 * activity-party XML, and errors are left as text for GetErrorMessage.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using Microsoft.Crm.Platform.Proxy;

namespace BriviLor
{
  /// <summary>
  /// Fixes the COM class identifier so COM clients can create this class under a stable GUID;
  /// connection state and temp-file handles live in instance fields, so each instance keeps its
  /// own.
  /// </summary>
  [System.Runtime.InteropServices.GuidAttribute("7C10F6F1-EE2B-422f-9FFE-B83E9C903E97")]
	public class QuariTroCrmComObjImpl : TelreNex_IF
	{
    #region Constants
    /// <summary>
    /// Size of the temp-file path, reader and writer arrays; it must equal the number of TMPFILEID
    /// members, because those members cast to int index the arrays directly.
    /// </summary>
    const int MAXTMPFILES = 2;
    const string EP_BIZUSER = "BizUser.srf";
    const string EP_ACCOUNT = "CRMAccount.srf";
    const string EP_ACTIVITY = "CRMActivity.srf";
    const string EP_CONTACT = "CRMContact.srf";
    /// <summary>
    /// Used only by the private numeric RetrieveEntityXML overload to fetch entity schema XML.
    /// </summary>
    const string EP_CUSTOMIZATION = "CRMCustomization.srf";
    const string EP_LEAD = "CRMLead.srf";
    const string EP_NOTE = "CRMNotesManager.srf";
    const string EP_OPPORTUNITY = "CRMOpportunity.srf";
    /// <summary>
    /// Used by Fetch to run FetchXML queries, which are not tied to one entity proxy.
    /// </summary>
    const string EP_QUERY = "CRMQuery.srf";
    const string EP_INVOICE = "CRMInvoice.srf";
    const string EP_INVOICEDETAIL = "CRMInvoiceDetail.srf";
    const string EP_SALESORDER = "CRMSalesOrder.srf";
    const string EP_SALESORDERDETAIL = "CRMSalesOrderDetail.srf";
    const string EP_CONTRACT = "CRMContract.srf";
    const string EP_CONTRACTDETAIL = "CRMContractDetail.srf";
    const string EP_QUOTE = "CRMQuote.srf";
    const string EP_QUOTEDETAIL = "CRMQuoteDetail.srf";
    const string EP_DISCOUNT = "CRMDiscount.srf";
    const string EP_DISCOUNTTYPE = "CRMDiscountType.srf";
    const string EP_PRICELEVEL = "CRMPriceLevel.srf";
    const string EP_PRODUCT = "CRMProduct.srf";
    const string EP_PRODUCTPRICELEVEL = "CRMProductPriceLevel.srf";
    const string EP_COMPETITOR = "CRMCompetitor.srf";
    const string EP_CUSTOMERADDRESS = "CRMCustomerAddress.srf";
    const string EP_OPPORTUNITYPRODUCT = "CRMOpportunityProduct.srf";

    /// <summary>
    /// Entity-type strings that callers pass to Read, Insert, Update, Delete and ReadMulti;
    /// dispatch compares with string.Equals, which is case-sensitive, so 'Account' matches none of
    /// the branches.
    /// </summary>
    const string EN_TYPE_ACCOUNT = "account";
    const string EN_TYPE_ACTIVITY = "activity";
    const string EN_TYPE_CONTACT = "contact";
    const string EN_TYPE_LEAD = "lead";
    /// <summary>
    /// The note entity type is 'annotation', while its proxy and endpoint use the NotesManager
    /// name.
    /// </summary>
    const string EN_TYPE_NOTE = "annotation";
    const string EN_TYPE_OPPORTUNITY = "opportunity";
    const string EN_TYPE_INVOICE = "invoice";
    const string EN_TYPE_INVOICEDETAIL = "invoicedetail";
    const string EN_TYPE_SALESORDER = "salesorder";
    const string EN_TYPE_SALESORDERDETAIL = "salesorderdetail";
    const string EN_TYPE_CONTRACT = "contract";
    const string EN_TYPE_CONTRACTDETAIL = "contractdetail";
    const string EN_TYPE_QUOTE = "quote";
    const string EN_TYPE_QUOTEDETAIL = "quotedetail";
    const string EN_TYPE_DISCOUNT = "discount";
    const string EN_TYPE_DISCOUNTTYPE = "discounttype";
    const string EN_TYPE_PRICELEVEL = "pricelevel";
    const string EN_TYPE_PRODUCT = "product";
    const string EN_TYPE_PRODUCTPRICELEVEL = "productpricelevel";
    const string EN_TYPE_COMPETITOR = "competitor";
    const string EN_TYPE_CUSTOMERADDRESS = "customeraddress";
    const string EN_TYPE_OPPORTUNITYPRODUCT = "opportunityproduct";
    #endregion

    #region Internal Types
    /// <summary>
    /// Pairs an entity name with a numeric object type code for the schema lookup in
    /// RetrieveEntityXML(string).
    /// </summary>
    private struct entity_name_to_value_map
    {
      public entity_name_to_value_map (string n, int v)
        { name = n ;  id = v; }
      public string name;
      public int id;
    };

    /// <summary>
    /// Names the two temp-file slots; MASTERTMPFILE is 0 and ACTIVITYTMPFILE is 1, and each value
    /// indexes m_strTmpFile, m_strmReader and m_strmWriter.
    /// </summary>
    private enum TMPFILEID
    {
      /// <summary>
      /// Carries request XML in and result XML out for every operation.
      /// </summary>
      MASTERTMPFILE,
      /// <summary>
      /// Carries activity-party XML alongside an activity's main XML for Read, Insert and Update.
      /// </summary>
      ACTIVITYTMPFILE
    };
    #endregion Internal Types

    #region Member Variables
    /// <summary>
    /// Names reported by GetEntities, in this order; they are the 22 types that the Read, Insert,
    /// Update and Delete chains dispatch on, so a new entity needs an entry here and a branch in
    /// each chain.
    /// </summary>
    private string[]                m_SupportedEntities = {
                                        EN_TYPE_ACCOUNT,
                                        EN_TYPE_ACTIVITY,
                                        EN_TYPE_CONTACT,
                                        EN_TYPE_LEAD,
                                        EN_TYPE_NOTE,
                                        EN_TYPE_OPPORTUNITY,
                                        EN_TYPE_INVOICE,
                                        EN_TYPE_INVOICEDETAIL,
                                        EN_TYPE_SALESORDER,
                                        EN_TYPE_SALESORDERDETAIL,
                                        EN_TYPE_CONTRACT,
                                        EN_TYPE_CONTRACTDETAIL,
                                        EN_TYPE_QUOTE,
                                        EN_TYPE_QUOTEDETAIL,
                                        EN_TYPE_DISCOUNT,
                                        EN_TYPE_DISCOUNTTYPE,
                                        EN_TYPE_PRICELEVEL,
                                        EN_TYPE_PRODUCT,
                                        EN_TYPE_PRODUCTPRICELEVEL,
                                        EN_TYPE_COMPETITOR,
                                        EN_TYPE_CUSTOMERADDRESS,
                                        EN_TYPE_OPPORTUNITYPRODUCT
                                      };

    /// <summary>
    /// Scanned linearly by RetrieveEntityXML(string), and the final empty-name entry is the stop
    /// marker that must stay last. Names match ignoring case and the scan stops at the first hit,
    /// so for a name listed twice the earlier entry decides. The table covers more names than
    /// m_SupportedEntities, such as 'phone call' and 'user'.
    /// </summary>
    private entity_name_to_value_map[] m_NameToValueMap =
                                      {
                                        new entity_name_to_value_map("account",		                1),
                                        new entity_name_to_value_map("activity",                  134),
                                        new entity_name_to_value_map("activity party",            135),
                                        new entity_name_to_value_map("appointment",		            142),
                                        new entity_name_to_value_map("competitor",		            123),
                                        new entity_name_to_value_map("contact",		                2),
                                        new entity_name_to_value_map("e-mail",		                138),
                                        new entity_name_to_value_map("fax",		                    136),
                                        new entity_name_to_value_map("invoice",		                1090),
                                        new entity_name_to_value_map("invoiceDetail",             1091),
                                        new entity_name_to_value_map("lead",		                  4),
                                        new entity_name_to_value_map("letter",		                141),
                                        new entity_name_to_value_map("annotation",	              5),
                                        new entity_name_to_value_map("opportunity",		            3),
                                        new entity_name_to_value_map("phone call",		            137),
                                        new entity_name_to_value_map("team",		                  9),
                                        new entity_name_to_value_map("user",		                  8),
                                        new entity_name_to_value_map("salesOrder",		            1088),
                                        new entity_name_to_value_map("salesOrderDetail",          1089),
                                        new entity_name_to_value_map("contract",		              1010),
                                        new entity_name_to_value_map("contractDetail",            1011),
                                        new entity_name_to_value_map("quote",		                  1084),
                                        new entity_name_to_value_map("quoteDetail",		            1085),
                                        new entity_name_to_value_map("discount",		              1013),
                                        new entity_name_to_value_map("discountType",		          1080),
                                        new entity_name_to_value_map("priceLevel",		            1022),
                                        new entity_name_to_value_map("product",		                1024),
                                        new entity_name_to_value_map("productPriceLevel",		      1026),
                                        new entity_name_to_value_map("competitor",	              123),
                                        new entity_name_to_value_map("customerAddress",	          1071),
                                        new entity_name_to_value_map("opportunityProduct",        1083),
                                        new entity_name_to_value_map(string.Empty,	              -1)
                                      };

    /// <summary>
    /// Base URL ending in '/' after a successful SetConnectionInfo, so endpoint names can be
    /// appended directly; after a failed one it is empty.
    /// </summary>
    private string                  m_strServer;
    private string                  m_strUser;
    private string                  m_strPassword;
    private string                  m_strDomain;
    /// <summary>
    /// Last error text, read by GetErrorMessage; methods overwrite it on failure, and only Insert
    /// clears it up front, so after a success it can still hold text from an earlier call.
    /// </summary>
    private string                  m_strExceptionMsg;
    /// <summary>
    /// Paths of the two temp files indexed by TMPFILEID; set by SetConnectionInfo and kept even
    /// when its connection test fails.
    /// </summary>
    private string[]	              m_strTmpFile;
    /// <summary>
    /// Open reader per slot, or null when closed; a non-null entry is reused by OpenTmpFileForRead
    /// instead of reopening the file.
    /// </summary>
    private StreamReader[]           m_strmReader;
    /// <summary>
    /// Open writer per slot, or null when closed; a non-null entry is reused by
    /// OpenTmpFileForWrite, and CloseTmpFile flushes and clears it.
    /// </summary>
    private StreamWriter[]           m_strmWriter;
    /// <summary>
    /// Result of WhoAmI; non-null means connected, and every service call passes it as the caller
    /// identity.
    /// </summary>
    private CUserAuth               m_userAuth;
    /// <summary>
    /// Proxy used for the connection test; each public operation resets its Credentials before
    /// calling the service.
    /// </summary>
    private BizUser                 m_bizUser;
    /// <summary>
    /// Holds the NTLM credential keyed by the server URL; setWebClient gives this same cache to
    /// every proxy.
    /// </summary>
    private CredentialCache         m_credentialCache;
    /// <summary>
    /// Built from the split user, password and domain, then added to the cache under the NTLM
    /// scheme.
    /// </summary>
    private NetworkCredential       m_credentials;
    #endregion

    #region Public methods
    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public bool SetConnectionInfo(string strServer, string strUser, string strPassword, string strTmpFileMaster, string strTmpFileActivity)
    {
      m_strServer = strServer;
      // The reader and writer arrays are created only here, so this method must run before
      // anything that touches a temp file, including GetConnectionInfo and GetEntities; until then
      // they are null.
      m_strmReader = new StreamReader[MAXTMPFILES];
      m_strmWriter = new StreamWriter[MAXTMPFILES];
      // Clearing m_userAuth first means IsConnected reports false for every later call if the
      // WhoAmI test below fails.
      m_userAuth = null;
      m_bizUser = null;
      m_credentialCache = null;
      m_credentials = null;

      if (false == strServer.StartsWith("http"))
        m_strServer = "http://" + strServer;
      if (false == m_strServer.EndsWith("/"))
        m_strServer += "/";

      string strAcctName = strUser;
      int nDomainSepIndex = strAcctName.IndexOf('\\');
      if (nDomainSepIndex >= 0)
      {
        m_strUser           = strAcctName.Substring(nDomainSepIndex+1);
        m_strDomain         = strAcctName.Substring(0, nDomainSepIndex);
      }
      else
      {
        m_strUser           = strUser;
        m_strDomain         = string.Empty;
      }
      m_strPassword         = strPassword;
      // The temp paths are stored as given; nothing here checks that they exist or can be written.
      m_strTmpFile          = new string[MAXTMPFILES];
      m_strTmpFile[(int)TMPFILEID.MASTERTMPFILE]        = strTmpFileMaster;
      m_strTmpFile[(int)TMPFILEID.ACTIVITYTMPFILE]      = strTmpFileActivity;

      if (null != m_bizUser)
        m_bizUser = null;
      if (null == (m_bizUser = new BizUser()))
        return false;
      // The BizUser proxy gets its endpoint before the credentials exist; the credentials are
      // attached inside the try once the cache holds the NTLM entry.
      m_bizUser.Url = m_strServer + EP_BIZUSER;

      if (null != m_credentialCache)
        m_credentialCache = null;
      if (null == (m_credentialCache = new CredentialCache()))
        return false;

      if (null != m_credentials)
        m_credentials = null;
      if (null == (m_credentials = new NetworkCredential(m_strUser, m_strPassword, m_strDomain)))
        return false;

      
      try
      {
        // Registers the credential for the server root URI under NTLM; a CredentialCache returns
        // it for any request URI under that prefix, so every endpoint shares it. A malformed
        // server string makes the Uri constructor throw, and the catch turns that into a false
        // return.
        m_credentialCache.Add(new Uri(m_strServer), "NTLM", m_credentials);
        m_bizUser.Credentials = m_credentialCache;						    
        // This is the only server contact in this method; an authentication or network error lands
        // in the catch, and a returned value becomes the identity passed to every later service
        // call.
        m_userAuth = m_bizUser.WhoAmI();    // test connection with WhoAmI webservice
      }
      catch (Exception e)
      {
        // The connection fields are blanked and the exception text is kept for GetErrorMessage.
        // m_userAuth stays null from the reset above, so IsConnected rejects later calls, while
        // the temp-file paths and stream arrays remain usable.
        m_strServer   = string.Empty;
        m_strUser     = string.Empty;
        m_strPassword = string.Empty;
        m_strDomain   = string.Empty;
        m_bizUser     = null;
        m_credentialCache = null;
        m_credentials = null;
        m_strExceptionMsg = e.Message;
        return false;
      }

      return true;		    
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public bool GetConnectionInfo()
    {
      bool bResult = true;

      // SecurityElement.Escape replaces XML special characters, so a password such as 'a&b' is
      // written as 'a&amp;b' and the document stays well formed; after a failed SetConnectionInfo
      // all four fields are empty.
      string strXml = @"<connectioninfo>"
                      + "<server>" + System.Security.SecurityElement.Escape(m_strServer) + "</server>"
                      + "<user>" + System.Security.SecurityElement.Escape(m_strUser) + "</user>"
                      + "<password>" + System.Security.SecurityElement.Escape(m_strPassword) + "</password>"
                      + "<domain>" + System.Security.SecurityElement.Escape(m_strDomain) + "</domain>"
                      + "</connectioninfo>";

      // Overwrites the master temp file with this XML; the return value only reports whether the
      // write succeeded, and no connection is required.
      bResult = WriteTmpFile(TMPFILEID.MASTERTMPFILE, strXml, true);
      return bResult;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    // Get a list of supported entity types.
    //---------------------------------------------------------------------------------
    public bool GetEntities()
    {
      bool bResult = true;

      // build xml return string
      string strResult = "<supported_entities>";
      try
      {
        int i=0;
        // The loop has no bound of its own. It ends when i passes the last index and the array
        // access throws IndexOutOfRangeException, which the empty catch absorbs, so each name is
        // appended once, e.g. '<entity>account</entity><entity>activity</entity>...'.
        while(true)
        {
          strResult += "<entity>" + m_SupportedEntities[i] + "</entity>";
          i++;
        }
      }
      catch {}

      strResult += "</supported_entities>";
      // Writes the list over the master temp file; no server connection is needed.
      bResult = WriteTmpFile(TMPFILEID.MASTERTMPFILE, strResult, true);
      return bResult;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public string GetErrorMessage()
    {
      // Returns null if this instance never recorded an error, since the field has no initializer
      // and a successful SetConnectionInfo does not set it.
      return m_strExceptionMsg;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public bool GetUserInfo(ref string strUserID, ref string strUserType)
    {
      bool bResult = true;

      // The user id comes from the WhoAmI result, or is empty when the connection test has not
      // succeeded.
      if (null != m_userAuth)
        strUserID   = m_userAuth.UserId;
      else
        strUserID   = string.Empty;

      // The user type is the fixed string '8' whatever the connection state, and this method
      // returns true in every case.
      strUserType = "8";

      return bResult;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public bool Fetch()
    {
      string strXml          = string.Empty;
      string strReturnFetch  = string.Empty;
      bool bResult;

      // The request is a FetchXML query that the caller, or ReadMulti, has already written into
      // the master temp file.
      if (false == IsConnected())
        return false;

      bResult = ReadTmpFile(TMPFILEID.MASTERTMPFILE, ref strXml, true);
      if (!bResult)
        return false;

      // Microsoft bugfix - re-add NTLM cache
      m_bizUser.Credentials = null;									
      m_bizUser.Credentials = m_credentialCache;						    

      try
      {
        // A fresh CRMQuery proxy is built for each call. setWebClient points it at the query
        // endpoint with the shared credential cache and returns it typed as the base protocol
        // class, hence the cast.
        strReturnFetch = ((CRMQuery)setWebClient(EP_QUERY, new CRMQuery())).ExecuteQuery(m_userAuth, strXml);
      }
      catch(System.Web.Services.Protocols.SoapException e)
      {
        // A SOAP fault's detail element is appended when present, so GetErrorMessage shows it as
        // well as the message and source.
        m_strExceptionMsg = e.Message + " " + (null == e.Detail ? string.Empty : e.Detail.OuterXml) + " Source: " + e.Source;
        bResult = false;
      }
      catch (Exception e)
      {
        m_strExceptionMsg = e.Message;
        bResult = false;
      }

      // An exception leaves strReturnFetch empty, so failures reach this branch with their message
      // already set; an empty reply without an exception also fails but sets no message.
      if (strReturnFetch.Length == 0)
        bResult = false;
      else
      {
        // On success the query result replaces the request in the master temp file.
        bResult = WriteTmpFile(TMPFILEID.MASTERTMPFILE, strReturnFetch, true);
      }

      return bResult;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public bool ReadMulti(string strEntityType, int nRecordsPerPage, int nPageNumber, string strQueryParms)
    {

      string strXml;
      // A null or empty entity type is rejected before the connection check, so no error text is
      // set for it.
      if(strEntityType == null || strEntityType.Length == 0)
        return false;

      if (false == IsConnected())
        return false;

      // Builds FetchXML; e.g. 'account' with 50 records per page, page 2 and no parameters gives
      // "<fetch mapping='logical' count='50' page='2'><entity name='account'><order
      // attribute='accountid' descending='false'/><all-attributes/></entity></fetch>".
      strXml = @"<fetch mapping='logical'";
      // Paging is added only when both values are non-zero; if either is 0 the query carries no
      // count or page and asks for all matching records.
      if ((0 != nRecordsPerPage) && (0 != nPageNumber))
      strXml += " count='" + nRecordsPerPage + "' page='" + nPageNumber + "'";
      strXml +=  ">"
               + "<entity name='" + strEntityType + "'>"
               + "<order attribute='" + strEntityType + "id' descending='false'/>";
      // Caller parameters are inserted as raw XML inside the entity element in place of
      // all-attributes, so they must be valid FetchXML children.
      if ((null == strQueryParms) || (0 == strQueryParms.Length))
        strXml += "<all-attributes/>";
      else
        strXml += strQueryParms;
      strXml += "</entity>";
      strXml += "</fetch>";

      // The query goes through the master temp file because Fetch reads its input from there;
      // Fetch then overwrites the file with the result.
      if (WriteTmpFile(TMPFILEID.MASTERTMPFILE, strXml, true))
      {
        if (Fetch())
          return true;
        else
          return false;
      }
      return false;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public bool Read(string strEntityType, string strEntityId)
    {
      string		strXmlIn        = string.Empty;
      string		strXml          = string.Empty;
      bool 			bResult	        = true;

      if(strEntityType == null || strEntityType.Length == 0)
        return false;
      if(strEntityId == null || strEntityId.Length == 0)
        return false;

      if (false == IsConnected())
        return false;

      // Unlike Insert and Update, a failed read does not stop the call: strXmlIn stays empty and
      // is sent as it is to the Retrieve calls that take it.
      ReadTmpFile(TMPFILEID.MASTERTMPFILE, ref strXmlIn, true);

      // Microsoft bugfix - re-add NTLM cache
      m_bizUser.Credentials = null;									
      m_bizUser.Credentials = m_credentialCache;						    
      
      try
      {
        // Dispatch uses case-sensitive equality. An unmatched type runs no branch, leaves strXml
        // empty, and makes the method return false without an error message.
        if (strEntityType.Equals(EN_TYPE_ACCOUNT))
          strXml = ((CRMAccount)setWebClient(EP_ACCOUNT, new CRMAccount())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_ACTIVITY))
        {
          // For activities the master input is not sent. Retrieve returns the activity-party XML
          // through its out parameter, and when that is non-empty it is saved to the activity temp
          // file, the same file that Insert and Update read party XML from.
          strXmlIn = string.Empty;
          strXml = ((CRMActivity)setWebClient(EP_ACTIVITY, new CRMActivity())).Retrieve(m_userAuth, strEntityId, out strXmlIn);
          if (strXmlIn.Length != 0)
            bResult = WriteTmpFile(TMPFILEID.ACTIVITYTMPFILE, strXmlIn, true);
        }
        else if (strEntityType.Equals(EN_TYPE_NOTE))
        {
          // For notes the input XML is written back to the master file here, but when strXml is
          // non-empty the retrieved record overwrites it below.
          strXml = ((CRMNotesManager)setWebClient(EP_NOTE, new CRMNotesManager())).Retrieve(m_userAuth, strEntityId, strXmlIn);
          if (strXmlIn.Length != 0)
            bResult = WriteTmpFile(TMPFILEID.MASTERTMPFILE, strXmlIn, true);
        }
        else if (strEntityType.Equals(EN_TYPE_CONTACT))
          strXml = ((CRMContact)setWebClient(EP_CONTACT, new CRMContact())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_LEAD))
          strXml = ((CRMLead)setWebClient(EP_LEAD, new CRMLead())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_OPPORTUNITY))
          strXml = ((CRMOpportunity)setWebClient(EP_OPPORTUNITY, new CRMOpportunity())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_INVOICE))
          strXml = ((CRMInvoice)setWebClient(EP_INVOICE, new CRMInvoice())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_INVOICEDETAIL))
          strXml = ((CRMInvoiceDetail)setWebClient(EP_INVOICEDETAIL, new CRMInvoiceDetail())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_SALESORDER))
          strXml = ((CRMSalesOrder)setWebClient(EP_SALESORDER, new CRMSalesOrder())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_SALESORDERDETAIL))
          strXml = ((CRMSalesOrderDetail)setWebClient(EP_SALESORDERDETAIL, new CRMSalesOrderDetail())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_CONTRACT))
          strXml = ((CRMContract)setWebClient(EP_CONTRACT, new CRMContract())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_CONTRACTDETAIL))
          strXml = ((CRMContractDetail)setWebClient(EP_CONTRACTDETAIL, new CRMContractDetail())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_QUOTE))
          strXml = ((CRMQuote)setWebClient(EP_QUOTE, new CRMQuote())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_QUOTEDETAIL))
          strXml = ((CRMQuoteDetail)setWebClient(EP_QUOTEDETAIL, new CRMQuoteDetail())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_DISCOUNT))
          strXml = ((CRMDiscount)setWebClient(EP_DISCOUNT, new CRMDiscount())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_DISCOUNTTYPE))
          strXml = ((CRMDiscountType)setWebClient(EP_DISCOUNTTYPE, new CRMDiscountType())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_PRICELEVEL))
          strXml = ((CRMPriceLevel)setWebClient(EP_PRICELEVEL, new CRMPriceLevel())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_PRODUCT))
          strXml = ((CRMProduct)setWebClient(EP_PRODUCT, new CRMProduct())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_PRODUCTPRICELEVEL))
          strXml = ((CRMProductPriceLevel)setWebClient(EP_PRODUCTPRICELEVEL, new CRMProductPriceLevel())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_COMPETITOR))
          strXml = ((CRMCompetitor)setWebClient(EP_COMPETITOR, new CRMCompetitor())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_CUSTOMERADDRESS))
          strXml = ((CRMCustomerAddress)setWebClient(EP_CUSTOMERADDRESS, new CRMCustomerAddress())).Retrieve(m_userAuth, strEntityId, strXmlIn);
        else if (strEntityType.Equals(EN_TYPE_OPPORTUNITYPRODUCT))
          strXml = ((CRMOpportunityProduct)setWebClient(EP_OPPORTUNITYPRODUCT, new CRMOpportunityProduct())).Retrieve(m_userAuth, strEntityId, strXmlIn);
      }
      catch(System.Web.Services.Protocols.SoapException e)
      {
        // The entity type leads the message, so a failure can be traced to the branch that ran.
        m_strExceptionMsg = "Entity:" + strEntityType + ", " + e.Message + " " + (null == e.Detail ? string.Empty : e.Detail.OuterXml) + " Source: " + e.Source;
        bResult = false;
      }
      catch (Exception e)
      {
        m_strExceptionMsg = "ErrorMessage: Entity:" + strEntityType + ", " + e.Message;
        bResult = false;
      }

      // An exception or an unmatched type leaves strXml empty; otherwise the record XML replaces
      // the master file.
      if (strXml.Length == 0)
        bResult = false;
      else
      {
        // The &= keeps a false from the activity or note temp-file write, so the method succeeds
        // only when every write succeeded.
        bResult &= WriteTmpFile(TMPFILEID.MASTERTMPFILE, strXml, true);
      }

    return bResult;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
	  public bool Insert(string strEntityType)
	  {
      string strReturnInsert = string.Empty;
      bool bResult = true;

      // Cleared first so that the check after the service call can tell whether a catch or
      // ReadTmpFile already recorded a reason.
      m_strExceptionMsg = string.Empty;

      if(strEntityType == null || strEntityType.Length == 0)
        return false;

      if (false == IsConnected())
        return false;

      string strIn = string.Empty;
      // The master file must hold the new record's XML; an unreadable file stops the insert before
      // any service call.
      bResult = ReadTmpFile(TMPFILEID.MASTERTMPFILE, ref strIn, true);
      if (!bResult)
      {
        m_strExceptionMsg = "TorleZa::Insert(): Entity " + strEntityType + ", could not read tmp file.";
        return false;
      }

  		// Microsoft bugfix - re-add NTLM cache
      m_bizUser.Credentials = null;									
      m_bizUser.Credentials = m_credentialCache;						    

      try
			{
        if (strEntityType.Equals(EN_TYPE_ACCOUNT))
          strReturnInsert = ((CRMAccount)setWebClient(EP_ACCOUNT, new CRMAccount())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_ACTIVITY))
        {
          string strTmpActivityFileIn = string.Empty;
          // Activity inserts also need the party XML from the activity temp file; if it cannot be
          // read, no call is made and strReturnInsert stays empty.
          if (ReadTmpFile(TMPFILEID.ACTIVITYTMPFILE, ref strTmpActivityFileIn, true))
            strReturnInsert = ((CRMActivity)setWebClient(EP_ACTIVITY, new CRMActivity())).Create(m_userAuth, strIn, strTmpActivityFileIn);
          else
            bResult = false;
        }
        else if (strEntityType.Equals(EN_TYPE_NOTE))
          strReturnInsert = ((CRMNotesManager)setWebClient(EP_NOTE, new CRMNotesManager())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_CONTACT))
          strReturnInsert = ((CRMContact)setWebClient(EP_CONTACT, new CRMContact())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_LEAD))
          strReturnInsert = ((CRMLead)setWebClient(EP_LEAD, new CRMLead())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_OPPORTUNITY))
          strReturnInsert = ((CRMOpportunity)setWebClient(EP_OPPORTUNITY, new CRMOpportunity())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_INVOICE))
          strReturnInsert = ((CRMInvoice)setWebClient(EP_INVOICE, new CRMInvoice())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_INVOICEDETAIL))
          strReturnInsert = ((CRMInvoiceDetail)setWebClient(EP_INVOICEDETAIL, new CRMInvoiceDetail())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_SALESORDER))
          strReturnInsert = ((CRMSalesOrder)setWebClient(EP_SALESORDER, new CRMSalesOrder())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_SALESORDERDETAIL))
          strReturnInsert = ((CRMSalesOrderDetail)setWebClient(EP_SALESORDERDETAIL, new CRMSalesOrderDetail())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_CONTRACT))
          strReturnInsert = ((CRMContract)setWebClient(EP_CONTRACT, new CRMContract())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_CONTRACTDETAIL))
          strReturnInsert = ((CRMContractDetail)setWebClient(EP_CONTRACTDETAIL, new CRMContractDetail())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_QUOTE))
          strReturnInsert = ((CRMQuote)setWebClient(EP_QUOTE, new CRMQuote())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_QUOTEDETAIL))
          strReturnInsert = ((CRMQuoteDetail)setWebClient(EP_QUOTEDETAIL, new CRMQuoteDetail())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_DISCOUNT))
          strReturnInsert = ((CRMDiscount)setWebClient(EP_DISCOUNT, new CRMDiscount())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_DISCOUNTTYPE))
          strReturnInsert = ((CRMDiscountType)setWebClient(EP_DISCOUNTTYPE, new CRMDiscountType())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_PRICELEVEL))
          strReturnInsert = ((CRMPriceLevel)setWebClient(EP_PRICELEVEL, new CRMPriceLevel())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_PRODUCT))
          strReturnInsert = ((CRMProduct)setWebClient(EP_PRODUCT, new CRMProduct())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_PRODUCTPRICELEVEL))
          strReturnInsert = ((CRMProductPriceLevel)setWebClient(EP_PRODUCTPRICELEVEL, new CRMProductPriceLevel())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_COMPETITOR))
          strReturnInsert = ((CRMCompetitor)setWebClient(EP_COMPETITOR, new CRMCompetitor())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_CUSTOMERADDRESS))
          strReturnInsert = ((CRMCustomerAddress)setWebClient(EP_CUSTOMERADDRESS, new CRMCustomerAddress())).Create(m_userAuth, strIn);
        else if (strEntityType.Equals(EN_TYPE_OPPORTUNITYPRODUCT))
          strReturnInsert = ((CRMOpportunityProduct)setWebClient(EP_OPPORTUNITYPRODUCT, new CRMOpportunityProduct())).Create(m_userAuth, strIn);
      }
      catch(System.Web.Services.Protocols.SoapException e)
      {
        m_strExceptionMsg = "ErrorMessage: Entity:" + strEntityType + ", " + e.Message + " " + (null == e.Detail ? string.Empty : e.Detail.OuterXml) + " Source: " + e.Source;
        bResult = false;
      }
      catch (Exception e)
      {
        m_strExceptionMsg = "ErrorMessage: Entity:" + strEntityType + ", " + e.Message;
        bResult = false;
      }

      // Create should return the new record's id, and an empty result means failure. A message
      // from a catch or a file read is kept; a generic one is set only when none exists, which is
      // also what an unmatched entity type produces.
      if (strReturnInsert.Length == 0)
      {
        if (m_strExceptionMsg.Length == 0)
          m_strExceptionMsg = "TorleZa::Insert(): Entity " + strEntityType + ", Create() did not return valid ID.";
        bResult = false;
      }
      else
      {
        // The returned id replaces the input XML in the master file, where the caller reads it.
        bResult = WriteTmpFile(TMPFILEID.MASTERTMPFILE, strReturnInsert, true);
      }

      return bResult;
    }

    //---------------------------------------------------------------------------------
		// NOTE strXml contains full entity model xml, which contains the entityid.
    //---------------------------------------------------------------------------------
    public bool Update(string strEntityType, string strEntityId)
    {
      string strXml = string.Empty;
      bool bResult = true;

      if (strEntityType == null || strEntityType.Length == 0)
        return false;
      if (strEntityId == null || strEntityId.Length == 0)
        return false;

      if (false == IsConnected())
        return false;

      // A failed read of the master file ends the call, with the reader's error text already set
      // by ReadTmpFile.
      bResult = ReadTmpFile(TMPFILEID.MASTERTMPFILE, ref strXml, true);
      if (false == bResult)
        return bResult;

  		// Microsoft bugfix - re-add NTLM cache
      m_bizUser.Credentials = null;									
      m_bizUser.Credentials = m_credentialCache;						    

      try
      {
        // Unlike Read and Insert, an unmatched type here returns false at once through the final
        // else, with no message set.
        if (strEntityType.Equals(EN_TYPE_ACCOUNT))
           ((CRMAccount)setWebClient(EP_ACCOUNT, new CRMAccount())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_ACTIVITY))
        {
          string strXmlActParty = string.Empty;
          // Activity updates also send the party XML from the activity temp file, as saved there
          // by Read or written by the caller.
          if (ReadTmpFile(TMPFILEID.ACTIVITYTMPFILE, ref strXmlActParty, true))
            ((CRMActivity)setWebClient(EP_ACTIVITY, new CRMActivity())).Update(m_userAuth, strEntityId, strXml, strXmlActParty);
          else
          {
            // Appends rather than replaces, so a reason recorded by ReadTmpFile stays in front of
            // this line; a null message concatenates as empty.
            m_strExceptionMsg += "\nCould not read the activity parties input stream";
            return false;
          }
        }
        else if (strEntityType.Equals(EN_TYPE_NOTE))
          ((CRMNotesManager)setWebClient(EP_NOTE, new CRMNotesManager())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_CONTACT))
          ((CRMContact)setWebClient(EP_CONTACT, new CRMContact())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_LEAD))
          ((CRMLead)setWebClient(EP_LEAD, new CRMLead())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_OPPORTUNITY))
          ((CRMOpportunity)setWebClient(EP_OPPORTUNITY, new CRMOpportunity())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_INVOICE))
          ((CRMInvoice)setWebClient(EP_INVOICE, new CRMInvoice())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_INVOICEDETAIL))
          ((CRMInvoiceDetail)setWebClient(EP_INVOICEDETAIL, new CRMInvoiceDetail())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_SALESORDER))
          ((CRMSalesOrder)setWebClient(EP_SALESORDER, new CRMSalesOrder())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_SALESORDERDETAIL))
          ((CRMSalesOrderDetail)setWebClient(EP_SALESORDERDETAIL, new CRMSalesOrderDetail())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_CONTRACT))
          ((CRMContract)setWebClient(EP_CONTRACT, new CRMContract())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_CONTRACTDETAIL))
          ((CRMContractDetail)setWebClient(EP_CONTRACTDETAIL, new CRMContractDetail())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_QUOTE))
          ((CRMQuote)setWebClient(EP_QUOTE, new CRMQuote())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_QUOTEDETAIL))
          ((CRMQuoteDetail)setWebClient(EP_QUOTEDETAIL, new CRMQuoteDetail())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_DISCOUNT))
          ((CRMDiscount)setWebClient(EP_DISCOUNT, new CRMDiscount())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_DISCOUNTTYPE))
          ((CRMDiscountType)setWebClient(EP_DISCOUNTTYPE, new CRMDiscountType())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_PRICELEVEL))
          ((CRMPriceLevel)setWebClient(EP_PRICELEVEL, new CRMPriceLevel())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_PRODUCT))
          ((CRMProduct)setWebClient(EP_PRODUCT, new CRMProduct())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_PRODUCTPRICELEVEL))
          ((CRMProductPriceLevel)setWebClient(EP_PRODUCTPRICELEVEL, new CRMProductPriceLevel())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_COMPETITOR))
          ((CRMCompetitor)setWebClient(EP_COMPETITOR, new CRMCompetitor())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_CUSTOMERADDRESS))
          ((CRMCustomerAddress)setWebClient(EP_CUSTOMERADDRESS, new CRMCustomerAddress())).Update(m_userAuth, strEntityId, strXml);
        else if (strEntityType.Equals(EN_TYPE_OPPORTUNITYPRODUCT))
          ((CRMOpportunityProduct)setWebClient(EP_OPPORTUNITYPRODUCT, new CRMOpportunityProduct())).Update(m_userAuth, strEntityId, strXml);
        else
          return false;
      }
      catch(System.Web.Services.Protocols.SoapException e)
      {
        m_strExceptionMsg = "ErrorMessage: Entity:" + strEntityType + ", " + e.Message + " " + (null == e.Detail ? string.Empty : e.Detail.OuterXml) + " Source: " + e.Source;
        return false;
      }
      catch (Exception e)
      {
        m_strExceptionMsg = "ErrorMessage: Entity:" + strEntityType + ", " + e.Message;
        return false;
      }

      // Update writes nothing back; the master temp file keeps the XML that was sent.
      return true;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public bool Delete(string strEntityType, string strEntityId)
    {
      // Delete uses no temp file; the type and id arguments are all the service call needs.
      if (strEntityType == null || strEntityType.Length == 0)
        return false;
      if (strEntityId == null || strEntityId.Length == 0)
        return false;

      if (false == IsConnected())
        return false;

  		// Microsoft bugfix - re-add NTLM cache
      m_bizUser.Credentials = null;									
      m_bizUser.Credentials = m_credentialCache;						    

      try
      {
        // Same dispatch order as Update. An unmatched type returns false with no message, and any
        // exception becomes a false return with the entity type in the message.
        if (strEntityType.Equals(EN_TYPE_ACCOUNT))
          ((CRMAccount)setWebClient(EP_ACCOUNT, new CRMAccount())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_ACTIVITY))
          ((CRMActivity)setWebClient(EP_ACTIVITY, new CRMActivity())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_NOTE))
          ((CRMNotesManager)setWebClient(EP_NOTE, new CRMNotesManager())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_CONTACT))
          ((CRMContact)setWebClient(EP_CONTACT, new CRMContact())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_LEAD))
          ((CRMLead)setWebClient(EP_LEAD, new CRMLead())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_OPPORTUNITY))
          ((CRMOpportunity)setWebClient(EP_OPPORTUNITY, new CRMOpportunity())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_INVOICE))
          ((CRMInvoice)setWebClient(EP_INVOICE, new CRMInvoice())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_INVOICEDETAIL))
          ((CRMInvoiceDetail)setWebClient(EP_INVOICEDETAIL, new CRMInvoiceDetail())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_SALESORDER))
          ((CRMSalesOrder)setWebClient(EP_SALESORDER, new CRMSalesOrder())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_SALESORDERDETAIL))
          ((CRMSalesOrderDetail)setWebClient(EP_SALESORDERDETAIL, new CRMSalesOrderDetail())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_CONTRACT))
          ((CRMContract)setWebClient(EP_CONTRACT, new CRMContract())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_CONTRACTDETAIL))
          ((CRMContractDetail)setWebClient(EP_CONTRACTDETAIL, new CRMContractDetail())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_QUOTE))
          ((CRMQuote)setWebClient(EP_QUOTE, new CRMQuote())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_QUOTEDETAIL))
          ((CRMQuoteDetail)setWebClient(EP_QUOTEDETAIL, new CRMQuoteDetail())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_DISCOUNT))
          ((CRMDiscount)setWebClient(EP_DISCOUNT, new CRMDiscount())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_DISCOUNTTYPE))
          ((CRMDiscountType)setWebClient(EP_DISCOUNTTYPE, new CRMDiscountType())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_PRICELEVEL))
          ((CRMPriceLevel)setWebClient(EP_PRICELEVEL, new CRMPriceLevel())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_PRODUCT))
          ((CRMProduct)setWebClient(EP_PRODUCT, new CRMProduct())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_PRODUCTPRICELEVEL))
          ((CRMProductPriceLevel)setWebClient(EP_PRODUCTPRICELEVEL, new CRMProductPriceLevel())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_COMPETITOR))
          ((CRMCompetitor)setWebClient(EP_COMPETITOR, new CRMCompetitor())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_CUSTOMERADDRESS))
          ((CRMCustomerAddress)setWebClient(EP_CUSTOMERADDRESS, new CRMCustomerAddress())).Delete(m_userAuth, strEntityId);
        else if (strEntityType.Equals(EN_TYPE_OPPORTUNITYPRODUCT))
          ((CRMOpportunityProduct)setWebClient(EP_OPPORTUNITYPRODUCT, new CRMOpportunityProduct())).Delete(m_userAuth, strEntityId);
        else
          return false;
      }
      catch(System.Web.Services.Protocols.SoapException e)
      {
        m_strExceptionMsg = "ErrorMessage: Entity:" + strEntityType + ", " + e.Message + " " + (null == e.Detail ? string.Empty : e.Detail.OuterXml) + " Source: " + e.Source;
        return false;
      }
      catch (Exception e)
      {
        m_strExceptionMsg = "ErrorMessage: Entity:" + strEntityType + ", " + e.Message;
        return false;
      }
      return true;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    private bool RetrieveEntityXML(int nObjectType, ref string strXml)
    {
      // Numeric overload called by the string overload; it requires a successful connection test
      // and catches every exception, putting the object type code into the error text.
      if(false == IsConnected())
        return false;

      try
      {
        // The customization proxy receives the shared credential cache from setWebClient and
        // returns the schema XML for the given object type code.
        strXml = ((CRMCustomization)setWebClient(EP_CUSTOMIZATION, new CRMCustomization())).RetrieveEntityXml(m_userAuth, nObjectType);
      }
      catch(Exception e)
      {
        m_strExceptionMsg = "CRMCustomization.RetrieveEntityXML(" + nObjectType + ") failed. ErrorMessage: " + e.Message;
        return false;
      }
      return true;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public bool RetrieveEntityXML(string strEntityName)
    {
      if (false == IsConnected())
        return false;

      int nType = -1;
      // Linear scan with no index bound, which relies on the empty-name entry at the end of the
      // table to stop. Names compare ignoring case, so 'Quote' and 'quote' both yield 1084, and
      // 'invoicedetail' matches 'invoiceDetail'.
      for (int i=0; true; i++)
      {
        if (0 == m_NameToValueMap[i].name.Length)
          break;
        if (0 == string.Compare(strEntityName, m_NameToValueMap[i].name, true))
        {
          nType = m_NameToValueMap[i].id;
          break;
        }
      }

      bool bResult = true;
      string strXml = string.Empty;

      // Every code in the table other than the stop marker's -1 is positive, so this test rejects
      // only an unmatched name. A null name compares unequal to each entry, reaches the marker,
      // and is reported as unsupported.
      if (nType > 0)
      {
        if (RetrieveEntityXML(nType, ref strXml))
        {
          // The schema XML replaces whatever the master file held.
          bResult = WriteTmpFile(TMPFILEID.MASTERTMPFILE, strXml, true);
        }
        else
          bResult = false;
      }
      else
      {
        m_strExceptionMsg = "Entity type '" + strEntityName + "' is not supported.";
        bResult = false;
      }


      return bResult;
    }
    #endregion

    #region Private methods
    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    private bool OpenTmpFileForRead(TMPFILEID nFileNo)
    {
      // The two-part test amounts to checking the slot for nFileNo. An open reader is reused
      // without rewinding, but ReadTmpFile is always called with bCloseFile true in this class, so
      // each read here opens the file afresh.
      if (((nFileNo == TMPFILEID.MASTERTMPFILE) && (null != m_strmReader[(int)TMPFILEID.MASTERTMPFILE]))
      ||  ((nFileNo == TMPFILEID.ACTIVITYTMPFILE) && (null != m_strmReader[(int)TMPFILEID.ACTIVITYTMPFILE])))
        return true;
      try
      {
        // Opens the path stored for this slot; a missing file or bad path throws, and the message
        // is kept for GetErrorMessage.
        m_strmReader[(int)nFileNo] = new StreamReader ( m_strTmpFile[(int)nFileNo] );
      }
      catch(Exception e)
      {
        m_strExceptionMsg = e.Message;
        return false;
      }
      return true;
		}


    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
		private bool OpenTmpFileForWrite(TMPFILEID nFileNo)
    {
      if (((nFileNo == TMPFILEID.MASTERTMPFILE) && (null != m_strmWriter[(int)TMPFILEID.MASTERTMPFILE]))
      ||  ((nFileNo == TMPFILEID.ACTIVITYTMPFILE) && (null != m_strmWriter[(int)TMPFILEID.ACTIVITYTMPFILE])))
        return true;
      try
      {
        // A StreamWriter on a path creates the file or truncates an existing one, so each fresh
        // open replaces the previous content rather than appending to it.
        m_strmWriter[(int)nFileNo] = new StreamWriter( m_strTmpFile[(int)nFileNo] );
      }
      catch(Exception e)
      {
        m_strExceptionMsg = e.Message;
        return false;
      }
      return true;
		}

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    private bool CloseTmpFile(TMPFILEID nFileNo)
    {
      // Closes both the reader and the writer of the slot. Closing the writer flushes buffered
      // text to disk, so a write is visible to the reading side only after this runs; nulling the
      // entries makes the next open create a new stream.
      try
      {
        if (null != m_strmReader[(int)nFileNo])
        {
          m_strmReader[(int)nFileNo].Close();
          m_strmReader[(int)nFileNo] = null;
        }
        if (null != m_strmWriter[(int)nFileNo])
        {
          m_strmWriter[(int)nFileNo].Close();
          m_strmWriter[(int)nFileNo] = null;
        }
      }
      catch(Exception e)
      {
        m_strExceptionMsg = e.Message;
        return false;
      }
      return true;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    private bool ReadTmpFile(TMPFILEID nFileNo, ref string strReturn, bool bCloseFile)
    {
      bool bResult = true;

      if (false == OpenTmpFileForRead(nFileNo))
        return false;

      try
      {
        // ReadToEnd returns the rest of the file; an empty file yields an empty string and still
        // counts as success.
        strReturn = m_strmReader[(int)nFileNo].ReadToEnd();
      }
      catch(Exception e)
      {
        m_strExceptionMsg = e.Message;
        bResult = false;
      }

      // Closing happens even after a failed read, so a broken stream is not reused; every caller
      // in this class passes true.
      if(bCloseFile)
        CloseTmpFile(nFileNo);

      return bResult;			        
    }
    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    private bool WriteTmpFile(TMPFILEID nFileNo, string strInput , bool bCloseFile)
    {
      bool bResult = true;

      if (false == OpenTmpFileForWrite(nFileNo))
        return false;

      try
      {
        // The text is written exactly as given, with no terminator or XML wrapping added.
        m_strmWriter[(int)nFileNo].Write(strInput);
      }
      catch(Exception e)
      {
        m_strExceptionMsg = e.Message;
        bResult = false;
      }

      // Every caller passes true, so each write is flushed and closed at once and the next write
      // starts the file over.
      if(bCloseFile)
        CloseTmpFile(nFileNo);

      return bResult;
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    private bool IsConnected()
    {
      // Connection state depends only on the stored WhoAmI result; no server call is made here.
      if (null == m_userAuth)
      {
        m_strExceptionMsg = "CRM server connection information is not valid.";
        return false;
      }
      return true;
    }


    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    private void WriteErrorString(string msg)
    {
      // msg is inserted without escaping, so any markup it holds becomes part of the XML; the
      // result overwrites the master temp file and the write's outcome is discarded.
      string strXml = "<error><msg>";
      strXml += msg;
      strXml += "</msg></error>";

      WriteTmpFile(TMPFILEID.MASTERTMPFILE, strXml, true);
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    private System.Web.Services.Protocols.WebClientProtocol setWebClient(string endpoint, System.Web.Services.Protocols.WebClientProtocol client)
    {
      client.Credentials = m_credentialCache;
      client.Url = m_strServer + endpoint;
      return client;
    }
    #endregion
  }
}
