/*
 * Runs Exchange management PowerShell cmdlets inside a serviced component so callers can query
 * servers, storage groups, mailbox and public folder databases, and mount or dismount databases.
 * Each public method builds one command string from the cmdlet and argument constants in the
 * nested structs, escapes caller-supplied names with EscapeQuoted or QuoteArguments, and passes
 * the string to one of three private runners. Each runner builds a new runspace with the Exchange
 * admin snap-in, runs the string as a single pipeline and reads one named property from each
 * output object as a string. No runspace is kept between calls. Most single-value methods return 0
 * and put the value in a ref parameter, or return -1 when nothing came back. List methods return
 * arrays, or null when nothing matched.
 */
using System;
using System.EnterpriseServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Collections;
using System.Text.RegularExpressions;

namespace SE_ESM_ServicedCOM
{

    /// <summary>
    /// Operations GaltaLia exposes. In the implementations here, the int-returning methods give 0
    /// on success and -1 otherwise, and they pass their values back through ref parameters.
    /// </summary>
    public interface ISE_ESM
    {
        int IsExchangeV8Installed();
        int GetExchangeVersion(ref string exVersion);
        int GetExchangeServerVersion(string exServerName, ref string exVersion); 
        int GetExchangeServerName(ref string exSrvName);
        int GetExchangeSGProp(string exSGName, string sgSwitch, string sgPropName, ref string sgProp);
        int GetExchangeSGPaths(string exSGName, ref string sgLogPath, ref string sgSysPath);
        int IsMailboxServer(string exServerName);
        string[] GetExchangeStorageGroups(string sgParam, string sgProp);
        string[] GetExchangeRSGs(string sgProp);
        string[] GetMailboxDatabases(string sgName, string mbdbSwitch, string mbdbProp);
        int GetMailboxDatabaseStatus(string exSGName, string exMBDBName, ref string isMounted);
        int GetMailboxDatabasePath(string exSGName, string exMailboxName, ref string exMailboxDbPath);
        int MountMailboxDatabase(string exSGName, string exMBDBName);
        int DismountMailboxDatabase(string exSGName, string exMBDBName);
        uint GetStorageGroups(ref string[] sgs, ref string[] isRSG);
        string[] GetPublicFolders(string sgName, string mbdbSwitch, string mbdbProp);
        int GetPublicFolderDatabaseStatus(string exSGName, string exPubFolderName, ref string isMounted);
        int GetPublicFolderDatabasePath(string exSGName, string exPubFolderName, ref string exPubFolderDbPath);
        string GetComputerNameW();
        string DoSomething();
    }
    public interface ISE_ESECheck
    {
        string GetComputerNameA();
    }
    
    public partial class GaltaLia : ServicedComponent, ISE_ESM, ISE_ESECheck
    {
        /// <summary>
        /// Cmdlet name and property names for server queries. The static fields are read through
        /// the type name, and each argument fragment starts with a space so it can be concatenated
        /// straight after the cmdlet name.
        /// </summary>
        private struct ExchSrvr
        {
            public static string getExchSrvr    = "get-ExchangeServer";
            /// <summary>
            /// Empty argument text: the cmdlet runs for every server, and the last object returned
            /// supplies the value.
            /// </summary>
            public static string param          = "";
            public static string paramID        = " -Identity ";
            public static string exVersion      = "ExchangeVersion";
            public static string exName         = "Name";
            public static string isMailboxSrvr  = "IsMailboxServer";
        }
        /// <summary>
        /// Storage-group cmdlet, property names and pipeline filters.
        /// </summary>
        private struct ESG
        {
            public static string getSG          = "get-StorageGroup";
            public static string param          = "";
            public static string sgName         = "Name";
            public static string sgLogPath      = "LogFolderPath";
            public static string sgSysPath      = "SystemFolderPath";
            public static string isRSG          = "RecoveryOnly";
            public static string paramID        = " -Identity ";
            /// <summary>
            /// Pipeline segments appended after get-StorageGroup that keep only non-recovery
            /// (RecoveryOnly equal to 0) or recovery (greater than 0) groups.
            /// GetExchangeStorageGroups compares its argument with these exact strings by value.
            /// </summary>
            public static string filterNoRSG    = " | where {$_.RecoveryOnly -eq 0} ";
            public static string filterRSGOnly  = " | where {$_.RecoveryOnly -gt 0} ";
        }
        /// <summary>
        /// Database cmdlets and property names, shared by the mailbox and public folder methods.
        /// </summary>
        private struct MBDB
        {
            public static string getMBDB        = "get-MailboxDatabase";
            public static string getPUBFOLDER   = "get-PublicFolderDatabase";
            public static string mountMBDB      = "mount-Database";
            public static string dismountMBDB   = "dismount-Database";
            public static string param          = "";
            public static string paramServer    = " -Server ";
            public static string paramSG        = " -StorageGroup ";
            public static string paramID        = " -Identity ";
            public static string paramStatus    = " -Status ";
          
