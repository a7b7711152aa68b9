/*
 * Brings a database up to date by running SQL script files through an external command, one
 * process per file, and records each applied change script as a SchemaVersion row through
 * NHibernate. The constructor gathers settings in a fixed order: command-line server, database and
 * location, then app settings, then command-line overrides, then placeholder filling, then the
 * NHibernate session factory. Execute reads the recorded history and falls back to a baseline
 * script when it is empty. It then finds the script named after the current version and offers the
 * later ones, applying them in file-name order, optionally after confirmation. Post scripts
 * follow.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using NHibernate;
using NHibernate.Cfg;
using System.Collections;
using System.Diagnostics;

namespace DbUpdater
{
    class Updater
    {
        #region private fields

        /// <summary>
        /// Used when the "file-prefix" app setting is missing or empty.
        /// </summary>
        private const string kDefaultPrefix_ChangeScripts = "db";
        /// <summary>
        /// Used when "post-script-prefix" is missing or empty; it must differ from the change
        /// prefix.
        /// </summary>
        private const string kDefaultPrefix_PostScripts = "post";

        /// <summary>
        /// Built once at the end of the constructor and shared by saveVersion and getVersionsList,
        /// which each open their own session.
        /// </summary>
        private ISessionFactory m_factory = null;
        private Configuration m_configuration = null;
        AppArguments m_appArgs = null;
        private string m_assemblyPath = "";

        private string m_exeFile = "";
        /// <summary>
        /// Argument template for the script command. %DbName% and %ServerName% are filled once in
        /// the constructor; %SqlFile%, %UserName% and %Password% are filled on each call of
        /// executeSqlScript.
        /// </summary>
        private string m_exeArgs = "";
        private string m_postPrefix = "";
        /// <summary>
        /// Replaced by readConfigFile, where a missing setting turns into false.
        /// </summary>
        private bool m_postAlways = true;
        /// <summary>
        /// File name, relative to the scripts directory, of a script run at the start of every
        /// Execute when it exists.
        /// </summary>
        private string m_schemaVersionsName = "";
        /// <summary>
        /// File name, relative to the scripts directory, of the script run when no version history
        /// is found.
        /// </summary>
        private string m_baselineName = "";

        /// <summary>
        /// Stays true unless the command line gives a confirm value.
        /// </summary>
        private bool m_confirmBeforeUpdate = true;

        /// <summary>
        /// Template from the "connection_string" setting; its placeholders are filled in
        /// updatePlaceholders before NHibernate reads it.
        /// </summary>
        private string m_connectionString = "";
        private string m_sqlDialect = "";
        private string m_sqlDriver = "";
        private string m_location = "";
        private string m_dbName = "";
        private string m_serverName = "";
        private string m_filePrefix = "";
        private string m_fileExtension = "";
        private string m_userName = "";
        private string m_password = "";
        #endregion

        /// <summary>
        /// The call order matters. Overrides follow the config file so that the command line wins.
        /// Placeholders are filled after both, so a user or password given on the command line
        /// reaches the connection string. NHibernate is set up last because it reads the filled
        /// connection string.
        /// </summary>
        public Updater(AppArguments args)
        {
            m_appArgs = args;
            m_assemblyPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase.ToString());
            //default values
            this.ServerName = m_appArgs.server;
            this.DatabaseName = m_appArgs.db;
            this.SqlScriptsLocation= m_appArgs.location;
            
            readConfigFile();
            overRidesFromCmdLine();
            updatePlaceholders();
            initNHibernate();
        }

        private void initNHibernate()
        {
            m_configuration = new Configuration();

            IDictionary dict = new Hashtable();
            dict["connection.provider"] = "NHibernate.Connection.DriverConnectionProvider";
            dict["dialect"] = this.SqlDialect;
            dict["connection.driver_class"] = this.SqlDriver;
            dict["connection.connection_string"] = m_connectionString;
            // Lets queries write true, false, yes and no, which NHibernate turns into 1 and 0.
            dict["query.substitutions"] = "true 1, false 0, yes 1, no 0";
            // Passed on as the text "True", as every value goes through ToString below.
            dict["show_sql"] = true;

            foreach (DictionaryEntry prop in dict)
            {
                m_configuration.SetProperty(prop.Key.ToString(),
                                prop.Value.ToString());
            }
            
            // Mappings come from the DbUpdater assembly's embedded mapping resources and from
            // SchemaVersion.hbm.xml next to the executable.
            m_configuration.AddAssembly("DbUpdater");
            m_configuration.AddFile(Path.Combine(getAppPath(),"SchemaVersion.hbm.xml"));
            // An error in the settings or mappings surfaces here as an exception, which ends the
            // run through Program's handler.
            m_factory = m_configuration.BuildSessionFactory();

        }

        /// <summary>
        /// Only options actually given, that is non-null, replace the values from the config file
        /// or the defaults.
        /// </summary>
        private void overRidesFromCmdLine()
        {
            if (m_appArgs.changeFilePrefix != null)
            {
                this.FilePrefix = m_appArgs.changeFilePrefix;
            }

            if (m_appArgs.postFilePrefix != null)
            {
                this.PostFilePrefix = m_appArgs.postFilePrefix;
            }

            if (m_appArgs.user != null)
            {
                this.UserName = m_appArgs.user;
            }

            if (m_appArgs.password != null)
            {
                this.Password = m_appArgs.password;
            }

            if (m_appArgs.confirm.HasValue)
            {
                this.ConfirmBeforeUpdate = m_appArgs.confirm.Value;
            }

        }

        /// <summary>
        /// A user or password left empty turns its placeholder into an empty string, so "User
        /// Id=%UserName%" becomes "User Id=".
        /// </summary>
        private void updatePlaceholders()
        {
            m_exeArgs = m_exeArgs.Replace("%DbName%", this.DatabaseName);
            m_exeArgs = m_exeArgs.Replace("%ServerName%", this.ServerName);
            m_connectionString = m_connectionString.Replace("%DbName%", this.DatabaseName);
            m_connectionString = m_connectionString.Replace("%ServerName%", this.ServerName);
            m_connectionString = m_connectionString.Replace("%UserName%", this.UserName);
            m_connectionString = m_connectionString.Replace("%Password%", this.Password);
        }

        /// <summary>
        /// App settings that are missing come back as null.
        /// </summary>
        private void readConfigFile()
        {
            m_sqlDialect = System.Configuration.ConfigurationManager.AppSettings.Get("dialect");
            m_sqlDriver = System.Configuration.ConfigurationManager.AppSettings.Get("driver_class");
            m_connectionString = System.Configuration.ConfigurationManager.AppSettings.Get("connection_string");
            m_filePrefix = System.Configuration.ConfigurationManager.AppSettings.Get("file-prefix");
            m_fileExtension = System.Configuration.ConfigurationManager.AppSettings.Get("file-extension");
            m_schemaVersionsName = System.Configuration.ConfigurationManager.AppSettings.Get("schema-versions-name");
            m_baselineName = System.Configuration.ConfigurationManager.AppSettings.Get("baseline-name");
            m_exeFile = System.Configuration.ConfigurationManager.AppSettings.Get("exe-file");
            m_exeArgs = System.Configuration.ConfigurationManager.AppSettings.Get("exe-args");
            m_postPrefix= System.Configuration.ConfigurationManager.AppSettings.Get("post-script-prefix");
            // Convert.ToBoolean turns null into false and accepts "true" or "false" in any case;
            // any other text throws.
            m_postAlways = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get("post-script-always-apply"));

            // A missing setting is null and takes the default just as an empty one does.
            if (string.IsNullOrEmpty(m_filePrefix))
            {
                m_filePrefix = kDefaultPrefix_ChangeScripts;
                Program.log(string.Format("Sql change file prefix is required. Value is not specified. Using default value : {0}", kDefaultPrefix_ChangeScripts));
            }

            if (string.IsNullOrEmpty(m_postPrefix))
            {
                m_postPrefix = kDefaultPrefix_PostScripts;
                Program.log(string.Format("Post script file prefix is required. Value is not specified. Using default value : {0}", kDefaultPrefix_PostScripts));
            }

            // Compared ignoring case, so "DB" and "db" clash as well, since both patterns would
            // then pick the same files.
            if (m_filePrefix.ToLowerInvariant() == m_postPrefix.ToLowerInvariant())
            {
                throw new ApplicationException(string.Format("File prefixes for change and post scripts must be different : {0}, {1}", m_filePrefix, m_postPrefix));
            }

        }

        #region public properties
        /// <summary>
        /// When true, executeWorkFlow asks on the console before applying change scripts.
        /// </summary>
        internal bool ConfirmBeforeUpdate
        {
            get { return m_confirmBeforeUpdate; }
            set { m_confirmBeforeUpdate = value; }
        }
        private string SqlDialect
        {
            get { return m_sqlDialect; }
        }
        private string SqlDriver
        {
            get { return m_sqlDriver; }
        }
        public string SqlScriptsLocation
        {
            get { return m_location; }
            set { m_location = value; }
        }
        public string DatabaseName
        {
            get { return m_dbName; }
            set { m_dbName = value; }
        }

        public string ServerName
        {
            get { return m_serverName; }
            set { m_serverName = value; }
        }
        
        public string UserName
        {
            get { return m_userName; }
            set { m_userName = value; }
        }
        public string Password
        {
            get { return m_password; }
            set { m_password=value;}
        }
        public string PostFilePrefix
        {
            get { return m_postPrefix; }
            set { m_postPrefix = value; }
        }

        public string FilePrefix
        {
            get { return m_filePrefix; }
            set { m_filePrefix = value; }
        }
        public string FileExtension
        {
            get { return m_fileExtension; }
            set { m_fileExtension = value; }
        }
        /// <summary>
        /// With prefix "db" and extension "sql" this gives "db.*.sql". That pattern also matches
        /// names such as db.x.sql, which Execute drops because they do not have five dot-separated
        /// parts.
        /// </summary>
        private string FilePattern
        {
            get
            {
                return string.Format("{0}.*.{1}",FilePrefix, FileExtension);
            }
        }
        /// <summary>
        /// Same shape as FilePattern; post-script names need not carry a version, as they are never
        /// recorded.
        /// </summary>
        private string PostFilePattern
        {
            get
            {
                return string.Format("{0}.*.{1}", PostFilePrefix, FileExtension);
            }
        }
        #endregion

        /// <summary>
        /// Directory of the running assembly's file, used for the mapping file and as the working
        /// directory of every script process.
        /// </summary>
        private string getAppPath()
        {
            Uri assemblyCodeBase = new Uri(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return Path.GetDirectoryName(assemblyCodeBase.LocalPath);
        }

        #region nhibernate storage

        /// <summary>
        /// Each record is saved in its own session and transaction, so records already committed
        /// stay when a later script fails. On error, the transaction is rolled back if it was
        /// begun, and the exception is logged and rethrown. The session is closed in every case.
        /// </summary>
        internal void saveVersion(SchemaVersion ver)
        {
            ISession session = null;
            ITransaction tx=null;

            try
            {
                session = m_factory.OpenSession();
                tx = session.BeginTransaction();

                session.Save(ver);
                tx.Commit();
            }
            catch (Exception ex)
            {
                Program.log(ex.ToString());
                if(tx!=null)
                {
                    tx.Rollback();
                }
                throw;
            }
            finally
            {
                if (session != null)
                {
                    if (session.IsOpen)
                    {
                        session.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns records ordered by Major, Minor, Revision and then Id, so getCurrentVersion can
        /// take the last one as current; errors are logged and rethrown.
        /// </summary>
        private IList getVersionsList()
        {
            ISession session = null;
            IList versions = new ArrayList();
            try
            {
                session = m_factory.OpenSession();
                ICriteria crit=session.CreateCriteria(typeof(SchemaVersion));
                crit.AddOrder(NHibernate.Criterion.Order.Asc("Major")); 
                crit.AddOrder(NHibernate.Criterion.Order.Asc("Minor")); 
                crit.AddOrder(NHibernate.Criterion.Order.Asc("Revision"));
                crit.AddOrder(NHibernate.Criterion.Order.Asc("Id"));
                versions=crit.List();

            }
            catch (Exception ex)
            {
                Program.log(ex.ToString());
                throw;
            }
            finally
            {
                if (session != null)
                {
                    if (session.IsOpen)
                    {
                        session.Close();
                    }
                }
            }
            return versions;
        }

        #endregion

        /// <summary>
        /// Rebuilds a version's change-script file name: prefix "db", extension "sql" and version
        /// 1.2.3 give "db.01.02.0003.sql". This name must equal the file's name for Execute to find
        /// it.
        /// </summary>
        private string getChangeFileName(SchemaVersion version)
        {
            return string.Format("{0}.{1}.{2}.{3}.{4}", this.FilePrefix, version.Major, version.Minor, version.Revision, this.FileExtension);
        }

        /// <summary>
        /// Accepts only names with exactly five dot-separated parts whose first and last parts
        /// equal the prefix and extension, with case taken into account. "db.01.02.0003.sql" gives
        /// 01, 02 and 0003, while "db.01.02.sql" or a different prefix gives null.
        /// </summary>
        private SchemaVersion getVersion(string fileName)
        {
            SchemaVersion ver = new SchemaVersion();
            string [] arr = fileName.Split(".".ToCharArray());
            if (arr.Length != 5)
            {
                return null;
            }

            if (arr[0] != this.FilePrefix)
            {
                return null;
            }

            if (arr[4] != this.FileExtension)
            {
                return null;
            }

            ver.Major = arr[1];
            ver.Minor = arr[2];
            ver.Revision = arr[3];
            ver.ScriptName = fileName;
            ver.UpdatedOn = DateTime.Now;
            return ver;
        }

        private void displayVersionHistory(IList versions)
        {
            Program.log(string.Format("\n{0}\n====================\n", "version history"));
            foreach (SchemaVersion ver in versions)
            {
                Program.log(string.Format("{0}.{1}.{2} [{3}] {4}"
                                                                    ,ver.Major
                                                                    ,ver.Minor
                                                                    ,ver.Revision
                                                                    ,ver.ScriptName
                                                                    ,ver.UpdatedOn
                                                                 ));
            }
        }

        /// <summary>
        /// Takes the last record of the ordered history; the list must not be empty, which Execute
        /// checks before calling.
        /// </summary>
        private SchemaVersion getCurrentVersion(IList versions)
        {
            SchemaVersion ver = (SchemaVersion)versions[versions.Count-1];
            Program.log(string.Format("\n\nCurrent version : {0}.{1}.{2}", ver.Major, ver.Minor, ver.Revision));
            return ver;
        }

        public void Execute()
        {
            int changeIndex = -1;
            string currentVersionChangeFileName = "";

            string scriptsLocation = this.SqlScriptsLocation;
            // A relative location is resolved against the current directory, not the executable's
            // folder.
            if (!Path.IsPathRooted(scriptsLocation))
            {
                scriptsLocation = Path.GetFullPath(Path.Combine(System.Environment.CurrentDirectory, this.SqlScriptsLocation));
            }

            if (!Directory.Exists(scriptsLocation))
            {
                Program.log(string.Format("Directory not found : {0}", scriptsLocation));
                // Returning here ends the run without an exception, so Program still exits with 0.
                return;
            }

            // Run on every pass, before the history is read, whenever the file exists.
            string verFile = Path.GetFullPath(Path.Combine(scriptsLocation, m_schemaVersionsName));
            if (File.Exists(verFile))
            {
                executeSqlScript(verFile);
            }
            else
            {
                Program.log(string.Format("File not found : {0}", verFile));
            }

            IList versions = getVersionsList();
            // Keys are bare file names and values are full paths, kept sorted by name. Zero-padded
            // version parts make this the version order, so db.01.02.0003.sql comes before
            // db.01.10.0000.sql.
            SortedList sortedList = getSqlFiles(scriptsLocation, this.FilePattern);
            // Only names that give a version are change scripts. The others are neither offered
            // nor run, as they could not be recorded.
            for (int index = sortedList.Count - 1; index >= 0; index--)
            {
                // The loop runs backwards so that RemoveAt does not shift entries not yet checked.
                if (getVersion(sortedList.GetKey(index).ToString()) == null)
                {
                    sortedList.RemoveAt(index);
                }
            }
            
            if (versions.Count == 0)
            {
                Program.log("No version history found in the database.");
                string baselineFile = Path.GetFullPath(Path.Combine(scriptsLocation, m_baselineName));
                if (File.Exists(baselineFile))
                {
                    this.executeSqlScript(baselineFile);
                    // The baseline script may fill the history itself, so the history is read
                    // again to find out.
                    versions = getVersionsList();
                    if (versions.Count == 0)
                    {
                        // The fallback record names "baseline.sql" whatever file the baseline-name
                        // setting points to.
                        Program.log(string.Format("Warning : baseline.sql didn't initialize the version history. Initializing the schema to version 01.00.0000."));
                        SchemaVersion ver1 = new SchemaVersion();
                        ver1.Major = "01";
                        ver1.Minor = "00";
                        ver1.Revision = "0000";
                        ver1.ScriptName = "baseline.sql";
                        ver1.UpdatedOn = DateTime.Now;
                        this.saveVersion(ver1);
                        versions = getVersionsList();
                    }
                }
                else
                {
                    Program.log(string.Format("baseline file not found : {0}", baselineFile));
                }
               
            }
            else
            {
                displayVersionHistory(versions);
            }

            bool postUpdate = false;

            // With no history nothing can be placed in order, so the run stops here and post
            // scripts are not run either.
            if (versions.Count == 0)
            {
                Program.log(string.Format("ERROR : versions table is empty. Can not proceed with updates."));
                return;
            }
            else if (sortedList.Count == 0)
            {
                Program.log(string.Format("\n\nNo updates available."));
            }
            else
            {
                SchemaVersion ver=getCurrentVersion(versions);
                currentVersionChangeFileName = getChangeFileName(ver);
                // Looks up the file named after the current version among the remaining change
                // scripts.
                changeIndex = sortedList.IndexOfKey(currentVersionChangeFileName);

                if (changeIndex >= 0)
                {
                    // The current version's script is the last one, so nothing is newer.
                    if (changeIndex + 1 == sortedList.Count)
                    {
                        Program.log(string.Format("\n\nNo updates available."));
                    }
                    else
                    {
                        // Starts with the script right after the current one.
                        postUpdate = executeWorkFlow(sortedList, changeIndex + 1);
                    }
                }
                else
                {
                    // The current version has no file here, so the first script whose version
                    // compares greater is the start. With current version 01.02.0003 and files
                    // 01.02.0001 and 01.03.0000, the run starts at 01.03.0000.
                    bool hasUpdates = false;
                    for (int index = 0; index < sortedList.Count; index++)
                    {
                        SchemaVersion testVer = getVersion(sortedList.GetKeyList()[index].ToString());
                        if (testVer == null)
                        {
                            continue;
                        }
                        int comparison=testVer.Compare(ver);
                        if (comparison > 0)
                        {
                            hasUpdates = true;
                            postUpdate = executeWorkFlow(sortedList, index);
                            break;
                        }
                    }

                    if (!hasUpdates)
                    {
                        Program.log(string.Format("\n\nNo updates available."));
                    }
                }
                
            }

            // Post scripts run when the "post-script-always-apply" setting is true or change
            // scripts were applied. postUpdate stays false when there were no updates or the user
            // said no.
            if (m_postAlways || postUpdate)
            {
                //check if any files exist for post
                SortedList postSorted = getSqlFiles(scriptsLocation, this.PostFilePattern);
                if (postSorted.Count > 0)
                {
                    Program.log(string.Format("\n\nApplying post-scripts ..."));
                    // Post scripts are never recorded, so each qualifying run applies all of them
                    // again.
                    applyChanges(postSorted, 0, false);
                }
            }

        }

        /// <summary>
        /// Returns true when the scripts were applied, which includes the case where no
        /// confirmation was asked.
        /// </summary>
        private bool executeWorkFlow(SortedList sortedList, int index)
        {
            bool confirmation = true;
            displayAvailableUpdates(sortedList, index);

            if (this.ConfirmBeforeUpdate)
            {
                confirmation = getConfirmation("Apply updates ?");
            }
            if (confirmation)
            {
                Program.log("\n\nApplying updates ...");
                applyChanges(sortedList, index,true);
            }
            return confirmation;
        }

        /// <summary>
        /// Lists every key from startIndex to the end, the same range applyChanges will run.
        /// </summary>
        private void displayAvailableUpdates(SortedList sortedList, int startIndex)
        {
            IList keys = sortedList.GetKeyList();
            Program.log(string.Format("\n\nAvailable updates\n===================="));
            for (int index = startIndex; index < sortedList.Count; index++)
            {
                Program.log(keys[index].ToString());
            }
        }

        /// <summary>
        /// Blocks on console input until a line or the end of input arrives.
        /// </summary>
        private bool getConfirmation(string question)
        {
            bool confirmed = false;
            Console.WriteLine(string.Format("{0} [y = yes | n = no] (no)",question));
            string user_input = Console.ReadLine();
            // Only "y" in any case confirms. Any other input means no, and so does end of input,
            // where ReadLine returns null.
            if (user_input != null && user_input.ToLowerInvariant() == "y")
            {
                confirmed = true;
            }

            return confirmed;
        }

        /// <summary>
        /// Runs each script from index to the end in key order. executeSqlScript throws on a
        /// failing script, which stops the loop. With updateVersionLog set, a record is saved only
        /// after its script has succeeded.
        /// </summary>
        private void applyChanges(SortedList sortedList, int index, bool updateVersionLog)
        {
            string fileName = "";
            if(sortedList.Count==0)
            {
                return;
            }
            IList keys = sortedList.GetKeyList();
            for (int fileIndex = index; fileIndex < sortedList.Count; fileIndex++)
            {
                // Values hold full paths; the keys are only the names.
                fileName = sortedList[keys[fileIndex].ToString()].ToString();
                executeSqlScript(fileName);
                
                if(updateVersionLog)
                {
                    SchemaVersion ver = new SchemaVersion();
                    ver.ScriptName = Path.GetFileName(fileName);
                    // Execute keeps only names of the form prefix.major.minor.revision.extension.
                    string[] arr = ver.ScriptName.Split(".".ToCharArray());
                    // "db.01.02.0003.sql" records Major "01", Minor "02" and Revision "0003".
                    ver.Major = arr[1];
                    ver.Minor = arr[2];
                    ver.Revision = arr[3];

                    ver.UpdatedOn = DateTime.Now;
                    this.saveVersion(ver);
                }
            }
        }

        /// <summary>
        /// Searches only the given folder, not subfolders, so file names are unique and
        /// SortedList.Add cannot meet a duplicate key. An empty result is logged and returned as an
        /// empty list.
        /// </summary>
        private SortedList getSqlFiles(string folder, string pattern)
        {
            SortedList sl = new SortedList();
            string[] allFiles = Directory.GetFiles(folder, pattern);
            if (allFiles.Length == 0)
            {
                Program.log(string.Format("No files available here : {0} [{1}]", folder, pattern));
                return sl;
            }
            foreach (string fileName in allFiles)
            {
                sl.Add(Path.GetFileName(fileName), fileName);
            }
            return sl;
        }

        /// <summary>
        /// Starts the configured command with the filled arguments and waits for it to end. Any
        /// exit code other than 0 becomes an exception, which is logged and rethrown, so a failing
        /// script stops the run.
        /// </summary>
        private void executeSqlScript(string sqlFile)
        {
            Program.log(string.Format("executing {0} ..", Path.GetFileName(sqlFile)));
            Process p = new Process();
            p.StartInfo.FileName = m_exeFile;
            // %SqlFile% gets the full path, since the process runs in the executable's folder, not
            // the scripts directory.
            string exeArgsFilled = m_exeArgs.Replace("%SqlFile%", sqlFile);
            exeArgsFilled = exeArgsFilled.Replace("%UserName%", UserName);
            exeArgsFilled = exeArgsFilled.Replace("%Password%", Password);

            p.StartInfo.Arguments = exeArgsFilled;
            p.StartInfo.WorkingDirectory = getAppPath();
            p.StartInfo.UseShellExecute = false;
            int exitCode = 99;
            try
            {
                p.Start();
                p.WaitForExit();
                exitCode = p.ExitCode;
                if (exitCode != 0)
                {
                    throw new ApplicationException(string.Format("Error executing process : {0}. Exit code : {1}", m_exeFile, exitCode));
                }
            }
            catch(Exception ex)
            {
                Program.log(ex.ToString());
                throw;
            }
            finally
            {
                // Runs on success and on failure alike.
                p.Dispose();
            }
        }
    }
}
