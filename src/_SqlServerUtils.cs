/*
 * Declares the IDispatch-only COM interface through which clients reach SqlServerUtils, each
 * member bound to a fixed DispId that late-bound callers use in place of the name.
 */
using System;
using System.Runtime.InteropServices;

namespace SmoCOM
{
    [Guid("E404EBE1-5BBD-413a-BA5A-9299608AF322"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _SqlServerUtils
    {
        /// <summary>
        /// Only this method marks its strings as BStr explicitly; BSTR is also the default
        /// marshaling for strings in COM interfaces, so the other string members travel the same
        /// way.
        /// </summary>
        [DispId(1)]
        bool ConnectDB([MarshalAs(UnmanagedType.BStr)] string serverName, [MarshalAs(UnmanagedType.BStr)] string login, [MarshalAs(UnmanagedType.BStr)] string password);

        [DispId(2)]
        string VersionString();

        [DispId(3)]
        void GetDatabaseList();

        [DispId(4)]
        Int32 DatabaseListCount();

        [DispId(5)]
        string DatabaseListItem(int index);

        /// <summary>
        /// DispIds need not follow declaration order: ScriptDatabase is 6 while ScriptFromMDF,
        /// declared later, is 16, and renumbering would break clients that bind to the numbers.
        /// </summary>
        [DispId(6)]
        bool ScriptDatabase(string databaseName, string scriptFilePath, string batchSeparator, bool CopyDefaults, bool CopyRules,
            bool CopyStoredProcedures, bool CopyTables, bool CopyTriggers, bool CopyUDDTs, bool CopyViews, bool CopyFunctions,
            bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible, bool outputUnicode);

        [DispId(7)]
        string GetConnectionInnerExceptionText();

        [DispId(8)]
        string GetConnectionStringExceptionText();

        [DispId(9)]
        string GetThisLibVersionInfo();

        [DispId(10)]
        void DisconnectDB();

        [DispId(11)]
        void SetLoginSecure(bool loginSecureValue);

        [DispId(12)]
        void SetLoginTimeout(Int32 loginTimeoutValue);

        [DispId(13)]
        string GetFullExceptionText();

        [DispId(14)]
        string GetDebugInfo();

        [DispId(15)]
        void ClearExceptionText();

        /// <summary>
        /// Takes the same flags as ScriptDatabase, with serverInstance and databaseFilePath in
        /// place of databaseName.
        /// </summary>
        [DispId(16)]
        bool ScriptFromMDF(string serverInstance, string databaseFilePath, string scriptFilePath, string batchSeparator, bool CopyDefaults, bool CopyRules,
            bool CopyStoredProcedures, bool CopyTables, bool CopyTriggers, bool CopyUDDTs, bool CopyViews,
            bool CopyFunctions, bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible, bool outputUnicode);

        [DispId(17)]
        string GetInnerExceptionText();

        [DispId(18)]
        string GetVersionFromVersionText(string versionText);

        [DispId(19)]
        string GetCompatVersionsText(string sqlVersionsText);

        [DispId(20)]
        string GetClientLibraryVersion();
    }
}
