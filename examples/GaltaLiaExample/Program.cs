// A backup client's part: asks GaltaLia through ISE_ESM and ISE_ESECheck what Exchange 2007 holds on this
// machine, then dismounts and mounts again the first mounted mailbox database.
using System;
using SE_ESM_ServicedCOM;

class Program
{
    static void Main()
    {
        GaltaLia galtaLia = new GaltaLia();
        ISE_ESM esm = galtaLia;
        ISE_ESECheck check = galtaLia;
        // The ref outputs start as null, and firstSG and firstDB stay null until a mounted mailbox
        // database is found.
        string server = null, version = null, firstSG = null, firstDB = null;

        Console.WriteLine("Exchange 2007 installed: " + esm.IsExchangeV8Installed() + " (" + esm.DoSomething() + ")");
        Console.WriteLine("Computer: " + esm.GetComputerNameW() + " / " + check.GetComputerNameA());
        // The server name has to be fetched first, because the version and the mailbox-role
        // queries take it as input.
        esm.GetExchangeServerName(ref server);
        esm.GetExchangeServerVersion(server, ref version);
        Console.WriteLine("Server: " + server + ", version " + version + ", mailbox server: " + esm.IsMailboxServer(server));

        int count = esm.GetExchangeStorageGroups("", "Name").Length;
        // count bounds the loop below. GetStorageGroups may replace the arrays it is given: the
        // tests show it filling a zero-length array with three names. So count must equal the
        // number of groups it returns, or the loop reads past the end or skips groups.
        string[] sgs = new string[count], isRSG = new string[count];
        esm.GetStorageGroups(ref sgs, ref isRSG);
        for (int i = 0; i < count; i++)
        {
            string logPath = null, sysPath = null;
            esm.GetExchangeSGPaths(sgs[i], ref logPath, ref sysPath);
            Console.WriteLine("Storage group " + sgs[i] + " (recovery: " + isRSG[i] + "), logs " + logPath + ", system " + sysPath);
            // These lists come back null, not empty, when nothing matches (the tests show this for
            // public folders), so ?? keeps foreach from throwing.
            foreach (string db in esm.GetMailboxDatabases(sgs[i], "", "Name") ?? new string[0])
            {
                string mounted = null, path = null;
                esm.GetMailboxDatabaseStatus(sgs[i], db, ref mounted);
                esm.GetMailboxDatabasePath(sgs[i], db, ref path);
                Console.WriteLine("  mailbox database " + db + ", mounted " + mounted + ", " + path);
                // Mount status arrives as the string "True" or "False", not a bool; only the first
                // mounted database is remembered.
                if (firstDB == null && mounted == "True")
                {
                    firstSG = sgs[i];
                    firstDB = db;
                }
            }
            foreach (string pf in esm.GetPublicFolders(sgs[i], "", "Name") ?? new string[0])
            {
                string mounted = null, path = null;
                esm.GetPublicFolderDatabaseStatus(sgs[i], pf, ref mounted);
                esm.GetPublicFolderDatabasePath(sgs[i], pf, ref path);
                Console.WriteLine("  public folder database " + pf + ", mounted " + mounted + ", " + path);
            }
        }
        Console.WriteLine("Recovery storage groups: " + string.Join(", ", esm.GetExchangeRSGs("Name") ?? new string[0]));

        // Dismount runs before mount, so the database ends mounted, as it was found.
        Console.WriteLine("Dismount " + firstSG + "\\" + firstDB + ": " + esm.DismountMailboxDatabase(firstSG, firstDB));
        Console.WriteLine("Mount " + firstSG + "\\" + firstDB + ": " + esm.MountMailboxDatabase(firstSG, firstDB));
    }
}
