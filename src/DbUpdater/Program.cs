/*
 * Entry point that parses the command line, checks the required options, copies them into
 * AppArguments and hands them to Updater. Updater's constructor reads configuration, and its
 * Execute method applies the scripts. The process exits with 1 when no arguments are given and
 * with 9 when anything throws. It exits with 0 otherwise, including when Execute stops early after
 * only logging a problem.
 */
using System;
using CommandLine.Utility;


namespace DbUpdater
{
    class Program
    {
        static int Main(string[] cmdLine)
        {
            Program p = new Program();
            return p.Run(cmdLine);
        }

        private void showHelp(AppArguments appArgs)
        {
            Console.WriteLine(appArgs.getHelpText());
        }

        private int Run(string[] args)
        {
            AppArguments argInfo = new AppArguments();
            Arguments CommandLine = null;
            int exitcode = 0;
            try
            {

                if(args.Length==0)
                {
                    showHelp(argInfo);
                    return 1;
                }

                // The location is taken from the first token before parsing, because Arguments
                // drops plain tokens that follow no name.
                if (args.Length >= 1 && !args[0].Contains(":"))
                {
                    argInfo.location = args[0];
                }
                CommandLine = new Arguments(args);
                if (CommandLine["db"] == null)
                {
                    throw new ArgumentNullException("db");
                }

                if (CommandLine["server"] == null)
                {
                    throw new ArgumentNullException("server");
                }

                // A name given with an empty value, as in /db:, passes the null check above and is
                // rejected here.
                if (CommandLine["db"].Length == 0)
                {
                    throw new ArgumentException("db");
                }

                if (CommandLine["server"].Length == 0)
                {
                    throw new ArgumentException("server");
                }

                argInfo.db = CommandLine["db"];
                argInfo.server = CommandLine["server"];
                // Convert.ToBoolean accepts only "true" or "false" in any case; other text, such
                // as "yes", throws and ends the run with exit code 9.
                if (CommandLine["confirm"] != null)
                {
                    argInfo.confirm = Convert.ToBoolean(CommandLine["confirm"]);
                }
                
                argInfo.changeFilePrefix = CommandLine["pre"];
                argInfo.postFilePrefix = CommandLine["post"];
                argInfo.user = CommandLine["user"];
                argInfo.password = CommandLine["password"];
                Updater u = new Updater(argInfo);
                u.Execute();
            }
            catch(Exception ex)
            {
                log(ex.ToString());
                exitcode = 9;
            }

            return exitcode;
        }

        internal static void log(string text)
        {
            Console.WriteLine(text);
        }

    }
}
