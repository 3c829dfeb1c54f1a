using System;
using SmoCOM;

namespace SmoClient
{
    /// <summary>
    /// Does the host program's part through the COM interfaces: lists the servers in reach,
    /// connects, lists the databases and scripts one of them.
    /// Arguments: server login password database scriptFile.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            _SqlServerList servers = new SqlServerList();
            servers.RefreshList();
            for (int i = 0; i < servers.Count(); i++)
                Console.WriteLine("Server: " + servers.Item(i));

            _SqlServerUtils utils = new SqlServerUtils();
            utils.SetLoginSecure(false);
            utils.SetLoginTimeout(30);
            if (!utils.ConnectDB(args[0], args[1], args[2]))
            {
                Console.WriteLine("Connection failed: " + utils.GetConnectionStringExceptionText() + " " + utils.GetConnectionInnerExceptionText());
                return 1;
            }
            Console.WriteLine("Version: " + utils.VersionString());
            utils.GetDatabaseList();
            for (int i = 0; i < utils.DatabaseListCount(); i++)
                Console.WriteLine("Database: " + utils.DatabaseListItem(i));

            bool scripted = utils.ScriptDatabase(args[3], args[4], "GO", true, true, true, true, true, true, true, true, true, true, false, false);
            Console.WriteLine(scripted ? "Scripted " + args[3] + " to " + args[4] : "Scripting failed: " + utils.GetFullExceptionText());
            utils.DisconnectDB();
            return scripted ? 0 : 1;
        }
    }
}
