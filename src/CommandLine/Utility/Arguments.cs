/*
 * Turns command-line tokens into name/value pairs kept in a StringDictionary, which lowercases its
 * keys, so lookups ignore case. Each token is split on a leading "-", "--" or "/" and on the first
 * "=" or ":", giving one, two or three parts. A name with an inline value is stored at once. A
 * bare name waits for the next token and takes it as its value only if that token is a plain word;
 * otherwise the name is stored as "true". The first value given for a name wins and later ones are
 * ignored.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace CommandLine.Utility
{
    public class Arguments
    {
        private StringDictionary Parameters;

        public Arguments(string[] Args)
        {

            Parameters = new StringDictionary();
            // At most three parts are kept, so "/db:a:b" splits into "", "db" and "a:b".
            Regex Spliter = new Regex(@"^-{1,2}|^/|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Strips one optional quote or double quote from each end, so a value written as 'x'
            // or "x" is stored as x.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Name still waiting for its value, or null when none is pending.
            string Parameter = null;
            string[] Parts;

            foreach (string Txt in Args)
            {
                Parts = Spliter.Split(Txt, 3);
                switch (Parts.Length)
                {
                    // A plain token counts as a value only when a name is pending; otherwise, like
                    // a leading location argument, it is dropped.
                    case 1:
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter))
                            {
                                Parts[0] = Remover.Replace(Parts[0], "$1");
                                Parameters.Add(Parameter, Parts[0]);
                            }

                            Parameter = null;
                        }
                        break;

                    case 2:
                        if (Parameter != null)
                            if (!Parameters.ContainsKey(Parameter))
                                Parameters.Add(Parameter, "true");
                        Parameter = Parts[1];
                        break;

                    case 3:
                        if (Parameter != null)
                            if (!Parameters.ContainsKey(Parameter))
                                Parameters.Add(Parameter, "true");

                        Parameter = Parts[1];

                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            Parameters.Add(Parameter, Parts[2]);
                        }

                        Parameter = null;
                        break;
                }
            }

            // A name at the very end with no value is a switch and gets "true".
            if (Parameter != null)
                if (!Parameters.ContainsKey(Parameter))
                    Parameters.Add(Parameter, "true");
        }

        public string this[string Param]
        {
            get
            {
                // Yields null for a name that was never given.
                return (Parameters[Param]);
            }
        }
    }
}
