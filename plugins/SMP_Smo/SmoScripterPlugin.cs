/*
 * Implements the database-scripting plugin on SMO: Initialize sets Active from whether the SMO
 * assembly loads, and the other calls connect to a server, list its databases or the servers in
 * reach, and write a database's schema to a file as batches. ConnectDB keeps one Server in
 * _server, which GetVersionString, GetDatabaseList and ScriptDatabase all use, so ConnectDB must
 * succeed first. ScriptFromMDF swaps in a connection of its own for one call and restores _server
 * afterwards. Connection failures are kept apart in _connectionException, while scripting and
 * server-listing failures go to ErrorMessage and InnerErrorMessage until ClearErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Calsavio.SqlMatcher.Interfaces;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace SMP_Smo
{
    /// <summary>
    /// The "Database Scripter" plugin that scripts databases through SMO of SQL Server 2008.
    /// </summary>
    public class SmoScripterPlugin : ISqlMatcherPlugin, IDatabaseScripterPlugin
    {
        /// <summary>
        /// Holds only the last ConnectDB failure; ClearErrorMessage does not reset it, only the
        /// next ConnectDB does.
        /// </summary>
        private Exception _connectionException;
        /// <summary>
        /// Secure login is the default, and with it connect ignores _login and _password.
        /// </summary>
        private bool _loginSecure = true;
        private int _loginTimeout = 15;
        private string _login = "";
        private string _password = "";
        /// <summary>
        /// Null until a ConnectDB succeeds; a failed ConnectDB keeps the previous server because
        /// connect throws before the assignment.
        /// </summary>
        private Server _server;
        /// <summary>
        /// Filled by GetDatabaseList, not by ConnectDB, so the count stays zero until that call.
        /// </summary>
        private List<string> _databaseNames = new List<string>();
        private List<string> _serverNames = new List<string>();

        public bool Active { get; private set; }
        public string Category => "Database Scripter";
        /// <summary>
        /// The major version of the SMO this plugin is built for.
        /// </summary>
        public double Sequence => 10;
        public string Description => "Scripts databases with SMO of SQL Server 2008";
        public string ErrorMessage { get; private set; } = "";
        public string InnerErrorMessage { get; private set; } = "";
        public string DebugMessage { get; private set; } = "";

        public void Initialize()
        {
            // Active is what the plugin loader checks after Initialize, so without SMO this plugin
            // drops out instead of throwing.
            Active = IsSmoAvailable();
            DebugMessage = Active ? "SMO " + GetClientLibraryVersion() + " loaded" : "SMO could not be loaded";
        }

        public bool IsSmoAvailable()
        {
            try
            {
                // Because GetClientLibraryVersion is never inlined, an assembly load failure
                // raised when it is compiled lands inside this try instead of failing
                // IsSmoAvailable itself.
                return GetClientLibraryVersion() != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Touches an SMO type, so a missing SMO throws when this method is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetClientLibraryVersion()
        {
            return typeof(Server).Assembly.GetName().Version.ToString();
        }

        public string GetThisLibVersionInfo()
        {
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            return name.Name + " " + name.Version;
        }

        public void SetLoginSecure(bool loginSecureValue)
        {
            _loginSecure = loginSecureValue;
        }

        public void SetLoginTimeout(int loginTimeoutValue)
        {
            _loginTimeout = loginTimeoutValue;
        }

        public bool ConnectDB(string serverName, string login, string password)
        {
            _login = login;
            _password = password;
            _connectionException = null;
            try
            {
                _server = connect(serverName);
                return true;
            }
            catch (Exception ex)
            {
                // The whole exception is kept so the two text getters can each read one level of
                // it.
                _connectionException = ex;
                return false;
            }
        }

        public void DisconnectDB()
        {
            // Guarded so a call before any successful ConnectDB does nothing; _server itself is
            // not cleared.
            if (_server != null)
                _server.ConnectionContext.Disconnect();
        }

        public string GetConnectionExceptionText()
        {
            return _connectionException?.Message ?? "";
        }

        public string GetConnectionInnerExceptionText()
        {
            return _connectionException?.InnerException?.Message ?? "";
        }

        public string GetVersionString()
        {
            // Needs a connected _server; before any successful ConnectDB this throws
            // NullReferenceException.
            return _server.Information.VersionString;
        }

        public void GetDatabaseList()
        {
            // Refreshing first makes databases created or removed since connecting show up.
            _server.Databases.Refresh();
            // The names are copied into a list, so Count and Item give stable indexes until the
            // next GetDatabaseList.
            _databaseNames = _server.Databases.Cast<Database>().Select(database => database.Name).ToList();
        }

        public int GetDatabaseListCount()
        {
            return _databaseNames.Count;
        }

        public string GetDatabaseListItem(int index)
        {
            return _databaseNames[index];
        }

        public bool ScriptDatabase(string databaseName, string scriptFilePath, string batchSeparator, bool CopyDefaults, bool CopyRules,
            bool CopyStoredProcedures, bool CopyTables, bool CopyTriggers, bool CopyUDDTs, bool CopyViews, bool CopyFunctions,
            bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible, bool outputUnicode)
        {
            try
            {
                Transfer transfer = new Transfer(_server.Databases[databaseName]);
                // With CopyAllObjects off, only the kinds switched on below are scripted, and
                // CopyData off means schema only.
                transfer.CopyAllObjects = false;
                transfer.CopySchema = true;
                transfer.CopyData = false;
                transfer.CopyAllDefaults = CopyDefaults;
                transfer.CopyAllRules = CopyRules;
                transfer.CopyAllStoredProcedures = CopyStoredProcedures;
                transfer.CopyAllTables = CopyTables;
                transfer.CopyAllUserDefinedDataTypes = CopyUDDTs;
                transfer.CopyAllViews = CopyViews;
                transfer.CopyAllUserDefinedFunctions = CopyFunctions;
                // Triggers and extended properties are scripting options rather than Copy flags.
                transfer.Options.Triggers = CopyTriggers;
                transfer.Options.ExtendedProperties = CopyExtendedProps;
                transfer.Options.SchemaQualify = SchemaQualify;
                // When false, the target version is left at the Transfer default, so this flag can
                // only lower it.
                if (SQL2000Compatible)
                    transfer.Options.TargetServerVersion = SqlServerVersion.Version80;
                StringCollection batches = transfer.ScriptTransfer();
                // The false argument overwrites an existing file; outputUnicode picks UTF-16 with
                // a byte-order mark over the system default encoding.
                using (StreamWriter writer = new StreamWriter(scriptFilePath, false, outputUnicode ? Encoding.Unicode : Encoding.Default))
                {
                    foreach (string batch in batches)
                    {
                        writer.WriteLine(batch);
                        // Each batch gets its own separator line after it, so N batches give N
                        // separators, the last one at the end of the file.
                        writer.WriteLine(batchSeparator);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from an unknown database name to an unwritable file, ends here and
                // returns false with the message chain in ErrorMessage.
                setError(ex);
                return false;
            }
        }

        /// <summary>
        /// Attaches the file under a name of its own, scripts it as ScriptDatabase does, and detaches it.
        /// </summary>
        public bool ScriptFromMDF(string serverInstance, string databaseFilePath, string scriptFilePath, string batchSeparator, bool CopyDefaults,
            bool CopyRules, bool CopyStoredProcedures, bool CopyTables, bool CopyTriggers, bool CopyUDDTs, bool CopyViews,
            bool CopyFunctions, bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible, bool outputUnicode)
        {
            // ScriptDatabase works on _server, so the ConnectDB connection is set aside here and
            // put back in finally whatever happens.
            Server connectedServer = _server;
            // A fresh GUID in "N" format (32 hex digits) keeps the attached name from clashing
            // with a database already on the instance.
            string databaseName = "SMP_Smo_" + Guid.NewGuid().ToString("N");
            bool attached = false;
            try
            {
                _server = connect(serverInstance);
                StringCollection files = new StringCollection();
                files.Add(databaseFilePath);
                _server.AttachDatabase(databaseName, files);
                // Set only after the attach succeeds, so finally never detaches a database this
                // call did not attach.
                attached = true;
                // ScriptDatabase catches its own errors and sets ErrorMessage, so a scripting
                // failure returns false from here without reaching the catch below.
                return ScriptDatabase(databaseName, scriptFilePath, batchSeparator, CopyDefaults, CopyRules, CopyStoredProcedures, CopyTables,
                    CopyTriggers, CopyUDDTs, CopyViews, CopyFunctions, CopyExtendedProps, SchemaQualify, SQL2000Compatible, outputUnicode);
            }
            catch (Exception ex)
            {
                setError(ex);
                return false;
            }
            finally
            {
                // The detach runs on the temporary connection, the one the file was attached
                // through, before _server is restored.
                if (attached)
                    _server.DetachDatabase(databaseName, false);
                _server = connectedServer;
            }
        }

        public void RefreshSqlServerList()
        {
            // Cleared first, so a failed enumeration leaves an empty list rather than the previous
            // one.
            _serverNames.Clear();
            try
            {
                // Passing false asks for servers beyond the local machine; each row's Name column
                // becomes one item.
                _serverNames = SmoApplication.EnumAvailableSqlServers(false).Rows.Cast<DataRow>().Select(row => (string)row["Name"]).ToList();
            }
            catch (Exception ex)
            {
                setError(ex);
            }
        }

        public int GetSqlServerListCount()
        {
            return _serverNames.Count;
        }

        public string GetSqlServerItem(int index)
        {
            return _serverNames[index];
        }

        public void ClearErrorMessage()
        {
            // Leaves _connectionException alone, so the connection texts survive this call.
            ErrorMessage = "";
            InnerErrorMessage = "";
        }

        /// <summary>
        /// The version number in a server's version text, as SELECT @@VERSION gives it.
        /// </summary>
        public string GetVersionFromVersionText(string versionText)
        {
            // Takes the first run of three or four dot-separated numbers: "Microsoft SQL Server
            // 2008 R2 (RTM) - 10.50.1600.1 (X64)" gives "10.50.1600.1", because "2008" has no dots
            // after it, and with no match Value is "".
            return Regex.Match(versionText, @"\d+(\.\d+){2,3}").Value;
        }

        /// <summary>
        /// Each comma-separated version's compatibility level: its major version times 10.
        /// </summary>
        public string GetCompatVersionsText(string sqlVersionsText)
        {
            // Only the piece before each part's first dot counts, so "8.00.2039, 9.00.3042.00"
            // gives "80, 90"; a part whose first piece is not an integer makes int.Parse throw
            // FormatException.
            return string.Join(", ", sqlVersionsText.Split(',').Select(version => (int.Parse(version.Trim().Split('.')[0]) * 10).ToString()));
        }

        private Server connect(string serverName)
        {
            ServerConnection connection = new ServerConnection(serverName) { LoginSecure = _loginSecure, ConnectTimeout = _loginTimeout };
            if (!_loginSecure)
            {
                // Credentials are applied only for SQL Server authentication; with secure login
                // the connection uses the current Windows identity.
                connection.Login = _login;
                connection.Password = _password;
            }
            Server server = new Server(connection);
            // Connecting here makes a bad server name fail inside connect, where ConnectDB and
            // ScriptFromMDF catch it.
            server.ConnectionContext.Connect();
            return server;
        }

        private void setError(Exception ex)
        {
            StringBuilder message = new StringBuilder(ex.Message);
            // ErrorMessage gets the whole chain, one message per line: "A" wrapping "B" wrapping
            // "C" gives A, B and C on three lines, while InnerErrorMessage gets only "B".
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                message.Append(Environment.NewLine).Append(inner.Message);
            ErrorMessage = message.ToString();
            InnerErrorMessage = ex.InnerException?.Message ?? "";
        }
    }
}
