using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

// CalmeLinPop logs to one file in the temp folder and finds hosts by process name: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalmeLin.Tests;

/// <summary>The host's built executable, started as Chrome or Edge starts it.</summary>
sealed class NativeHost : IDisposable
{
    public static readonly string Executable = Path.Combine(AppContext.BaseDirectory, "FenvaTec_x64");

    readonly Process _process;

    public NativeHost(string? tempFolder = null)
    {
        var start = new ProcessStartInfo(Executable)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["CHROME_CRASHPAD_PIPE_NAME"] = "crashpad_test";
        if (tempFolder != null)
        {
            start.Environment["TMPDIR"] = tempFolder;
        }
        _process = Process.Start(start)!;
    }

    public int Id => _process.Id;

    /// <summary>Sends one framed message and returns the host's answer.</summary>
    public JsonElement Request(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        WriteRaw([.. BitConverter.GetBytes(body.Length), .. body]);
        return Receive();
    }

    public void WriteRaw(byte[] bytes)
    {
        _process.StandardInput.BaseStream.Write(bytes);
        _process.StandardInput.BaseStream.Flush();
    }

    public void CloseInput() => _process.StandardInput.Close();

    /// <summary>The next framed message that the host writes to the browser.</summary>
    public JsonElement Receive()
    {
        var read = Task.Run(() =>
        {
            var stdout = _process.StandardOutput.BaseStream;
            var length = new byte[4];
            stdout.ReadExactly(length);
            var body = new byte[BitConverter.ToInt32(length)];
            stdout.ReadExactly(body);
            return JsonDocument.Parse(body).RootElement.Clone();
        });
        Assert.True(read.Wait(TimeSpan.FromSeconds(10)), "the host wrote no message to the browser");
        return read.Result;
    }

    public int WaitForExit()
    {
        Assert.True(_process.WaitForExit(10_000), "the host is still running");
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
            _process.WaitForExit();
        }
        _process.Dispose();
    }
}
