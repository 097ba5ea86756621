/*
 * Starts the built FenvaTec host as a separate process and checks both the manifest it writes and
 * how it answers framed stdio messages. Each test gets its own temp folder, which Dispose deletes.
 * WriteManifest runs the executable with write-manifest and that folder, and ReadManifest parses
 * the JSON file written there. The stdio tests point the host's TMPDIR at the same folder, so log
 * pruning and the new log file can be seen.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace CalmeLin.Tests;

public class HostTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("fenvatec").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Standard error is redirected and drained before WaitForExit, so a full error pipe can't
    /// block the child and leave the wait hanging.
    /// </summary>
    static int WriteManifest(string folder)
    {
        var start = new ProcessStartInfo(NativeHost.Executable) { RedirectStandardError = true };
        start.ArgumentList.Add("write-manifest");
        start.ArgumentList.Add(folder);
        using var process = Process.Start(start)!;
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    JsonElement ReadManifest(string name) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(_folder, name))).RootElement;

    [Fact]
    public void WriteManifestWritesTheManifestIntoTheFolder()
    {
        Assert.Equal(0, WriteManifest(_folder));

        var manifest = ReadManifest("calmelin.nativemessaging.json");
        Assert.Equal("calmelin.nativemessaging", manifest.GetProperty("name").GetString());
        Assert.Equal("stdio", manifest.GetProperty("type").GetString());
        // The manifest's path is the executable name joined to the folder that was passed in.
        Assert.Equal(Path.Combine(_folder, "FenvaTec.exe"), manifest.GetProperty("path").GetString());
        Assert.Equal(["chrome-extension://EXTENSION_ID_PLACEHOLDER/"],
            manifest.GetProperty("allowed_origins").EnumerateArray().Select(origin => origin.GetString()));
    }

    [Fact]
    public void WriteManifestNamesAnX64ExecutableInItsOwnManifest()
    {
        // An empty FenvaTec_x64.exe is enough: its presence alone makes the manifest name the x64
        // executable and use the _x64 file name, and the plain manifest is then not written.
        File.WriteAllText(Path.Combine(_folder, "FenvaTec_x64.exe"), "");

        Assert.Equal(0, WriteManifest(_folder));

        Assert.False(File.Exists(Path.Combine(_folder, "calmelin.nativemessaging.json")));
        Assert.Equal(Path.Combine(_folder, "FenvaTec_x64.exe"),
            ReadManifest("calmelin.nativemessaging_x64.json").GetProperty("path").GetString());
    }

    [Fact]
    public void TheHostAnswersTheBrowserAndEndsWhenItsInputCloses()
    {
        // Logs are named FenvaTec_<browser>_<pid>.log. One is dated 8 days back and one 6, and
        // after exit only the older one is gone, so the age cutoff lies between them.
        var oldLog = Path.Combine(_folder, "FenvaTec_chrome_1.log");
        var newLog = Path.Combine(_folder, "FenvaTec_msedge_2.log");
        File.WriteAllText(oldLog, "");
        File.WriteAllText(newLog, "");
        File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-8));
        File.SetLastWriteTime(newLog, DateTime.Now.AddDays(-6));

        using var host = new NativeHost(_folder);
        // Each message here gets exactly one framed reply. An unknown type such as launch gets an
        // error reply and does not end the host.
        var registered = host.Request("{\"type\":\"register\"}");
        Assert.Equal("registered", registered.GetProperty("type").GetString());
        Assert.Equal("success", registered.GetProperty("status").GetString());
        var pong = host.Request("{\"type\":\"ping\"}");
        Assert.Equal("pong", pong.GetProperty("type").GetString());
        Assert.True(pong.GetProperty("timestamp").GetInt64() > 0);
        Assert.Equal("heartbeat_ack", host.Request("{\"type\":\"heartbeat\"}").GetProperty("type").GetString());
        var error = host.Request("{\"type\":\"launch\"}");
        Assert.Equal("error", error.GetProperty("type").GetString());
        Assert.Equal("Unknown message type", error.GetProperty("message").GetString());

        // Closing stdin is the normal end: the host must exit with code 0 within 10 seconds.
        host.CloseInput();

        Assert.Equal(0, host.WaitForExit());
        Assert.False(File.Exists(oldLog));
        Assert.True(File.Exists(newLog));
        // NativeHost sets CHROME_CRASHPAD_PIPE_NAME, and the new log is expected to carry chrome
        // and the host's process id in its name.
        Assert.True(File.Exists(Path.Combine(_folder, $"FenvaTec_chrome_{host.Id}.log")));
    }

    [Fact]
    public void ALengthHeaderOfZeroEndsTheHost()
    {
        using var host = new NativeHost(_folder);
        host.Request("{\"type\":\"register\"}");

        // Four zero bytes form a length header of 0 with no body, and the host must treat this as
        // the end and exit with 0.
        host.WriteRaw(new byte[4]);

        Assert.Equal(0, host.WaitForExit());
    }
}
