/*
 * A COM class registered as SmoCOM.SqlServerList whose members forward directly to the plugin
 * chosen by PluginLoader, to refresh and read a list of server names by index. Because of
 * ClassInterfaceType.None, clients see only the _SqlServerList dispatch interface.
 */
using System;
using System.Runtime.InteropServices;

namespace SmoCOM
{
    [ClassInterface(ClassInterfaceType.None), Guid("7085FA57-5309-4D35-9031-D003CC4DF0E7"), ProgId("SmoCOM.SqlServerList")]
    public class SqlServerList : _SqlServerList
    {
        public SqlServerList()
        {
        }

        #region _SqlServerList Members

        public void RefreshList()
        {
            PluginLoader.Plugin().RefreshSqlServerList();
        }

        public int Count()
        {
            return PluginLoader.Plugin().GetSqlServerListCount();
        }

        public string Item(int index)
        {
            return PluginLoader.Plugin().GetSqlServerItem(index);
        }

        public string GetFullExceptionText()
        {
            return PluginLoader.Plugin().ErrorMessage;
        }

        public bool IsSmoAvailable()
        {
            return PluginLoader.Plugin().IsSmoAvailable();
        }

        #endregion

    }
}
