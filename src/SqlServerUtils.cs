/*
 * A COM class registered as SmoCOM.SqlServerUtils that forwards calls for connecting, listing
 * databases, scripting a database or an MDF file, and reading error, version and debug text. Every
 * member looks up the plugin through PluginLoader.Plugin() and calls it. As a result, all
 * instances of this class and of SqlServerList share one plugin object and whatever state it
 * holds. Only ConnectDB changes its arguments on the way through, and only GetDebugInfo adds text
 * of its own. Because of ClassInterfaceType.None, clients reach it only through _SqlServerUtils.
 */
using System;
using System.Runtime.InteropServices;
using Calsavio.SqlMatcher.Interfaces;

namespace SmoCOM
{
    [ClassInterface(ClassInterfaceType.None), Guid("386ABDF7-732A-406a-BD82-E2F07F2F176A"), ProgId("SmoCOM.SqlServerUtils")]
    public class SqlServerUtils : _SqlServerUtils
    {
        public SqlServerUtils()
        {
        }

        #region _SqlServerUtils Members

        public bool ConnectDB(string serverName, string loginParam, string passwordParam)
        {
            // Login and password go through DelphiComUtils.DecodeStringParam before reaching the
            // plugin, while serverName is passed as received.
            return PluginLoader.Plugin().ConnectDB(serverName, DelphiComUtils.DecodeStringParam(loginParam), DelphiComUtils.DecodeStringParam(passwordParam));
        }

        public string VersionString()
        {
            return PluginLoader.Plugin().GetVersionString();
        }

        public void GetDatabaseList()
        {
            PluginLoader.Plugin().GetDatabaseList();
        }

        public int DatabaseListCount()
        {
            return PluginLoader.Plugin().GetDatabaseListCount();
        }

        public string DatabaseListItem(int index)
        {
            return PluginLoader.Plugin().GetDatabaseListItem(index);
        }

        public bool ScriptFromMDF(string serverInstance, string databaseFilePath, string scriptFilePath, string batchSeparator, bool CopyDefaults,
                bool CopyRules, bool CopyStoredProcedures, bool CopyTables, bool CopyTriggers, bool CopyUDDTs, bool CopyViews,
                bool CopyFunctions, bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible, bool outputUnicode)
        {
            // Arguments are forwarded in the order received; since almost all are bool, swapping
            // two positions here would still compile and silently change which option is set.
            return PluginLoader.Plugin().ScriptFromMDF(serverInstance, databaseFilePath, scriptFilePath, batchSeparator, CopyDefaults, CopyRules,
                CopyStoredProcedures, CopyTables, CopyTriggers, CopyUDDTs, CopyViews, CopyFunctions, CopyExtendedProps, SchemaQualify, SQL2000Compatible,
                outputUnicode);
        }

        public bool ScriptDatabase(string databaseName, string scriptFilePath, string batchSeparator, bool CopyDefaults, bool CopyRules,
                bool CopyStoredProcedures, bool CopyTables, bool CopyTriggers, bool CopyUDDTs, bool CopyViews, bool CopyFunctions, bool CopyExtendedProps,
                bool SchemaQualify, bool SQL2000Compatible, bool outputUnicode)
        {
            return PluginLoader.Plugin().ScriptDatabase(databaseName, scriptFilePath, batchSeparator, CopyDefaults, CopyRules,
                CopyStoredProcedures, CopyTables, CopyTriggers, CopyUDDTs, CopyViews, CopyFunctions, CopyExtendedProps, SchemaQualify, SQL2000Compatible,
                outputUnicode);
        }

        public string GetConnectionStringExceptionText()
        {
            return PluginLoader.Plugin().GetConnectionExceptionText();
        }

        public string GetConnectionInnerExceptionText()
        {
            return PluginLoader.Plugin().GetConnectionInnerExceptionText();
        }

        public string GetFullExceptionText()
        {
            // Returns whatever the shared plugin last stored, regardless of which instance made
            // the failing call; ClearExceptionText resets it.
            return PluginLoader.Plugin().ErrorMessage;
        }

        public string GetInnerExceptionText()
        {
            return PluginLoader.Plugin().InnerErrorMessage;
        }

        public string GetVersionFromVersionText(string versionText)
        {
            return PluginLoader.Plugin().GetVersionFromVersionText(versionText);
        }

        public string GetCompatVersionsText(string sqlVersionsText)
        {
            return PluginLoader.Plugin().GetCompatVersionsText(sqlVersionsText);
        }

        public string GetClientLibraryVersion()
        {
            return PluginLoader.Plugin().GetClientLibraryVersion();
        }

        public void ClearExceptionText()
        {
            PluginLoader.Plugin().ClearErrorMessage();
        }

        public string GetDebugInfo()
        {
            // The bracketed plugin list makes PluginLoader rescan the folder and construct new
            // plugin instances on every call.
            return PluginLoader.Plugin().DebugMessage + " [" + getPluginListForDebugInfo() + "]";
        }

        public string GetThisLibVersionInfo()
        {
            return PluginLoader.Plugin().GetThisLibVersionInfo();
        }

        public void DisconnectDB()
        {
            PluginLoader.Plugin().DisconnectDB();
        }

        public void SetLoginSecure(bool loginSecureValue)
        {
            PluginLoader.Plugin().SetLoginSecure(loginSecureValue);
        }

        public void SetLoginTimeout(int loginTimeoutValue)
        {
            PluginLoader.Plugin().SetLoginTimeout(loginTimeoutValue);
        }

        /// <summary>
        /// Builds "Plugins Available: " followed by TypeName=Description pairs in descending
        /// Sequence order; plugins A and B give "Plugins Available: A=descA, B=descB", and no
        /// plugins give just the prefix.
        /// </summary>
        private string getPluginListForDebugInfo()
        {
            System.Collections.Generic.List<ISqlMatcherPlugin> plugs = PluginLoader.GetPluginList();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The separator goes before every entry but the first, so the text has no trailing
            // comma.
            bool firstParam = true;
            foreach (ISqlMatcherPlugin plugin in plugs)
            {
                if (firstParam)
                    firstParam = false;
                else
                    sb.Append(", ");
                // Because the left operand is already a string, the char '=' is appended as text
                // rather than added as a number.
                sb.Append(plugin.GetType().Name + '=' + plugin.Description);
            }
            return "Plugins Available: " + sb.ToString();
        }

        #endregion
    }
}
