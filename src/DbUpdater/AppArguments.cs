/*
 * Carries the option values that Program copies out of the parsed command line and that Updater
 * reads in its constructor, along with the usage text shown when no arguments are given. A null
 * value marks an option as not given, and Updater then keeps the value from its configuration file
 * or its own default.
 */
using System.Text;

namespace DbUpdater
{
    public class AppArguments
    {
        private string _location = null;
        private string _db = null;
        private string _server = null;
        private string _user = null;
        private string _password = null;
        /// <summary>
        /// Nullable so that three states stay apart: null keeps Updater's default of asking, while
        /// true or false replaces it.
        /// </summary>
        private bool? _confirm = null;
        /// <summary>
        /// Given as "pre"; null leaves the "file-prefix" app setting, or its default "db", in
        /// force.
        /// </summary>
        private string _changeFilePrefix = null;
        /// <summary>
        /// Given as "post"; null leaves the "post-script-prefix" app setting, or its default
        /// "post", in force.
        /// </summary>
        private string _postFilePrefix = null;

        /// <summary>
        /// Each line ends with "\n"; the example shows the location as a plain first token and
        /// every other option as /name:value.
        /// </summary>
        public string getHelpText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}\n","example : DbUpdater.exe SqlScripts /server:(local)\\SQLEXPRESS /db:TestDb /confirm:true");
            sb.AppendFormat("{0}\n", "location [default argument] : path to directory containing sql scripts.");
            sb.AppendFormat("{0}\n", "db [required] : target database name.");
            sb.AppendFormat("{0}\n", "server [required] : server name.");
            sb.AppendFormat("{0}\n", "user : user name for database login.");
            sb.AppendFormat("{0}\n", "password : password for database login.");
            sb.AppendFormat("{0}\n", "confirm : ask for confirmation before applying changes.");
            sb.AppendFormat("{0}\n", "pre : prefix for change sql script files.");
            sb.AppendFormat("{0}\n", "post : prefix for post sql script files.");
            return sb.ToString();
        }

        #region public
        /// <summary>
        /// Set only from a first argument that holds no colon; Updater resolves a relative value
        /// against the current directory.
        /// </summary>
        public string location
        {
            get { return _location; }
            set { _location = value; }
        }
        public string db
        {
            get { return _db; }
            set { _db = value; }
        }
        public string server
        {
            get { return _server; }
            set { _server = value; }
        }
        public string user
        {
            get { return _user; }
            set { _user = value; }
        }
        public string password
        {
            get { return _password; }
            set { _password = value; }
        }
        public bool? confirm
        {
            get { return _confirm; }
            set { _confirm = value; }
        }

        public string changeFilePrefix
        {
            get { return _changeFilePrefix; }
            set { _changeFilePrefix = value; }
        }
        public string postFilePrefix
        {
            get { return _postFilePrefix; }
            set { _postFilePrefix = value; }
        }
        #endregion
    }
}
