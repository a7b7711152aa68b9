/*
 * End-to-end tests start the built DbUpdater.dll with dotnet, write to its standard input, and
 * check its exit code and output along with the rows it leaves in a throwaway database. Each test
 * instance creates its own database and scripts folder in the constructor and drops both in
 * Dispose, so tests share no state. Every scripts folder starts with SchemaVersions.sql copied
 * from the repository and a baseline.sql that creates the items table. Change scripts insert their
 * own file name into items, so items() shows which scripts really ran.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Npgsql;
using Xunit;

namespace DbUpdater.Tests
{
    /// <summary>
    /// Runs the built program as a user does, against a fresh PostgreSQL database on localhost
    /// (the login role that .ci/run creates) and a scripts folder of each test's own.
    /// </summary>
    public class UpdateRunTests : IDisposable
    {
        /// <summary>
        /// The database name is left off the end so execute() can append either postgres, for
        /// creating and dropping, or the test's own database.
        /// </summary>
        private const string kLogin = "Host=localhost;Username=dbupdater;Password=dbupdater;Pooling=false;Database=";

        /// <summary>
        /// A GUID in N format holds only hex digits, so the name needs no quoting in CREATE and
        /// DROP DATABASE.
        /// </summary>
        private string m_db = "dbupdater_" + Guid.NewGuid().ToString("N");
        private string m_scripts = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The program's output folder is found by swapping the test project's path segment for the
        /// program's within this build folder, which assumes both projects build into matching
        /// subfolders.
        /// </summary>
        private string m_programDir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "DbUpdater.Tests"), Path.Combine("src", "DbUpdater"));

        public UpdateRunTests()
        {
            execute("postgres", "CREATE DATABASE " + m_db);
            // Five levels up from the test's build folder reaches the repository root and its
            // SqlScripts folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../../SqlScripts/SchemaVersions.sql"), Path.Combine(m_scripts, "SchemaVersions.sql"));
            // The FirstRun tests show the program records this file as version 01.00.0000.
            script("baseline.sql", "CREATE TABLE items (name text);");
        }

        public void Dispose()
        {
            execute("postgres", string.Format("DROP DATABASE {0} WITH (FORCE)", m_db));
            Directory.Delete(m_scripts, true);
        }

        #region helpers

        private void script(string name, string text)
        {
            File.WriteAllText(Path.Combine(m_scripts, name), text);
        }

        /// <summary>
        /// A change script that records its own run in the items table.
        /// </summary>
        private void change(string name)
        {
            script(name, string.Format("INSERT INTO items VALUES ('{0}');", name));
        }

        /// <summary>
        /// Opens a new connection per call and returns column 0 of each row as a string, so queries
        /// must select one text column; statements with no result set give an empty list.
        /// </summary>
        private List<string> execute(string db, string sql)
        {
            List<string> rows = new List<string>();
            using (NpgsqlConnection connection = new NpgsqlConnection(kLogin + db))
            {
                connection.Open();
                using (NpgsqlDataReader reader = new NpgsqlCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(reader.GetString(0));
                    }
                }
            }
            return rows;
        }

        private string versions()
        {
            // Rows ordered by Id become 'major.minor.revision script' entries joined by commas, so
            // a test compares the whole history in one string.
            return string.Join(",", execute(m_db, "SELECT Major || '.' || Minor || '.' || Revision || ' ' || ScriptName FROM SchemaVersions ORDER BY Id"));
        }

        private string items()
        {
            // Gives an empty string when no change script has run.
            return string.Join(",", execute(m_db, "SELECT name FROM items"));
        }

        private (int exitCode, string output) run(string input, string programDir, params string[] args)
        {
            // Only input and output are redirected, so standard error still goes to the test
            // runner's console.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(programDir, "DbUpdater.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            using (Process p = Process.Start(info))
            {
                p.StandardInput.Write(input);
                // Closing input gives the program end of input when it reads an answer; the tests
                // expect that to act as a refusal.
                p.StandardInput.Close();
                // Output is read to the end before WaitForExit so a full output pipe cannot block
                // the child while the test waits.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        private (int exitCode, string output) update(string input, params string[] args)
        {
            return updateWith(m_programDir, input, args);
        }

        private (int exitCode, string output) updateWith(string programDir, string input, params string[] args)
        {
            // The scripts folder goes first as the unnamed argument, then the login switches; a
            // test's extra switches come last.
            string[] login = { m_scripts, "/server:localhost", "/db:" + m_db, "/user:dbupdater", "/password:dbupdater" };
            return run(input, programDir, login.Concat(args).ToArray());
        }

        /// <summary>
        /// A copy of the built program whose setting is changed, or removed where value is null.
        /// </summary>
        private string programWithSetting(string key, string value)
        {
            // The copy sits inside the scripts folder so Dispose deletes it with everything else.
            string dir = Directory.CreateDirectory(Path.Combine(m_scripts, Guid.NewGuid().ToString("N"))).FullName;
            foreach (string file in Directory.GetFiles(m_programDir))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            string configFile = Path.Combine(dir, "DbUpdater.dll.config");
            XDocument config = XDocument.Load(configFile);
            // Single throws unless exactly one add element carries the key, so a renamed or
            // duplicated setting fails the test here.
            XElement setting = config.Descendants("add").Single(e => (string)e.Attribute("key") == key);
            if (value == null)
            {
                setting.Remove();
            }
            else
            {
                setting.SetAttributeValue("value", value);
            }
            config.Save(configFile);
            return dir;
        }

        #endregion

        [Fact]
        public void NoArguments_ShowsHelp()
        {
            // With no arguments at all, not even the scripts folder, the program shows help and
            // exits with 1.
            var result = run("", m_programDir);

            Assert.Equal(1, result.exitCode);
            Assert.Contains("db [required] : target database name.", result.output);
        }

        /// <summary>
        /// Each case leaves out or spoils one switch: no /db, an empty /server, and a /confirm that
        /// is not a Boolean.
        /// </summary>
        [Theory]
        [InlineData("Parameter 'db'", "/server:localhost")]
        [InlineData("server", "/db:x", "/server:")]
        [InlineData("not recognized as a valid Boolean", "/db:x", "/server:localhost", "/confirm:maybe")]
        public void BadArguments_PrintTheErrorAndExit9(string error, params string[] args)
        {
            // These runs skip update() so the login switches are not added and each case controls
            // exactly which ones appear.
            var result = run("", m_programDir, new[] { m_scripts }.Concat(args).ToArray());

            Assert.Equal(9, result.exitCode);
            Assert.Contains(error, result.output);
        }

        [Fact]
        public void FirstRun_RunsBaselineAndRecordsFirstVersion()
        {
            var result = update("");

            Assert.Equal(0, result.exitCode);
            Assert.Equal("01.00.0000 baseline.sql", versions());
            Assert.Equal("", items());
        }

        [Fact]
        public void FirstRun_WithoutBaseline_AppliesNothing()
        {
            File.Delete(Path.Combine(m_scripts, "baseline.sql"));
            change("db.01.00.0001.sql");

            // With /confirm:false no answer is read; the program still exits 0 even though the
            // versions table stays empty.
            var result = update("", "/confirm:false");

            Assert.Equal(0, result.exitCode);
            Assert.Contains("baseline file not found", result.output);
            Assert.Contains("ERROR : versions table is empty", result.output);
            Assert.Equal("", versions());
        }

        [Fact]
        public void Updates_ApplyInOrderOnlyWhenConfirmed_ThenPostScriptsRun()
        {
            // db.01.00.0000 equals the baseline version and db.01.sql has no full version, so
            // neither is listed; the rest must appear in version order, not creation order.
            change("db.01.00.0000.sql");
            change("db.01.01.0000.sql");
            change("db.01.00.0002.sql");
            change("db.01.sql");
            change("post.01.sql");

            // Both an explicit n and end of input count as refusal, and the versions table must
            // stay unchanged after each.
            foreach (string answer in new[] { "n\n", "" })
            {
                var refused = update(answer);
                Assert.Equal(0, refused.exitCode);
                Assert.Contains("db.01.00.0002.sql\ndb.01.01.0000.sql\nApply updates ?", refused.output);
                Assert.Equal("01.00.0000 baseline.sql", versions());
            }

            // An uppercase Y is accepted as consent.
            Assert.Equal(0, update("Y\n").exitCode);
            Assert.Equal("01.00.0000 baseline.sql,01.00.0002 db.01.00.0002.sql,01.01.0000 db.01.01.0000.sql", versions());
            Assert.Equal("db.01.00.0002.sql,db.01.01.0000.sql,post.01.sql", items());

            // The post script ran once with the updates and does not run again when nothing is
            // applied.
            var upToDate = update("");
            Assert.Contains("Current version : 01.01.0000", upToDate.output);
            Assert.Contains("No updates available.", upToDate.output);
            Assert.Equal("db.01.00.0002.sql,db.01.01.0000.sql,post.01.sql", items());
        }

        [Fact]
        public void MissingCurrentFile_StartsAtFirstHigherVersion()
        {
            // The baseline itself records 01.02.0000, a version with no matching change file, so
            // the run must start at the first file above it and skip 01.01.
            script("baseline.sql", "CREATE TABLE items (name text); INSERT INTO SchemaVersions (Major, Minor, Revision, UpdatedOn, ScriptName) VALUES ('01', '02', '0000', now(), 'baseline.sql');");
            change("db.01.01.0000.sql");
            change("db.01.03.0000.sql");

            Assert.Equal(0, update("", "/confirm:false").exitCode);
            Assert.Equal("01.02.0000 baseline.sql,01.03.0000 db.01.03.0000.sql", versions());
            Assert.Equal("db.01.03.0000.sql", items());
        }

        [Fact]
        public void FailingScript_StopsWithExit9_AndNextRunResumes()
        {
            change("db.01.00.0001.sql");
            // The failing script sits between two good ones; the first must be recorded and the
            // third not attempted.
            script("db.01.00.0002.sql", "INSERT INTO missing_table VALUES (1);");
            change("db.01.00.0003.sql");

            Assert.Equal(9, update("", "/confirm:false").exitCode);
            Assert.Equal("01.00.0000 baseline.sql,01.00.0001 db.01.00.0001.sql", versions());

            // Rewriting the failed script lets the next run apply 0002 and 0003 without repeating
            // 0001.
            change("db.01.00.0002.sql");
            Assert.Equal(0, update("", "/confirm:false").exitCode);
            Assert.Equal("db.01.00.0001.sql,db.01.00.0002.sql,db.01.00.0003.sql", items());
        }

        [Fact]
        public void PrefixSwitches_ReplaceTheSettings()
        {
            change("db.01.00.0001.sql");
            change("chg.01.00.0001.sql");
            change("post.01.sql");
            change("fin.01.sql");

            // The /pre and /post switches replace the file prefixes, so the db and post files are
            // ignored.
            Assert.Equal(0, update("", "/confirm:false", "/pre:chg", "/post:fin").exitCode);
            Assert.Equal("01.00.0000 baseline.sql,01.00.0001 chg.01.00.0001.sql", versions());
            Assert.Equal("chg.01.00.0001.sql,fin.01.sql", items());
        }

        [Fact]
        public void Settings_MissingPrefixTakesDefault_SamePrefixesRefused_PostScriptsAlways()
        {
            change("db.01.00.0001.sql");
            change("post.01.sql");

            // Setting file-prefix to Post, which matches the post scripts' prefix apart from case,
            // must end with exit 9.
            Assert.Equal(9, updateWith(programWithSetting("file-prefix", "Post"), "").exitCode);

            // With the setting removed the program reports the default and uses db.
            var defaulted = updateWith(programWithSetting("file-prefix", null), "", "/confirm:false");
            Assert.Contains("Using default value : db", defaulted.output);
            Assert.Equal("db.01.00.0001.sql,post.01.sql", items());

            // With post-script-always-apply set, post.01.sql runs again even though no update is
            // available, adding a second row for it.
            Assert.Contains("No updates available.", updateWith(programWithSetting("post-script-always-apply", "true"), "").output);
            Assert.Equal("db.01.00.0001.sql,post.01.sql,post.01.sql", items());
        }
    }
}
