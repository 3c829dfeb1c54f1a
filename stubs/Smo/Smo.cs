// A stand-in for SQL Server and SMO, not the real library: only the SMO types and members that the
// SMP_Smo plugin calls, in SMO's namespaces, doing their work on plain files. The environment
// variable SMO_STANDIN_DATA names a folder; each subfolder is one server instance, and each *.mdf
// file in it is one database, written as T-SQL batches separated by GO lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>
    /// A connection to one instance folder. Logins are not checked.
    /// </summary>
    public class ServerConnection
    {
        public ServerConnection(string serverInstance)
        {
            ServerInstance = serverInstance;
        }

        public string ServerInstance { get; set; }
        public bool LoginSecure { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public int ConnectTimeout { get; set; }

        internal string InstanceFolder => Path.GetFullPath(Path.Combine(Environment.GetEnvironmentVariable("SMO_STANDIN_DATA") ?? "", ServerInstance));

        public void Connect()
        {
            if (!Directory.Exists(InstanceFolder))
                throw new ConnectionFailureException("Failed to connect to server " + ServerInstance + ".",
                    new DirectoryNotFoundException("No instance folder " + InstanceFolder + "."));
        }

        public void Disconnect()
        {
        }
    }

    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
            Databases = new DatabaseCollection(serverConnection);
        }

        public ServerConnection ConnectionContext { get; private set; }
        public DatabaseCollection Databases { get; private set; }
        public Information Information { get; } = new Information();

        /// <summary>
        /// Serves a copy of files[0] in the instance folder until DetachDatabase, as a server keeps
        /// an attached database.
        /// </summary>
        public void AttachDatabase(string name, StringCollection files)
        {
            try
            {
                File.Copy(files[0], Path.Combine(ConnectionContext.InstanceFolder, name + ".mdf"));
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("Attach database failed for Server '" + ConnectionContext.ServerInstance + "'.", ex);
            }
        }

        public void DetachDatabase(string databaseName, bool updateStatistics)
        {
            File.Delete(Path.Combine(ConnectionContext.InstanceFolder, databaseName + ".mdf"));
        }
    }

    public class Information
    {
        /// <summary>
        /// The stand-in's own assembly version.
        /// </summary>
        public string VersionString => typeof(Information).Assembly.GetName().Version.ToString();
    }

    public class Database
    {
        public string Name { get; internal set; }
        internal string FilePath { get; set; }
    }

    /// <summary>
    /// The instance folder's .mdf files by name, read on each use.
    /// </summary>
    public class DatabaseCollection : IEnumerable
    {
        private readonly ServerConnection connection;

        internal DatabaseCollection(ServerConnection connection)
        {
            this.connection = connection;
        }

        public Database this[string name] => databases().FirstOrDefault(database => database.Name == name);

        public void Refresh()
        {
        }

        public IEnumerator GetEnumerator()
        {
            return databases().GetEnumerator();
        }

        private IEnumerable<Database> databases()
        {
            return Directory.GetFiles(connection.InstanceFolder, "*.mdf").OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .Select(file => new Database { Name = Path.GetFileNameWithoutExtension(file), FilePath = file });
        }
    }

    public static class SmoApplication
    {
        /// <summary>
        /// One row, with its name in Name, for each instance folder under SMO_STANDIN_DATA.
        /// </summary>
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            foreach (string folder in Directory.GetDirectories(Environment.GetEnvironmentVariable("SMO_STANDIN_DATA")))
                table.Rows.Add(Path.GetFileName(folder));
            return table;
        }
    }

    public enum SqlServerVersion
    {
        Version80,
        Version100
    }

    public class ScriptingOptions
    {
        public bool Triggers { get; set; }
        public bool ExtendedProperties { get; set; }
        public bool SchemaQualify { get; set; } = true;
        public SqlServerVersion TargetServerVersion { get; set; } = SqlServerVersion.Version100;
    }

    public class Transfer
    {
        private static readonly Regex createPattern = new Regex(@"^CREATE\s+(\w+)\s+(\[[^\]]*\]\.)?\[", RegexOptions.IgnoreCase);
        private static readonly Regex typePattern = new Regex(@"^CREATE\s+TYPE\s+(\[[^\]]*\]\.)?\[([^\]]*)\]\s+FROM\s+(.+?)(\s+(NOT\s+)?NULL)?$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex propertyPattern = new Regex(@"^EXEC(UTE)?\s+sys\.sp_addextendedproperty\b", RegexOptions.IgnoreCase);

        private readonly Database database;

        public Transfer(Database database)
        {
            this.database = database;
        }

        public bool CopyAllObjects { get; set; } = true;
        public bool CopySchema { get; set; } = true;
        public bool CopyData { get; set; } = true; // the stand-in's databases hold no data
        public bool CopyAllDefaults { get; set; }
        public bool CopyAllRules { get; set; }
        public bool CopyAllStoredProcedures { get; set; }
        public bool CopyAllTables { get; set; }
        public bool CopyAllUserDefinedDataTypes { get; set; }
        public bool CopyAllViews { get; set; }
        public bool CopyAllUserDefinedFunctions { get; set; }
        public ScriptingOptions Options { get; set; } = new ScriptingOptions();

        /// <summary>
        /// The database's batches, in file order, whose kind the flags and Options select.
        /// </summary>
        public StringCollection ScriptTransfer()
        {
            StringCollection script = new StringCollection();
            List<string> batch = new List<string>();
            foreach (string line in File.ReadAllLines(database.FilePath).Concat(new[] { "GO" }))
            {
                if (!line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    batch.Add(line);
                    continue;
                }
                string text = string.Join(Environment.NewLine, batch).Trim();
                batch.Clear();
                if (text.Length > 0 && CopySchema && selects(text))
                    script.Add(rewrite(text));
            }
            return script;
        }

        private bool selects(string text)
        {
            if (propertyPattern.IsMatch(text))
                return Options.ExtendedProperties;
            switch (createPattern.Match(text).Groups[1].Value.ToUpperInvariant())
            {
                case "DEFAULT": return CopyAllObjects || CopyAllDefaults;
                case "RULE": return CopyAllObjects || CopyAllRules;
                case "PROCEDURE": return CopyAllObjects || CopyAllStoredProcedures;
                case "TABLE": return CopyAllObjects || CopyAllTables;
                case "TYPE": return CopyAllObjects || CopyAllUserDefinedDataTypes;
                case "VIEW": return CopyAllObjects || CopyAllViews;
                case "FUNCTION": return CopyAllObjects || CopyAllUserDefinedFunctions;
                case "TRIGGER": return Options.Triggers;
                default: return CopyAllObjects;
            }
        }

        /// <summary>
        /// Drops the created object's schema when SchemaQualify is off, and writes a user-defined
        /// data type with sp_addtype for SQL Server 2000, which has no CREATE TYPE.
        /// </summary>
        private string rewrite(string text)
        {
            Match type = typePattern.Match(text);
            if (type.Success && Options.TargetServerVersion == SqlServerVersion.Version80)
                return "EXEC sp_addtype N'" + type.Groups[2].Value + "', N'" + type.Groups[3].Value.Trim() + "'"
                    + (type.Groups[4].Success ? ", N'" + type.Groups[4].Value.Trim() + "'" : "");
            Group schema = createPattern.Match(text).Groups[2];
            return Options.SchemaQualify ? text : text.Remove(schema.Index, schema.Length);
        }
    }
}
