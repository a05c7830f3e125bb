// Part of the stand-in for Windows PowerShell 1.0 with the Exchange 2007 Management Shell (see PSObject.cs):
// runs the Exchange cmdlets that GaltaLia sends on the organization file, reading the command line as PowerShell does.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        internal const string ExchangeSnapIn = "Microsoft.Exchange.Management.PowerShell.Admin";

        internal bool HasExchange { get; private set; }

        internal static string OrganizationPath
        {
            get
            {
                return Environment.GetEnvironmentVariable("EXCHANGE_ORGANIZATION")
                    ?? Path.Combine(Path.GetDirectoryName(new Uri(typeof(RunspaceConfiguration).Assembly.CodeBase).LocalPath), "Exchange.xml");
            }
        }

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            if (!string.Equals(name, ExchangeSnapIn, StringComparison.OrdinalIgnoreCase) || !File.Exists(OrganizationPath))
            {
                throw new ArgumentException("The Windows PowerShell snap-in '" + name + "' is not installed on this machine.");
            }
            HasExchange = true;
            return new PSSnapInInfo();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration configuration)
        {
            return new Runspace(configuration);
        }
    }

    public class Runspace
    {
        private readonly RunspaceConfiguration configuration;

        internal Runspace(RunspaceConfiguration configuration)
        {
            this.configuration = configuration;
        }

        internal string OrganizationPath { get; private set; }

        internal XDocument Organization { get; private set; }

        public void Open()
        {
            if (configuration.HasExchange)
            {
                OrganizationPath = RunspaceConfiguration.OrganizationPath;
                Organization = XDocument.Load(OrganizationPath);
            }
        }

        public Pipeline CreatePipeline(string command)
        {
            return new Pipeline(this, command);
        }

        /// <summary>
        /// Close only drops the loaded organization. A pipeline invoked after it, or before Open,
        /// therefore reports its cmdlet as unrecognized. PowerShell instead throws
        /// InvalidRunspaceStateException for a runspace that is not open.
        /// </summary>
        public void Close()
        {
            Organization = null;
        }
    }

    public class Pipeline
    {
        private sealed class Token
        {
            public string Text;
            public bool IsParameter;
        }

        private readonly Runspace runspace;
        private readonly string command;

        internal Pipeline(Runspace runspace, string command)
        {
            this.runspace = runspace;
            this.command = command;
        }

        public Collection<PSObject> Invoke()
        {
            List<List<Token>> elements = Parse(command);
            if (elements.Any(element => element.Count == 0))
            {
                // Parse and binding failures throw ArgumentException in this stub. PowerShell
                // raises ParseException for a bad command line and ParameterBindingException for
                // bad parameters.
                throw new ArgumentException("An empty pipe element is not allowed.");
            }
            IEnumerable<PSObject> output = RunCmdlet(elements[0]);
            foreach (List<Token> filter in elements.Skip(1))
            {
                output = Where(filter, output);
            }
            return new Collection<PSObject>(output.ToList());
        }

        // Splits at pipes and white space outside quotes and script blocks; a backtick takes the next character
        // literally, and quoted parts joined to bare text make one argument.
        private static List<List<Token>> Parse(string command)
        {
            List<List<Token>> elements = new List<List<Token>> { new List<Token>() };
            StringBuilder text = new StringBuilder();
            bool inToken = false, quoted = false, inQuotes = false;
            Action flush = () =>
            {
                if (inToken)
                {
                    string value = text.ToString();
                    elements.Last().Add(new Token { Text = value, IsParameter = !quoted && value.StartsWith("-") });
                }
                text.Clear();
                inToken = quoted = false;
            };
            for (int i = 0; i < command.Length; i++)
            {
                char c = command[i];
                if (c == '`' && i + 1 < command.Length)
                {
                    text.Append(command[++i]);
                    inToken = true;
                }
                else if ("\"\u201C\u201D\u201E".IndexOf(c) >= 0)
                {
                    inQuotes = !inQuotes;
                    inToken = quoted = true;
                }
                else if (inQuotes || !(char.IsWhiteSpace(c) || c == '|' || c == '{'))
                {
                    text.Append(c);
                    inToken = true;
                }
                else
                {
                    flush();
                    if (c == '|')
                    {
                        elements.Add(new List<Token>());
                    }
                    else if (c == '{')
                    {
                        // A script block ends at the first '}', so nested braces are cut short
                        // here, unlike PowerShell, which parses nested blocks.
                        int end = command.IndexOf('}', i);
                        if (end < 0)
                        {
                            throw new ArgumentException("Missing closing '}' in statement block.");
                        }
                        text.Append(command, i + 1, end - i - 1);
                        inToken = quoted = true;
                        flush();
                        i = end;
                    }
                }
            }
            if (inQuotes)
            {
                throw new ArgumentException("The string is missing the terminator: \".");
            }
            flush();
            return elements;
        }

        private static Dictionary<string, string> Bind(List<Token> element, params string[] parameters)
        {
            Dictionary<string, string> bound = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < element.Count; i++)
            {
                string name = "Identity";
                if (element[i].IsParameter)
                {
                    // Parameter names must be given in full here; PowerShell also accepts any
                    // unambiguous prefix, such as -Serv for -Server.
                    name = parameters.FirstOrDefault(p => p.Equals(element[i].Text.Substring(1), StringComparison.OrdinalIgnoreCase));
                    if (name == null)
                    {
                        throw new ArgumentException("A parameter cannot be found that matches parameter name '" + element[i].Text.Substring(1) + "'.");
                    }
                    if (name == "Status")
                    {
                        bound[name] = bool.TrueString;
                        continue;
                    }
                    if (++i == element.Count)
                    {
                        throw new ArgumentException("Missing an argument for parameter '" + name + "'.");
                    }
                }
                if (bound.ContainsKey(name))
                {
                    throw new ArgumentException("A positional parameter cannot be found that accepts argument '" + element[i].Text + "'.");
                }
                bound[name] = element[i].Text;
            }
            return bound;
        }

        private IEnumerable<PSObject> RunCmdlet(List<Token> element)
        {
            string name = element[0].Text;
            if (runspace.Organization != null)
            {
                switch (name.ToLowerInvariant())
                {
                    case "get-exchangeserver":
                        return Find("Server", Bind(element, "Identity")).Select(e => new PSObject(e));
                    case "get-storagegroup":
                        return Find("StorageGroup", Bind(element, "Identity", "Server")).Select(e => new PSObject(e));
                    case "get-mailboxdatabase":
                        return Find("MailboxDatabase", Bind(element, "Identity", "StorageGroup", "Server", "Status")).Select(e => new PSObject(e));
                    case "get-publicfolderdatabase":
                        return Find("PublicFolderDatabase", Bind(element, "Identity", "StorageGroup", "Server", "Status")).Select(e => new PSObject(e));
                    case "mount-database":
                    case "dismount-database":
                        Dictionary<string, string> bound = Bind(element, "Identity");
                        if (!bound.ContainsKey("Identity"))
                        {
                            throw new ArgumentException("Missing an argument for parameter 'Identity'.");
                        }
                        foreach (XElement database in Find("MailboxDatabase", bound).Concat(Find("PublicFolderDatabase", bound)))
                        {
                            database.SetAttributeValue("Mounted", name.StartsWith("mount", StringComparison.OrdinalIgnoreCase) ? bool.TrueString : bool.FalseString);
                        }
                        runspace.Organization.Save(runspace.OrganizationPath);
                        return Enumerable.Empty<PSObject>();
                }
            }
            // An unknown cmdlet, or any Exchange cmdlet before the snap-in's organization is
            // loaded, throws InvalidOperationException here. PowerShell throws
            // CommandNotFoundException with the same message.
            throw new InvalidOperationException("The term '" + name + "' is not recognized as a cmdlet, function, operable program, or script file.");
        }

        private List<XElement> Find(string kind, Dictionary<string, string> bound)
        {
            return runspace.Organization.Descendants(kind).Where(e => Matches(e, bound, "Identity")
                && Matches(e.AncestorsAndSelf("Server").First(), bound, "Server")
                && Matches(e.Parent, bound, "StorageGroup")).ToList();
        }

        // An identity matches the object's full identity (Server\StorageGroup\Database) or any tail of it after a backslash.
        private static bool Matches(XElement element, Dictionary<string, string> bound, string parameter)
        {
            string identity;
            if (!bound.TryGetValue(parameter, out identity))
            {
                return true;
            }
            string full = string.Join("\\", element.AncestorsAndSelf().Reverse().Skip(1).Select(e => (string)e.Attribute("Name")));
            return full.Equals(identity, StringComparison.OrdinalIgnoreCase)
                || full.EndsWith("\\" + identity, StringComparison.OrdinalIgnoreCase);
        }

        // where {$_.Property -eq V} and -gt V: numbers and booleans compare as numbers, other values as strings.
        private static IEnumerable<PSObject> Where(List<Token> element, IEnumerable<PSObject> input)
        {
            Match block = Regex.Match(element.Count == 2 ? element[1].Text : "", @"^\s*\$_\.(\w+)\s+-(eq|gt)\s+['""]?(.*?)['""]?\s*$", RegexOptions.IgnoreCase);
            if (!Regex.IsMatch(element[0].Text, "^(where|where-object|\\?)$", RegexOptions.IgnoreCase) || !block.Success)
            {
                throw new ArgumentException("Unsupported pipeline element: " + string.Join(" ", element.Select(t => t.Text)));
            }
            bool greater = block.Groups[2].Value.Equals("gt", StringComparison.OrdinalIgnoreCase);
            return input.Where(o =>
            {
                PSPropertyInfo property = o.Properties[block.Groups[1].Value];
                int order = Compare(property == null ? null : property.Value, block.Groups[3].Value);
                return greater ? order > 0 : order == 0;
            });
        }

        private static int Compare(object value, string operand)
        {
            double left, right;
            // Both sides are tried as numbers whatever the property's type, and quotes around the
            // operand were already stripped. So -gt holds for the string "10" against '9' here,
            // whereas PowerShell compares them as strings because the left value is a string.
            string text = value is bool ? ((bool)value ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                && double.TryParse(operand, NumberStyles.Float, CultureInfo.InvariantCulture, out right))
            {
                return left.CompareTo(right);
            }
            return string.Compare(text, operand, StringComparison.OrdinalIgnoreCase);
        }
    }
}
