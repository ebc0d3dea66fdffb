/*
 * Each test runs the built agent as a separate dotnet process against the test server and checks
 * the exit code and output. The static constructor starts that server once, on a fixed port, with
 * the single account ann:secret. Storage is shared by all tests, but each test instance gets its
 * own local temporary folder, so stored names do not collide.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class BackupAgentTests
{
    private const string Ann = " -server http://127.0.0.1:5187 -login ann -password secret";
    private static readonly string Storage = Directory.CreateTempSubdirectory().FullName;
    private readonly string local = Directory.CreateTempSubdirectory().FullName;

    static BackupAgentTests()
    {
        BackupServer.Start(new string[] { "http://127.0.0.1:5187", Storage, "ann:secret" });
    }

    private static string Run(string args)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet", AppContext.BaseDirectory + "BackupAgent.dll " + args);
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        Process process = Process.Start(info);
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        // The result reads like "0 2 file(s) backed up." plus a newline: the exit code, a space,
        // then stdout followed by stderr.
        return process.ExitCode + " " + output;
    }

    private string BackUpFolder(string key)
    {
        Directory.CreateDirectory(local + "/sub");
        File.WriteAllText(local + "/a.txt", "first");
        // The # in this name checks that Send escapes stored names.
        File.WriteAllText(local + "/sub/b#.txt", "second");
        Assert.Equal("0 2 file(s) backed up.\n", Run("backup " + local + key + Ann));
        // Stored names drop the path root, so the Unix path /tmp/abc is stored as tmp/abc.
        return local.Substring(1);
    }

    [Fact]
    public void HelpPrintsVersionAndUnknownTaskFails()
    {
        Assert.StartsWith("0 BackupAgent 1.0.0.0\nBackupAgent [help]", Run("HELP"));
        Assert.Equal("1 Error: Unknown task: copy\n", Run("copy"));
    }

    [Fact]
    public void LoginChecksPassword()
    {
        // Options with no task name log in, as the expected output shows.
        Assert.Equal("0 Logged in as ann.\n", Run(Ann));
        // Appending x turns the password into secretx, which the server refuses with 401.
        Assert.Contains("401", Run(Ann + "x"));
    }

    [Fact]
    public void BackupStoresEachFileUnderItsPath()
    {
        Assert.Equal("second", File.ReadAllText(Storage + "/ann/" + BackUpFolder("") + "/sub/b#.txt"));
    }

    [Fact]
    public void DirListsStoredNames()
    {
        string stored = BackUpFolder("");
        Assert.Equal("0 " + stored + "/sub/b#.txt\n", Run("dir " + stored + "/sub" + Ann));
        Assert.Contains(stored + "/a.txt\n", Run("dir" + Ann));
    }

    [Fact]
    public void RestoreDecryptsWithKeyAndRefusesWrongKey()
    {
        string stored = BackUpFolder(" -key k1");
        Assert.NotEqual("first", File.ReadAllText(Storage + "/ann/" + stored + "/a.txt"));
        string restore = "restore " + stored + " -to " + local + "/to" + Ann + " -key k";
        // Appending 2 gives the wrong key k2 and appending 1 the backup key k1. The wrong key must
        // fail before the target folder exists.
        Assert.StartsWith("1 Error: ", Run(restore + "2"));
        Assert.False(Directory.Exists(local + "/to"));
        Assert.Equal("0 2 file(s) restored.\n", Run(restore + "1"));
        Assert.Equal("first", File.ReadAllText(local + "/to/" + stored + "/a.txt"));
    }

    [Fact]
    public void DeleteRemovesStoredFolder()
    {
        string stored = BackUpFolder("");
        Assert.Equal("0 2 file(s) deleted.\n", Run("delete " + stored + Ann));
        Assert.Equal("0 ", Run("dir " + stored + Ann));
    }

    [Fact]
    public void MalformedServerUrlFails()
    {
        Assert.StartsWith("1 Error: Invalid URI", Run("dir -server nourl"));
    }

    [Fact]
    public void SettingsFileIsUsed()
    {
        string settings = Directory.CreateDirectory(AppContext.BaseDirectory + "Settings").FullName;
        // The test expects the agent to read settings from the Settings folder beside its binary
        // and, with tracking on, to log under TrackLogs there.
        File.WriteAllText(settings + "/ServiceSettings.xml", "<ServiceSettings><TrackServerResponse>true</TrackServerResponse></ServiceSettings>");
        Run(Ann);
        File.Delete(settings + "/ServiceSettings.xml");
        Assert.Contains("login: 200", File.ReadAllText(settings + "/TrackLogs/ServerResponses.log"));
    }
}
