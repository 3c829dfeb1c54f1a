/*
 * Declares the work a database-scripting plugin does for its host: set login options, connect,
 * list databases and reachable servers, script a database or a detached database file, and turn
 * version text into version numbers and compatibility levels. ConnectDB has to succeed before the
 * version and database calls. GetDatabaseList or RefreshSqlServerList has to run before the Count
 * and Item reads that go with it.
 */
using System;

namespace Calsavio.SqlMatcher.Interfaces
{
    /// <summary>
    /// The work that SqlServerUtils and SqlServerList hand to the active plugin.
    /// </summary>
    public interface IDatabaseScripterPlugin
    {
        string ErrorMessage { get; }
        string InnerErrorMessage { get; }
        string DebugMessage { get; }

        bool IsSmoAvailable();
        void SetLoginSecure(bool loginSecureValue);
        void SetLoginTimeout(int loginTimeoutValue);
        /// <summary>
        /// Reports failure by returning false rather than throwing; the two GetConnection…Text
        /// methods then give the reason.
        /// </summary>
        bool ConnectDB(string serverName, string login, string password);
        void DisconnectDB();
        string GetConnectionExceptionText();
        string GetConnectionInnerExceptionText();
        string GetVersionString();
        void GetDatabaseList();
        int GetDatabaseListCount();
        string GetDatabaseListItem(int index);

        bool ScriptDatabase(string databaseName, string scriptFilePath, string batchSeparator, bool CopyDefaults, bool CopyRules,
            bool CopyStoredProcedures, bool CopyTables, bool CopyTriggers, bool CopyUDDTs, bool CopyViews, bool CopyFunctions,
            bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible, bool outputUnicode);

        /// <summary>
        /// Unlike ScriptDatabase, takes its own server instance, so it does not need an earlier
        /// ConnectDB.
        /// </summary>
        bool ScriptFromMDF(string serverInstance, string databaseFilePath, string scriptFilePath, string batchSeparator, bool CopyDefaults,
            bool CopyRules, bool CopyStoredProcedures, bool CopyTables, bool CopyTriggers, bool CopyUDDTs, bool CopyViews,
            bool CopyFunctions, bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible, bool outputUnicode);

        void RefreshSqlServerList();
        int GetSqlServerListCount();
        string GetSqlServerItem(int index);
        void ClearErrorMessage();

        string GetVersionFromVersionText(string versionText);
        string GetCompatVersionsText(string sqlVersionsText);
        string GetClientLibraryVersion();
        string GetThisLibVersionInfo();
    }
}
