using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Microsoft.Crm.Platform.Proxy;
using Xunit;

namespace BriviLor.Tests
{
  //---------------------------------------------------------------------------------
  // The stand-in CRM server, started once on a free loopback port.
  //---------------------------------------------------------------------------------
  public class ServerFixture
  {
    public readonly string m_strServer = "localhost:" + FreePort();

    public ServerFixture()
    {
      new CrmServer.Server().Start("http://" + m_strServer + "/");
    }

    public static int FreePort()
    {
      // Port 0 lets the system pick an unused port. The listener is stopped at once so the server
      // can bind that port.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return nPort;
    }
  }

  //---------------------------------------------------------------------------------
  // Each job as a COM caller does it: XML in and out through the master and activity files.
  //---------------------------------------------------------------------------------
  public class QuariTroCrmComObjImplTests : IClassFixture<ServerFixture>, IDisposable
  {
    private ServerFixture m_server;
    private QuariTroCrmComObjImpl m_crm = new QuariTroCrmComObjImpl();
    /// <summary>
    /// GetTempFileName creates each file empty, so every test starts with files that already exist.
    /// </summary>
    private string m_strMasterFile = Path.GetTempFileName();
    private string m_strActivityFile = Path.GetTempFileName();

    public QuariTroCrmComObjImplTests(ServerFixture server)
    {
      m_server = server;
    }

    public void Dispose()
    {
      File.Delete(m_strMasterFile);
      File.Delete(m_strActivityFile);
    }

    /// <summary>
    /// The master file is both the input of each call and the place its result appears. Tests set
    /// it before a call and read it after.
    /// </summary>
    private string Master
    {
      get { return File.ReadAllText(m_strMasterFile); }
      set { File.WriteAllText(m_strMasterFile, value); }
    }

