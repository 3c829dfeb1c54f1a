/*
 * Exercises SqlServerUtils and SqlServerList end to end. Each test gets a fresh temporary folder
 * holding one instance, INST, with databases Shop and Hr, and SMO_STANDIN_DATA is pointed at that
 * folder. The tests cover connecting and listing, which flags select which batches, scripting a
 * file that is not attached, failure texts, version parsing, server listing and debug info.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SmoCOM.Tests
{
    /// <summary>
    /// Runs SmoCOM through the SMP_Smo plugin beside it, on a stand-in instance that each test writes.
    /// </summary>
    public class ScriptingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so a GUID-named root per instance means no
        /// two tests share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "SmoCOM.Tests." + Guid.NewGuid().ToString("N"));
        private readonly string scriptFile;

        public ScriptingTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "INST"));
            // Shop.mdf comes from the test output folder; Hr.mdf is empty, so it counts as a
            // database but scripts to nothing.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shop.mdf"), Path.Combine(root, "INST", "Shop.mdf"));
            File.WriteAllText(Path.Combine(root, "INST", "Hr.mdf"), "");
            scriptFile = Path.Combine(root, "script.sql");
            // This setting is process-wide and is read on each instance lookup, so it must be set
            // before any connect.
            Environment.SetEnvironmentVariable("SMO_STANDIN_DATA", root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private static SqlServerUtils connect()
        {
            SqlServerUtils utils = new SqlServerUtils();
            utils.SetLoginSecure(false);
            utils.SetLoginTimeout(5);
            // ":" is the form that DelphiComUtils.DecodeStringParam turns into an empty string.
            Assert.True(utils.ConnectDB("INST", "sa", ":"));
            return utils;
        }

        [Fact]
        public void ConnectDBGivesVersionAndDatabaseList()
        {
            SqlServerUtils utils = connect();
            // VersionString comes from the SMO assembly version, which DebugInfoNamesThePlugin
            // pins to 10.0.0.0.
            Assert.StartsWith("10.0.", utils.VersionString());
            // The file is deleted after connecting, so a count of 1 shows that GetDatabaseList
            // reads the folder at call time.
            File.Delete(Path.Combine(root, "INST", "Hr.mdf"));
            utils.GetDatabaseList();
            Assert.Equal("Shop", utils.DatabaseListItem(0));
            Assert.Equal(1, utils.DatabaseListCount());
            utils.DisconnectDB();
        }

        private string scriptShop(SqlServerUtils utils, string batchSeparator, bool[] flags, bool schemaQualify, bool sql2000Compatible, bool outputUnicode)
        {
            Assert.True(utils.ScriptDatabase("Shop", scriptFile, batchSeparator, flags[0], flags[1], flags[2], flags[3], flags[4], flags[5], flags[6],
                flags[7], flags[8], schemaQualify, sql2000Compatible, outputUnicode));
            byte[] bytes = File.ReadAllBytes(scriptFile);
            // 0xFF 0xFE is the UTF-16 little-endian byte-order mark that Encoding.Unicode writes,
            // and without outputUnicode it must be absent.
            Assert.Equal(outputUnicode, bytes[0] == 0xFF && bytes[1] == 0xFE);
            return (outputUnicode ? Encoding.Unicode : Encoding.Default).GetString(bytes);
        }

        /// <summary>
        /// One set of flags, then its complement, so a swapped pair of flags shows.
        /// </summary>
        [Fact]
        public void ScriptDatabaseWritesWhatItsFlagsSelect()
        {
            string[] objects = { "DEFAULT [dbo].[ZeroDefault]", "RULE [dbo].[PositiveRule]", "PROCEDURE [dbo].[GetCustomers]", "TABLE [dbo].[Customer]",
                "TRIGGER [dbo].[CustomerAudit]", "TYPE [dbo].[Phone]", "VIEW [dbo].[CustomerView]", "FUNCTION [dbo].[CustomerCount]" };
            // Index i of flags matches objects[i] and the ScriptDatabase flag order; flags[8] is
            // CopyExtendedProps.
            bool[] flags = { true, false, true, false, true, false, true, false, true };
            SqlServerUtils utils = connect();

            string script = scriptShop(utils, "GO", flags, true, false, true);
            for (int i = 0; i < objects.Length; i++)
                Assert.Equal(flags[i], script.Contains("CREATE " + objects[i]));
            Assert.Contains("sp_addextendedproperty", script);
            // Five separators are expected, from the default, procedure, trigger and view plus the
            // extended property.
            Assert.Equal(5, script.Split('\n').Count(line => line.TrimEnd() == "GO"));

            flags = flags.Select(flag => !flag).ToArray();
            // The complement, with schema qualification off, a SQL Server 2000 target and the
            // system encoding.
            script = scriptShop(utils, "--next", flags, false, true, false);
            for (int i = 0; i < objects.Length; i++)
                Assert.Equal(flags[i] && i != 5, script.Contains("CREATE " + objects[i].Replace("[dbo].", "")));
            Assert.Contains("EXEC sp_addtype N'Phone', N'varchar(20)', N'NULL'", script);
            Assert.DoesNotContain("sp_addextendedproperty", script);
            // Four separators, from the rule, the table, the sp_addtype batch and the function.
            Assert.Equal(4, script.Split('\n').Count(line => line.TrimEnd() == "--next"));
        }

        [Fact]
        public void ScriptFromMDFScriptsTheFileAndDetachesIt()
        {
            string databaseFile = Path.Combine(root, "Loose.mdf");
            // The file lies outside the instance folder, so it is served only while attached.
            File.WriteAllText(databaseFile, "CREATE TABLE [dbo].[Loose] ([Id] int)\nGO\n");
            SqlServerUtils utils = connect();
            Assert.True(utils.ScriptFromMDF("INST", databaseFile, scriptFile, "GO", true, true, true, true, true, true, true, true, true, true, false, false));
            Assert.Contains("CREATE TABLE [dbo].[Loose]", File.ReadAllText(scriptFile));
            utils.GetDatabaseList();
            // Still only Shop and Hr, which shows the temporarily attached copy was detached.
            Assert.Equal(2, utils.DatabaseListCount());
        }

        [Fact]
        public void FailuresLeaveTheirExceptionTexts()
        {
            SqlServerUtils utils = new SqlServerUtils();
            // A missing instance folder fails the connect: the outer text names the server and the
            // inner text names the folder.
            Assert.False(utils.ConnectDB("NOSUCH", ":", ":"));
            Assert.Contains("NOSUCH", utils.GetConnectionStringExceptionText());
            Assert.Contains("No instance folder", utils.GetConnectionInnerExceptionText());

            string missingFile = Path.Combine(root, "Missing.mdf");
            // ScriptFromMDF connects to INST by itself, so the failed ConnectDB above does not
            // matter; copying the missing file fails, and that error, which names the path,
            // becomes the inner exception.
            Assert.False(utils.ScriptFromMDF("INST", missingFile, scriptFile, "GO", true, true, true, true, true, true, true, true, true, true, false, false));
            Assert.Contains(missingFile, utils.GetInnerExceptionText());
            // The full text is the chain joined by line breaks, so with two levels it ends with
            // the inner text.
            Assert.EndsWith(utils.GetInnerExceptionText(), utils.GetFullExceptionText());
            utils.ClearExceptionText();
            Assert.Equal("", utils.GetFullExceptionText());
            Assert.Equal("", utils.GetInnerExceptionText());
        }

        [Fact]
        public void VersionTextsGiveVersionAndCompatibilityLevels()
        {
            SqlServerUtils utils = new SqlServerUtils();
            Assert.Equal("10.50.1600.1", utils.GetVersionFromVersionText("Microsoft SQL Server 2008 R2 (RTM) - 10.50.1600.1 (X64)"));
            Assert.Equal("", utils.GetVersionFromVersionText("Microsoft SQL Server"));
            Assert.Equal("80, 90, 100", utils.GetCompatVersionsText("8.00.2039, 9.00.3042.00, 10.50.1600.1"));
        }

        [Fact]
        public void SqlServerListListsInstancesOrItsError()
        {
            SqlServerList list = new SqlServerList();
            Assert.True(list.IsSmoAvailable());
            list.RefreshList();
            Assert.Equal(1, list.Count());
            Assert.Equal("INST", list.Item(0));

            // A missing folder makes the enumeration throw; RefreshList cleared its list first, so
            // the count drops to 0.
            Environment.SetEnvironmentVariable("SMO_STANDIN_DATA", Path.Combine(root, "missing"));
            list.RefreshList();
            Assert.Equal(0, list.Count());
            Assert.Contains("missing", list.GetFullExceptionText());
        }

        [Fact]
        public void DebugInfoNamesThePlugin()
        {
            SqlServerUtils utils = new SqlServerUtils();
            Assert.Equal("SMO 10.0.0.0 loaded [Plugins Available: SmoScripterPlugin=Scripts databases with SMO of SQL Server 2008]",
                utils.GetDebugInfo());
            Assert.Equal("10.0.0.0", utils.GetClientLibraryVersion());
            Assert.StartsWith("SMP_Smo ", utils.GetThisLibVersionInfo());
        }
    }
}
