// Plays a COM caller of QuariTroCrmComObjImpl: XML goes in and comes back through the master file.
using System;
using System.IO;
using BriviLor;

namespace Example
{
  /// <summary>
  /// Shows the master file on success and the component's error message on failure, so each call's
  /// outcome is printed.
  /// </summary>
  public class Example
  {
    /// <summary>
    /// One component serves every call, and SetConnectionInfo has to come first. The tests show
    /// that Read fails when it is called before a connection is set.
    /// </summary>
    static TelreNex_IF m_crm = new QuariTroCrmComObjImpl();
    static string m_strMasterFile = Path.Combine(Path.GetTempPath(), "crm_master.xml");

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    static void Show(string strCall, bool bResult)
    {
      Console.WriteLine(strCall + ": " + bResult);
      // When a call succeeds, the master file holds its output. When it fails, the master file may
      // hold stale input, so the last error is printed instead.
      Console.WriteLine("  " + (bResult ? File.ReadAllText(m_strMasterFile) : m_crm.GetErrorMessage()));
    }

    //---------------------------------------------------------------------------------
    //---------------------------------------------------------------------------------
    public static void Main(string[] args)
    {
      string strServer = args.Length > 0 ? args[0] : "http://localhost:5555/";
      string strActivityFile = Path.Combine(Path.GetTempPath(), "crm_activity.xml");

      Console.WriteLine("SetConnectionInfo: " + m_crm.SetConnectionInfo(strServer, @"CORP\user", "secret", m_strMasterFile, strActivityFile));

      File.WriteAllText(m_strMasterFile, "<account><name>Contoso Ltd</name><telephone1>555-0100</telephone1></account>");
      Show("Insert", m_crm.Insert("account"));
      // After a successful Insert, the master file holds the new record's id in place of the XML
      // written before the call.
      string strId = File.ReadAllText(m_strMasterFile);

      // Read takes the master file as a column set. Emptying it asks for every column instead of
      // reusing the id text as input.
      File.WriteAllText(m_strMasterFile, string.Empty);
      Show("Read", m_crm.Read("account", strId));
      // Asks for up to ten accounts on page one, with no extra query.
      Show("ReadMulti", m_crm.ReadMulti("account", 10, 1, null));
      Show("Delete", m_crm.Delete("account", strId));

      File.WriteAllText(m_strMasterFile, string.Empty);
      // The record is gone, so this prints false along with the server's "No record with id"
      // message.
      Show("Read after Delete", m_crm.Read("account", strId));
    }
  }
}
