namespace BriviLor
{
	using System;

	/// <summary>
	/// Interface for COM object wrapper for CRM Web Services.   Permits COM objects to access CRM data via web services.
	/// Note that the GUIDs declared here need to also be declared in any application that consumes this web service wrapper.
	/// </summary>
	[System.Runtime.InteropServices.GuidAttribute("9A4F637C-F9BD-45c1-BB1A-88E7C3FA249A")] 
	public interface TelreNex_IF
	{
        /// <summary>
        /// Sets connection with CRM server
        /// </summary>
        /// <param name="strServer">Name of CRM server</param>
        /// <param name="strUser">CRM user ID</param>
        /// <param name="strPassword">CRM Password</param>
        /// <param name="strTmpFileMaster">Master temporary file</param>
        /// <param name="strTmpFileActivity">Activity temporary file</param>
        /// <returns>True if connection is good</returns>
		bool SetConnectionInfo (string strServer, string strUser, string strPassword, string strTmpFileMaster, string strTmpFileActivity);

        /// <summary>
        /// Get connection info
        /// </summary>
        /// <returns>True is connection is good</returns>
		bool GetConnectionInfo();

        /// <summary>
        /// Get the logged on user ID and type
        /// </summary>
        /// <param name="strUserID">CRM User ID</param>
        /// <param name="strUserType">CRM User Type (systemuser or Employee)</param>
        /// <returns>TRUE if successful</returns>
		bool GetUserInfo (ref string strUserID, ref string strUserType);

        /// <summary>
        /// Get the list of all CRM entity names
        /// </summary>
        /// <returns>True if success</returns>
		bool GetEntities();

        /// <summary>
        /// Retrieves the last error message
        /// </summary>
        /// <returns>String error</returns>
		string GetErrorMessage();

        /// <summary>
        /// Retrieves XML String resulting from multiple read request (ex. all users, all contacts, etc)
        /// </summary>
        /// <returns>True if Fetch succeeded</returns>
		bool Fetch();

        /// <summary>
        /// Retrieves XML for a CRM multiple index query request
        /// </summary>
        /// <param name="strEntityType">Entity type of query (ex. systemuser)</param>
        /// <param name="nRecordsPerPage">Count of records to retrieve</param>
        /// <param name="nPageNumber">Starting page</param>
        /// <param name="strQueryParms">String query parameter   "[columnname]=[value] and [columnname] like '%[value]%'</param>
        /// <returns>True if retrieve succeeded</returns>
		bool ReadMulti(string strEntityType, int nRecordsPerPage, int nPageNumber, string strQueryParms);

        /// <summary>
        /// Retuens XML for a read request
        /// </summary>
        /// <param name="strType">Entity type to read (ex. systemuser)</param>
        /// <param name="strEntityID">CRM Entity ID to retieve (ex. GUID as string)</param>
        /// <returns>True if read succeeded</returns>
		bool Read(string strType, string strEntityID);

        /// <summary>
        /// Adds new entity record in CRM
        /// </summary>
        /// <param name="strType">Entity type to insert</param>
        /// <returns>True if insert succeeded</returns>
		bool Insert(string strType);

        /// <summary>
        /// Update a CRM entity
        /// </summary>
        /// <param name="strType">Entity type (systemuser, account, systemuser_ldap..)</param>
        /// <param name="strEntityID">GUID of entity being updated (string)</param>
        /// <returns>True if update succeeded</returns>
		bool Update(string strType, string strEntityID);

        /// <summary>
        /// Delete a CRM entity
        /// </summary>
        /// <param name="strType">CRM entity type (contact, account, systemuser, locallabel_systemuser)</param>
        /// <param name="strEntityId">String GUID of entity to be deleted</param>
        /// <returns>True if delete is successful</returns>
		bool Delete(string strType, string strEntityId);

        /// <summary>
        /// Gets the XML schema for this entity
        /// </summary>
        /// <param name="strEntityName">entity name to get schema for</param>
        /// <returns>True if successful</returns>
		bool RetrieveEntityXML(string strEntityName);
	}
}