            public static string mbdbName       = "Name";
            public static string mbdbMounted    = "Mounted";
            public static string edbFilePath    = "EdbFilePath";
        }

        /// <summary>
        /// HKLM subkey whose presence alone is tested by IsExchangeV8Installed and DoSomething; no
        /// values are read from it.
        /// </summary>
        static string e12KeyName    = @"Software\Microsoft\Exchange\v8.0";
        /// <summary>
        /// Snap-in added to every runspace the runners create, so the Exchange cmdlets can be
        /// resolved.
        /// </summary>
        static string e12MshAdmin   = "Microsoft.Exchange.Management.PowerShell.Admin";
        /// <summary>
        /// A bool property value turns into "True" or "False" through ToString, so these strings
        /// are the expected forms of Mounted and IsMailboxServer. The comparison is case-sensitive.
        /// </summary>
        static string monadTrue     = "True";
        static string monadFalse    = "False";

        ExchSrvr theExchSrvr    = new ExchSrvr();
        ESG theESG              = new ESG();
        MBDB theMBDB            = new MBDB();

        /// <summary>
        /// Makes a value safe to place inside a PowerShell double-quoted string by putting a
        /// backtick before each backtick, straight or curly double quote, and dollar sign. For
        /// example, a"b$c becomes a`"b`$c. A null value comes back as null.
        /// </summary>
        private static string EscapeQuoted(string value)
        {
            if (value == null) { return value; }
            // Backticks are doubled first so that the backticks added by the later replacements
            // are not doubled again.
            return value.Replace("`", "``").Replace("\"", "`\"").Replace("\u201C", "`\u201C")
                        .Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E").Replace("$", "`$");
        }

        /// <summary>
        /// Splits the value on whitespace, drops empty pieces, keeps tokens that look like switches
        /// (a dash followed by letters only) as they are, and quotes and escapes every other token.
        /// Each piece gets a leading space. For example, "-Status SG 1" becomes -Status "SG" "1".
        /// An empty input yields "", and null yields null.
        /// </summary>
        private static string QuoteArguments(string value)
        {
            if (value == null) { return value; }
            string args = "";
            // A null separator array splits on any whitespace, so a name containing spaces becomes
            // several separate quoted arguments.
            foreach (string arg in value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                args += Regex.IsMatch(arg, "^-[A-Za-z]+$") ? " " + arg : " \"" + EscapeQuoted(arg) + "\"";
            }
            return args;
        }

        /// <summary>
        /// Returns 0 when the registry key opens read-only under HKLM and -1 when it is absent. The
        /// key is closed straight away.
        /// </summary>
        public virtual int IsExchangeV8Installed()
        {
            int rc;
            RegistryKey keyE12 = Registry.LocalMachine.OpenSubKey(e12KeyName, false);
            if (keyE12 != null)
            {
                keyE12.Close();
                rc = 0;
            }
            else { rc = -1; }

            return rc;
        }
        
        /// <summary>
        /// Asks for every server and returns the ExchangeVersion of the last one returned, because
        /// the single-value runner overwrites its result for each output object.
        /// </summary>
        public virtual int GetExchangeVersion(ref string exVersion)
        {
            int rc;
            string retVariable;

            exVersion = null;

            // An empty param string means the command is just "get-ExchangeServer".
            retVariable = ExecuteMonadCmdlet(ExchSrvr.getExchSrvr,
                                                ExchSrvr.param,
                                                ExchSrvr.exVersion);
            exVersion = retVariable;

            if (retVariable != null)
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }
            
            return rc;
        }
        /// <summary>
        /// Like GetExchangeVersion, but limited to one server through -Identity "name", with the
        /// name escaped for the double quotes.
        /// </summary>
        public virtual int GetExchangeServerVersion(string exServerName, ref string exVersion)
        {
            int rc;
            string retVariable;
            
            exVersion = null;

            retVariable = ExecuteMonadCmdlet(ExchSrvr.getExchSrvr,
                                                ExchSrvr.paramID + "\"" + EscapeQuoted(exServerName) + "\"",
                                                ExchSrvr.exVersion);
            exVersion = retVariable;

            if (retVariable != null)
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }

            return rc;
        }
        /// <summary>
        /// Returns the Name of the last server get-ExchangeServer emits.
        /// </summary>
        public virtual int GetExchangeServerName(ref string exSrvName)
        {
            int rc;
            string retVariable;

            exSrvName = null;

            retVariable = ExecuteMonadCmdlet(ExchSrvr.getExchSrvr,
                                                ExchSrvr.param,
                                                ExchSrvr.exName);
            exSrvName = retVariable;

            if (retVariable != null)
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }
            
            return rc;
        }
        /// <summary>
        /// sgSwitch and exSGName are escaped separately and then joined with nothing between them
        /// inside one quoted identity. For example, "A" and "B" give -Identity "AB". sgPropName
        /// selects the property to read.
        /// </summary>
        public virtual int GetExchangeSGProp(string exSGName, string sgSwitch, string sgPropName, ref string sgProp)
        {
            int rc;
            string retVariable;
            
            sgProp = null;

            string quote = "\"";
            retVariable = ExecuteMonadCmdlet(ESG.getSG,
                                                ESG.paramID + quote + EscapeQuoted(sgSwitch) + EscapeQuoted(exSGName) + quote,
                                                sgPropName);
            sgProp = retVariable;

            if (retVariable != null)
            {
                rc = 0;

            }
            else
            {
                rc = -1;
            }
            return rc;
            
        }
        /// <summary>
        /// Runs get-StorageGroup twice, once for each path. Each run opens its own runspace.
        /// </summary>
        public virtual int GetExchangeSGPaths(string exSGName, ref string sgLogPath, ref string sgSysPath)
        {
            int rc;
            sgLogPath = null;
            sgSysPath = null;

            string quote = "\"";
            sgLogPath = ExecuteMonadCmdlet(ESG.getSG,
                                                ESG.paramID + quote + EscapeQuoted(exSGName) + quote,
                                                ESG.sgLogPath);
            sgSysPath = ExecuteMonadCmdlet(ESG.getSG,
                                                ESG.paramID + quote + EscapeQuoted(exSGName) + quote,
                                                ESG.sgSysPath);

            // Succeeds only when both paths came back. A failed lookup still leaves the other path
            // in its ref parameter.
            if ( (sgLogPath != null) && (sgSysPath != null) )
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }

            return rc;
            
        }
        /// <summary>
        /// Returns 0 only when IsMailboxServer reads exactly "True". Both "False" and no output
        /// give -1.
        /// </summary>
        public virtual int IsMailboxServer(string exServerName)
        {
            int rc;
            string retVariable;

            retVariable = ExecuteMonadCmdlet(ExchSrvr.getExchSrvr,
                                                ExchSrvr.paramID + "\"" + EscapeQuoted(exServerName) + "\"",
                                                ExchSrvr.isMailboxSrvr);

            if (retVariable == monadTrue)
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }

            return rc;

        }
       
        /// <summary>
        /// Appends sgParam raw when it equals one of the two filter strings; otherwise it is
        /// tokenized by QuoteArguments. For example, "-Server X" gives get-StorageGroup -Server
        /// "X". A null sgParam leaves the bare cmdlet, because QuoteArguments returns null and
        /// concatenation treats it as empty.
        /// </summary>
        public virtual string[] GetExchangeStorageGroups(string sgParam, string sgProp)
        {

            return ExecuteMonadCmdletEx(ESG.getSG + (sgParam == ESG.filterNoRSG || sgParam == ESG.filterRSGOnly ? sgParam : QuoteArguments(sgParam)),
                                          ESG.param,
                                          sgProp);

        }
        /// <summary>
        /// Lists the chosen property for recovery groups only, through the RecoveryOnly
        /// greater-than-0 filter. Returns null when there are none.
        /// </summary>
        public virtual string[] GetExchangeRSGs(string sgProp)
        {

           return ExecuteMonadCmdletEx(ESG.getSG + ESG.filterRSGOnly,
                                          ESG.param,
                                          sgProp);

        }
        /// <summary>
        /// Builds -StorageGroup "sg" followed by the quoted extra switches. For example, sgName SG1
        /// with "-Status" gives get-MailboxDatabase -StorageGroup "SG1"  -Status.
        /// </summary>
        public virtual string[] GetMailboxDatabases(string sgName, string mbdbSwitch, string mbdbProp)
        {

            return ExecuteMonadCmdletEx(MBDB.getMBDB,
                                          MBDB.paramSG + "\"" + EscapeQuoted(sgName) + "\" " + QuoteArguments(mbdbSwitch),
                                          mbdbProp);

        }
        /// <summary>
        /// Same command shape as GetMailboxDatabases, run against get-PublicFolderDatabase.
        /// </summary>
        public virtual string[] GetPublicFolders(string sgName, string mbdbSwitch, string mbdbProp)
        {

            return ExecuteMonadCmdletEx(MBDB.getPUBFOLDER,
                                          MBDB.paramSG + "\"" + EscapeQuoted(sgName) + "\" " + QuoteArguments(mbdbSwitch),
                                          mbdbProp);

        }


        /// <summary>
        /// The database identity is written as "storagegroup\database", with both parts escaped,
        /// and -Status is appended. The Mounted value is passed back as the string "True" or
        /// "False".
        /// </summary>
        public virtual int GetMailboxDatabaseStatus(string exSGName, string exMBDBName, ref string isMounted)
        {
            int rc;
            string retVariable;

            isMounted = null;

            string quote = "\"";
            // The backslash sits between the two escaped parts inside one pair of quotes, so the
            // cmdlet receives a single identity argument.
            string param = quote + EscapeQuoted(exSGName) + "\\" + EscapeQuoted(exMBDBName) + quote;
            retVariable = ExecuteMonadCmdlet(MBDB.getMBDB,
                                                MBDB.paramID + param + MBDB.paramStatus,
                                                MBDB.mbdbMounted);
            isMounted = retVariable;

            if (retVariable != null)
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }

            return rc;
        }
        /// <summary>
        /// Uses the same identity and -Status query as the status method, but reads EdbFilePath.
        /// </summary>
        public virtual int GetMailboxDatabasePath(string exSGName, string exMailboxName, ref string exMailboxDbPath)
        {
            int rc;
            string retVariable;

            exMailboxDbPath = null;

            string quote = "\"";
            string param = quote + EscapeQuoted(exSGName) + "\\" + EscapeQuoted(exMailboxName) + quote;
            retVariable = ExecuteMonadCmdlet(MBDB.getMBDB,
                                               MBDB.paramID + param + MBDB.paramStatus,
                                               MBDB.edbFilePath);
            exMailboxDbPath = retVariable;

            if (retVariable != null)
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }

            return rc;
        }
        /// <summary>
        /// The public folder counterpart of GetMailboxDatabaseStatus.
        /// </summary>
        public virtual int GetPublicFolderDatabaseStatus(string exSGName, string exPubFolderName, ref string isMounted)
        {
            int rc;
            string retVariable;

            isMounted = null;

            string quote = "\"";
            string param = quote + EscapeQuoted(exSGName) + "\\" + EscapeQuoted(exPubFolderName) + quote;
            retVariable = ExecuteMonadCmdlet(MBDB.getPUBFOLDER,
                                                MBDB.paramID + param + MBDB.paramStatus,
                                                MBDB.mbdbMounted);
            isMounted = retVariable;

            if (retVariable != null)
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }

            return rc;
        }
        /// <summary>
        /// The public folder counterpart of GetMailboxDatabasePath.
        /// </summary>
        public virtual int GetPublicFolderDatabasePath(string exSGName, string exPubFolderName, ref string exPubFolderDbPath)
        {
            int rc;
            string retVariable;

            exPubFolderDbPath = null;

            string quote = "\"";
            string param = quote + EscapeQuoted(exSGName) + "\\" + EscapeQuoted(exPubFolderName) + quote;
            retVariable = ExecuteMonadCmdlet(MBDB.getPUBFOLDER,
                                               MBDB.paramID + param + MBDB.paramStatus,
                                               MBDB.edbFilePath);
            exPubFolderDbPath = retVariable;

            if (retVariable != null)
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }

            return rc;
        }


        /// <summary>
        /// Success is judged by querying Mounted again after the mount, not by any output of
        /// mount-Database. The result is 0 only when Mounted reads "True".
        /// </summary>
        public virtual int MountMailboxDatabase(string exSGName, string exMBDBName)
        {
            int rc;
            string retVariable;

            string quote = "\"";
            string param = quote + EscapeQuoted(exSGName) + "\\" + EscapeQuoted(exMBDBName) + quote; 

            // The return value is discarded. An empty property name is passed because no property
            // of the mount output is wanted, and any exception the cmdlet raises propagates to the
            // caller.
            ExecuteMonadCmdlet(MBDB.mountMBDB,
                                               MBDB.paramID + param,
                                               "");

            // This read-back must come after the mount. The two steps run in separate runspaces,
            // so this query sees the state the mount left behind.
            retVariable = ExecuteMonadCmdlet(MBDB.getMBDB,
                                               MBDB.paramID + param + MBDB.paramStatus,
                                               MBDB.mbdbMounted);

            if (retVariable == monadTrue)
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }

            return rc;
        }
        /// <summary>
        /// Mirrors MountMailboxDatabase: dismounts, then re-reads Mounted and returns 0 only when
        /// it is "False".
        /// </summary>
        public virtual int DismountMailboxDatabase(string exSGName, string exMBDBName)
        {
            int rc;
            string retVariable;
            
            string quote = "\"";
            string param = quote + EscapeQuoted(exSGName) + "\\" + EscapeQuoted(exMBDBName) + quote;
            
            //dismount database
            ExecuteMonadCmdlet(MBDB.dismountMBDB,
                                               MBDB.paramID + param,
                                               "");
            // The status check runs after dismount-Database has finished.
            retVariable = ExecuteMonadCmdlet(MBDB.getMBDB,
                                               MBDB.paramID + param + MBDB.paramStatus,
                                               MBDB.mbdbMounted);

            if (retVariable == monadFalse)
            {
                rc = 0;
            }
            else
            {
                rc = -1;
            }

            return rc;
        }
        /// <summary>
        /// Fills two parallel arrays, the Name and RecoveryOnly of each storage group, as strings
        /// in output order. Returns how many groups were found.
        /// </summary>
        public virtual uint GetStorageGroups(ref string[] sgs, ref string[] isRSG)
        {
            return ExecuteMonadCmdlet(ESG.getSG,
                                         ESG.param,
                                         ESG.sgName,
                                         ESG.isRSG,
                                         ref sgs,
                                         ref isRSG);
            
        }

        /// <summary>
        /// Performs the same registry presence test as IsExchangeV8Installed, but returns the
        /// lowercase strings "true" or "false" instead of 0 or -1.
        /// </summary>
        public virtual string DoSomething()
        {
            string result;
            RegistryKey keyE12 = Registry.LocalMachine.OpenSubKey(e12KeyName, false);
            if (keyE12 != null)
            {
                keyE12.Close();
                result = "true";
            }
            else { result = "false"; }
            
            return result;
        }

        /// <summary>
        /// Paired-property runner. It sizes both ref arrays to the output count and fills index i
        /// of each from the same object, so sgs[i] and isRSG[i] always describe one item. It
        /// returns the number of items filled.
        /// </summary>
        private uint ExecuteMonadCmdlet(string cmdlet, string param, string prop1, string prop2, ref string[] sgs, ref string[] isRSG)
        {

            uint i;
            PSSnapInException warning = null;
            RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();

            // Any snap-in warning is written to warning and not inspected afterwards.
            rsConfig.AddPSSnapIn(e12MshAdmin, out warning);
            Runspace rSpace = RunspaceFactory.CreateRunspace(rsConfig);
            rSpace.Open();

            // The whole command, including any pipes or filters, is one script string. This is why
            // caller values are quoted and escaped before they reach it.
            Pipeline pipeLn = rSpace.CreatePipeline(cmdlet + param);
            Collection<PSObject> psObj = pipeLn.Invoke();

            int iCount = psObj.Count;
            // Both arrays are replaced even when there is no output, so callers get empty arrays
            // and a count of 0.
            sgs = new string[iCount];
            isRSG = new string[iCount];

            i = 0;
            foreach (PSObject item in psObj)
            {
                sgs[i] = item.Properties[prop1].Value.ToString();
                isRSG[i] = item.Properties[prop2].Value.ToString();
                i++;
            }

            rSpace.Close();

            return i;
        }

        /// <summary>
        /// Single-value runner. It returns the prop value of the last object in the output, because
        /// each loop pass overwrites retVal, or null when the pipeline produced nothing.
        /// </summary>
        private string ExecuteMonadCmdlet(string cmdlet, string param, string prop)
        {
            Runspace runspace = null;
            PSSnapInException warning = null;
            Pipeline pipeline = null;
            Collection<PSObject> retObj = null;

            IEnumerator myEnum = null;
            PSObject PsObj = null;
            string retVal = null;

            try
            {
                RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();

                rsConfig.AddPSSnapIn(e12MshAdmin, out warning);
                runspace = RunspaceFactory.CreateRunspace(rsConfig);
                runspace.Open();

                pipeline = runspace.CreatePipeline(cmdlet + param);
                retObj = pipeline.Invoke();

                myEnum = retObj.GetEnumerator();
                // With several output objects, only the final one's property survives. For
                // example, three servers yield the third server's value.
                while (myEnum.MoveNext())
                {
                    PsObj = (PSObject)myEnum.Current;
                    // The property value is converted with ToString, so bools come back as "True"
                    // or "False" and paths as plain text.
                    retVal = PsObj.Properties[prop].Value.ToString();
                }
                
                runspace.Close();
            }
            catch (Exception e)
            {
                // Before rethrowing, the exception's Source is tagged with this object's string
                // form and the runner name, so callers can tell which runner failed.
                e.Source = this.ToString() + ".ExecuteMonadCmdlet";
                throw e;
            }
            
            return retVal;
        }
        /// <summary>
        /// List runner. It returns one string per output object, in pipeline order, holding the
        /// prop value from each.
        /// </summary>
        private string[] ExecuteMonadCmdletEx(string cmdlet, string param, string prop)
        {

            Runspace runspace = null;
            PSSnapInException warning = null;
            Pipeline pipeline = null;
            Collection<PSObject> retObj = null;

            int iCount;
            int i;

            IEnumerator myEnum = null;
            PSObject PsObj = null;
            string[] aVal = null;
            string[] r = null;

            try
            {
                RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();

                rsConfig.AddPSSnapIn(e12MshAdmin, out warning);
                runspace = RunspaceFactory.CreateRunspace(rsConfig);
                runspace.Open();

                pipeline = runspace.CreatePipeline(cmdlet + param);
                retObj = pipeline.Invoke();

                iCount = retObj.Count;
                // When there is no output, null is returned rather than an empty array, so list
                // callers must check for null.
                if (iCount == 0) { 
                    runspace.Close();
                    return r;
                }
                i = 0;
                
                aVal = new string[iCount];

                myEnum = retObj.GetEnumerator();
                while (myEnum.MoveNext())
                {
                    PsObj = (PSObject)myEnum.Current;
                    // i follows the enumerator, so aVal[i] matches the i-th object and the array
                    // ends exactly full.
                    aVal[i] = PsObj.Properties[prop].Value.ToString();
                    i++;
                }

                runspace.Close();
                r = aVal;
            }
            catch (Exception e)
            {
                // Tags Source the same way as ExecuteMonadCmdlet, so a failure can be traced back
                // to the list runner.
                e.Source = this.ToString() + ".ExecuteMonadCmdletEx";
                throw e;
            }
            
            return r;
        }
    }
}
