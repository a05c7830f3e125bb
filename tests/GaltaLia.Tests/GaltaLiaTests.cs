using System;
using System.IO;
using Microsoft.Win32;
using SE_ESM_ServicedCOM;
using Xunit;

// Every test points EXCHANGE_ORGANIZATION at its own copy of the sample organization.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GaltaLiaTests : IDisposable
{
    const string FirstSG = "First Storage Group";
    const string FirstSGPath = @"C:\Program Files\Microsoft\Exchange Server\Mailbox\First Storage Group";
    readonly string organization = Path.GetTempFileName();
    readonly ISE_ESM esm = new GaltaLia();

    public GaltaLiaTests()
    {
        // Path.GetTempFileName has already created an empty file, so the copy must pass overwrite
        // true or it throws.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exchange.xml"), organization, true);
        Environment.SetEnvironmentVariable("EXCHANGE_ORGANIZATION", organization);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EXCHANGE_ORGANIZATION", null);
        File.Delete(organization);
    }

    [Fact]
    public void InstallDetectionFollowsTheExchangeRegistryKey()
    {
        // Creating and deleting a key under HKEY_LOCAL_MACHINE needs administrator rights, so this
        // test fails without them.
        Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Exchange\v8.0").Close();
        Assert.Equal(0, esm.IsExchangeV8Installed());
        Assert.Equal("true", esm.DoSomething());
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Exchange\v8.0");
        Assert.Equal(-1, esm.IsExchangeV8Installed());
        Assert.Equal("false", esm.DoSomething());
    }

    [Fact]
    public void ComputerNameIsThisMachines()
    {
        Assert.Equal(Environment.MachineName, esm.GetComputerNameW());
        Assert.Equal(Environment.MachineName, ((ISE_ESECheck)esm).GetComputerNameA());
    }

    [Fact]
    public void VersionComesFromTheServer()
    {
        string version = null, serverVersion = null;
        Assert.Equal(0, esm.GetExchangeVersion(ref version));
        // The lower-case name is expected to find EX01, and the server's version is expected to
        // equal the organization-wide one.
        Assert.Equal(0, esm.GetExchangeServerVersion("ex01", ref serverVersion));
        Assert.Equal("0.1 (8.0.535.0)", version);
        Assert.Equal(version, serverVersion);
    }

    [Fact]
    public void ServerNameAndMailboxRole()
    {
        string name = null;
        Assert.Equal(0, esm.GetExchangeServerName(ref name));
        Assert.Equal("EX01", name);
        Assert.Equal(0, esm.IsMailboxServer(name));
        Assert.Equal(-1, esm.IsMailboxServer("EX02"));
    }

    [Fact]
    public void StorageGroupProperties()
    {
        string logPath = null, sysPath = null, prop = null;
        Assert.Equal(0, esm.GetExchangeSGProp(FirstSG, @"EX01\", "LogFolderPath", ref prop));
        Assert.Equal(FirstSGPath, prop);
        Assert.Equal(0, esm.GetExchangeSGPaths("Second Storage Group", ref logPath, ref sysPath));
        Assert.Equal(@"D:\Exchange\Logs\Second Storage Group", logPath);
        Assert.Equal(@"D:\Exchange\System\Second Storage Group", sysPath);

        // Renames the second storage group in the file so its name holds quotes, a dollar sign and
        // a backtick (written as &quot; inside the XML attribute). The lookup by the raw name must
        // still reach the same group. The rename keeps SystemFolderPath, so the value read at 513
        // is expected again.
        File.WriteAllText(organization, File.ReadAllText(organization).Replace("\"Second Storage Group\"", "\"Second &quot;$SG&quot; `Group\""));
        Assert.Equal(0, esm.GetExchangeSGProp("Second \"$SG\" `Group", "", "SystemFolderPath", ref prop));
        Assert.Equal(sysPath, prop);

        // Failed lookups are expected to reset their ref outputs to null, even prop, which the
        // call above had set.
        Assert.Equal(-1, esm.GetExchangeSGProp("Third Storage Group", "", "LogFolderPath", ref prop));
        Assert.Equal(-1, esm.GetExchangeSGProp("EX01", "\"" + FirstSG + "\" -Server ", "LogFolderPath", ref prop));
        Assert.Equal(-1, esm.GetExchangeSGPaths("Third Storage Group", ref logPath, ref sysPath));
        Assert.Null(prop);
        Assert.Null(logPath);
        Assert.Null(sysPath);
    }

    [Fact]
    public void ListingStorageGroups()
    {
        // Without the RecoveryOnly filter the recovery group would be listed as well.
        Assert.Equal(new[] { FirstSG, "Second Storage Group" }, esm.GetExchangeStorageGroups(" | where {$_.RecoveryOnly -eq 0} ", "Name"));
        Assert.Equal(new[] { "Recovery Storage Group" }, esm.GetExchangeRSGs("Name"));
        // A filter naming no storage group is expected to throw, not to give an empty or null
        // list.
        Assert.ThrowsAny<Exception>(() => esm.GetExchangeStorageGroups(" | where {$_.Name -eq 'Sales'}", "Name"));
        string[] sgs = new string[0], isRSG = null;
        // Both output arrays are expected to be replaced: a zero-length array and a null come back
        // holding three entries each, with recovery flags as the strings "False" and "True".
        Assert.Equal(3u, esm.GetStorageGroups(ref sgs, ref isRSG));
        Assert.Equal(new[] { FirstSG, "Second Storage Group", "Recovery Storage Group" }, sgs);
        Assert.Equal(new[] { "False", "False", "True" }, isRSG);
    }

    [Fact]
    public void ListingDatabases()
    {
        Assert.Equal(new[] { "Mailbox Database", "Sales" }, esm.GetMailboxDatabases(FirstSG, "-Server EX01", "Name"));
        Assert.ThrowsAny<Exception>(() => esm.GetMailboxDatabases(FirstSG, "-Server EX01 | where {$_.Name -eq Sales}", "Name"));
        Assert.Equal(new[] { "Public Folder Database" }, esm.GetPublicFolders("Second Storage Group", "-Status", "Name"));
        // A storage group with no public folder database gives null, not an empty array.
        Assert.Null(esm.GetPublicFolders(FirstSG, "", "Name"));
    }

    [Fact]
    public void DatabaseStatusAndPath()
    {
        string mounted = null, path = null, pfMounted = null, pfPath = null;
        Assert.Equal(0, esm.GetMailboxDatabaseStatus(FirstSG, "Sales", ref mounted));
        Assert.Equal(0, esm.GetMailboxDatabasePath(FirstSG, "Sales", ref path));
        Assert.Equal(0, esm.GetPublicFolderDatabaseStatus("Second Storage Group", "Public Folder Database", ref pfMounted));
        Assert.Equal(0, esm.GetPublicFolderDatabasePath("Second Storage Group", "Public Folder Database", ref pfPath));
        Assert.Equal("False", mounted);
        // The expected path is the storage group's folder plus the database name and .edb:
        // FirstSGPath + "\Sales.edb".
        Assert.Equal(FirstSGPath + @"\Sales.edb", path);
        Assert.Equal("True", pfMounted);
        Assert.Equal(@"E:\Exchange\Second Storage Group\Public Folder Database.edb", pfPath);
    }

    [Fact]
    public void DismountAndMountMailboxDatabase()
    {
        string mounted = null;
        Assert.Equal(0, esm.DismountMailboxDatabase(FirstSG, "Mailbox Database"));
        esm.GetMailboxDatabaseStatus(FirstSG, "Mailbox Database", ref mounted);
        Assert.Equal("False", mounted);
        // The same-named database in the recovery group must read False after the dismount, so the
        // identity sent has to name the storage group.
        esm.GetMailboxDatabaseStatus("Recovery Storage Group", "Mailbox Database", ref mounted);
        Assert.Equal("False", mounted);
        Assert.Equal(0, esm.MountMailboxDatabase(FirstSG, "Mailbox Database"));
        esm.GetMailboxDatabaseStatus(FirstSG, "Mailbox Database", ref mounted);
        Assert.Equal("True", mounted);
    }

    [Fact]
    public void NoOrganizationFileThrows()
    {
        File.Delete(organization);
        string name = null;
        // With the organization file deleted the snap-in cannot load. The exception is expected to
        // reach the caller with a Source ending in .ExecuteMonadCmdlet, not to become a -1 return.
        Exception e = Assert.ThrowsAny<Exception>(() => esm.GetExchangeServerName(ref name));
        Assert.EndsWith(".ExecuteMonadCmdlet", e.Source);
    }
}