    private bool Connect(string strServer)
    {
      // The user name carries a domain prefix, which the component stores apart from the user, as
      // the first test checks.
      return m_crm.SetConnectionInfo(strServer, @"CORP\jdoe", "secret", m_strMasterFile, m_strActivityFile);
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    [Fact]
    public void SetConnectionInfo_CompletesServerUrlAndSplitsDomain()
    {
      Assert.True(Connect(m_server.m_strServer));
      // GetConnectionInfo writes the stored settings into the master file, which is parsed below.
      Assert.True(m_crm.GetConnectionInfo());

      XElement info = XElement.Parse(Master);
      Assert.Equal("http://" + m_server.m_strServer + "/", (string)info.Element("server"));
      Assert.Equal("jdoe", (string)info.Element("user"));
      Assert.Equal("CORP", (string)info.Element("domain"));
    }

    [Fact]
    public void SetConnectionInfo_FailsWhereNothingListens()
    {
      // A port freed a moment ago has no listener, so connecting fails and leaves an error
      // message.
      Assert.False(Connect("localhost:" + ServerFixture.FreePort()));
      Assert.NotEmpty(m_crm.GetErrorMessage());
    }

    [Fact]
    public void CallsBeforeConnecting_ReturnFalse()
    {
      string strUserId = null, strUserType = null;
      // Without a connection, GetUserInfo still succeeds but gives an empty user id, while Read
      // fails with a connection-information message.
      Assert.True(m_crm.GetUserInfo(ref strUserId, ref strUserType));
      Assert.Equal(string.Empty, strUserId);

      Assert.False(m_crm.Read("account", "{00000000-0000-0000-0000-000000000000}"));
      Assert.Contains("connection information is not valid", m_crm.GetErrorMessage());
    }

    [Fact]
    public void GetUserInfo_GivesWhoAmIsUser()
    {
      Connect(m_server.m_strServer);
      // A direct proxy asks the server for its single user id, which the component must report
      // back unchanged.
      BizUser bizUser = new BizUser { Url = "http://" + m_server.m_strServer + "/BizUser.srf" };

      string strUserId = null, strUserType = null;
      Assert.True(m_crm.GetUserInfo(ref strUserId, ref strUserType));
      Assert.Equal(bizUser.WhoAmI().UserId, strUserId);
      // "8" matches the server's type table, where code 8 is "user".
      Assert.Equal("8", strUserType);
    }

    [Fact]
    public void GetEntities_WritesTheSupportedNames()
    {
      Connect(m_server.m_strServer);
      Assert.True(m_crm.GetEntities());

      string[] names = XElement.Parse(Master).Elements("entity").Select(e => e.Value).ToArray();
      // Twenty-two names, the same count as the server's entity endpoints.
      Assert.Equal(22, names.Length);
      Assert.Equal("account", names.First());
      Assert.Equal("opportunityproduct", names.Last());
    }

    [Fact]
    public void InsertReadUpdateDelete_AnAccount()
    {
      Connect(m_server.m_strServer);
      Master = "<account><name>Contoso</name><telephone1>555-0100</telephone1></account>";
      Assert.True(m_crm.Insert("account"));
      // The id is the same string the server stores as accountid, as the Read below confirms.
      string strId = Master;

      // An empty master file asks Read for every column, so telephone1 and accountid both come
      // back.
      Master = string.Empty;
      Assert.True(m_crm.Read("account", strId));
      XElement account = XElement.Parse(Master);
      Assert.Equal(strId, (string)account.Element("accountid"));
      Assert.Equal("555-0100", (string)account.Element("telephone1"));

      // With a column set, the server keeps only the listed columns plus the id column, so
      // telephone1 drops out.
      Master = "<columnset><column>name</column></columnset>";
      Assert.True(m_crm.Read("account", strId));
      account = XElement.Parse(Master);
      Assert.Equal("Contoso", (string)account.Element("name"));
      Assert.Null(account.Element("telephone1"));

      // Update sends only the changed element. The server replaces name in place and keeps the
      // other columns.
      Master = "<account><name>Fabrikam</name></account>";
      Assert.True(m_crm.Update("account", strId));
      Master = string.Empty;
      Assert.True(m_crm.Read("account", strId));
      Assert.Equal("Fabrikam", (string)XElement.Parse(Master).Element("name"));

      Assert.True(m_crm.Delete("account", strId));
      Master = string.Empty;
      // Read on the deleted id fails, and the server's fault text reaches GetErrorMessage.
      Assert.False(m_crm.Read("account", strId));
      Assert.Contains("No record with id " + strId, m_crm.GetErrorMessage());
    }

    [Fact]
    public void UnsupportedTypeOrEmptyId_ReturnFalse()
    {
      Connect(m_server.m_strServer);
      Master = "<widget><name>Gear</name></widget>";
      // "widget" has no endpoint, so Insert yields no id, and Update and Delete fail for the same
      // type. Read fails on an empty id even for a known type.
      Assert.False(m_crm.Insert("widget"));
      Assert.Contains("did not return valid ID", m_crm.GetErrorMessage());

      Assert.False(m_crm.Update("widget", "{00000000-0000-0000-0000-000000000000}"));
      Assert.False(m_crm.Delete("widget", "{00000000-0000-0000-0000-000000000000}"));
      Assert.False(m_crm.Read("account", string.Empty));
    }

    [Fact]
    public void Activity_KeepsItsPartiesInTheActivityFile()
    {
      Connect(m_server.m_strServer);
      Master = "<activity><subject>Call back</subject></activity>";
      // The activity file carries the parties XML into Insert and Update, and Read writes the
      // stored parties back to it.
      File.WriteAllText(m_strActivityFile, "<activityparties><activityparty><partyid>A</partyid></activityparty></activityparties>");
      Assert.True(m_crm.Insert("activity"));
      string strId = Master;

      Master = "<activity><subject>Called</subject></activity>";
      File.WriteAllText(m_strActivityFile, "<activityparties><activityparty><partyid>B</partyid></activityparty></activityparties>");
      Assert.True(m_crm.Update("activity", strId));

      // The file is emptied first, so party B found after Read can only have come from the server,
      // which shows that Update replaced A.
      File.WriteAllText(m_strActivityFile, string.Empty);
      Assert.True(m_crm.Read("activity", strId));
      Assert.Equal("Called", (string)XElement.Parse(Master).Element("subject"));
      Assert.Contains("<partyid>B</partyid>", File.ReadAllText(m_strActivityFile));
    }

    [Fact]
    public void ReadMultiAndFetch_ReturnTheMatchingRecords()
    {
      Connect(m_server.m_strServer);
      foreach (string strSubject in new[] { "Alpha one", "Alpha two", "Beta" })
      {
        Master = "<lead><subject>" + strSubject + "</subject></lead>";
        Assert.True(m_crm.Insert("lead"));
      }

      // 'alpha%' matches "Alpha one" and "Alpha two" because 'like' ignores case, and it skips
      // "Beta". With one record per page, page 1 reports morerecords 1 (2 > 1*1) and page 2
      // reports 0 (2 > 2*1 is false).
      string strQuery = "<all-attributes/><filter><condition attribute='subject' operator='like' value='alpha%'/></filter>";
      Assert.True(m_crm.ReadMulti("lead", 1, 1, strQuery));
      XElement page1 = XElement.Parse(Master);
      Assert.True(m_crm.ReadMulti("lead", 1, 2, strQuery));
      XElement page2 = XElement.Parse(Master);
      Assert.Equal("1", (string)page1.Attribute("morerecords"));
      Assert.Equal("0", (string)page2.Attribute("morerecords"));
      string[] subjects = page1.Elements("result").Concat(page2.Elements("result")).Select(r => (string)r.Element("subject")).ToArray();
      // With no order clause, results follow the server's dictionary order, so the subjects are
      // sorted before comparing.
      Assert.Equal(new[] { "Alpha one", "Alpha two" }, subjects.OrderBy(s => s));

      Master = "<fetch mapping='logical'><entity name='lead'><attribute name='subject'/>"
             + "<filter><condition attribute='subject' operator='eq' value='Beta'/></filter></entity></fetch>";
      // Fetch sends the whole FetchXML from the master file. Only the requested subject attribute
      // comes back, so the single result holds one element.
      Assert.True(m_crm.Fetch());
      XElement result = XElement.Parse(Master).Elements("result").Single();
      Assert.Equal("<result><subject>Beta</subject></result>", result.ToString(SaveOptions.DisableFormatting));
    }

    [Fact]
    public void RetrieveEntityXML_WritesSchemaOfSupportedNamesOnly()
    {
      Connect(m_server.m_strServer);
      // The upper-case name still resolves to type code 1, and the schema lists accountid even if
      // no account held it.
      Assert.True(m_crm.RetrieveEntityXML("ACCOUNT"));
      XElement entity = XElement.Parse(Master);
      Assert.Equal("1", (string)entity.Attribute("objecttypecode"));
      Assert.Contains("accountid", entity.Elements("attribute").Select(a => (string)a.Attribute("name")));

      // A name outside the supported set fails with an "is not supported" message.
      Assert.False(m_crm.RetrieveEntityXML("widget"));
      Assert.Contains("is not supported", m_crm.GetErrorMessage());
    }
  }
}
