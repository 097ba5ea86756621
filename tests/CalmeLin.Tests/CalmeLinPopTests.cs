using CalmeLinPop;
using Xunit;

namespace CalmeLin.Tests;

public class CalmeLinPopTests
{
    static readonly string LogFile = Path.Combine(Path.GetTempPath(), "CalmeLinPop.log");

    /// <summary>Runs CalmeLinPop as it is started, and returns its exit code and what it logged.</summary>
    static (int ExitCode, string Log) Run(params string[] args)
    {
        // A missing log counts as length 0, so the first run reads the whole new file.
        long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        int exitCode = Program.Main(args);
        using var log = File.OpenRead(LogFile);
        log.Seek(logStart, SeekOrigin.Begin);
        return (exitCode, new StreamReader(log).ReadToEnd());
    }

    /// <summary>
    /// Walks up parent folders from the test output folder until one holds stubs/name, and returns
    /// that path.
    /// </summary>
    static string StandIn(string name)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "stubs", name)))
        {
            folder = folder.Parent!;
        }
        return Path.Combine(folder.FullName, "stubs", name);
    }

    [Fact]
    public void DnaStartsTheShellLauncherWithTheArgumentsAfterItsPath()
    {
        var output = Path.Combine(Directory.CreateTempSubdirectory("shelllauncher").FullName, "arguments.txt");
        Environment.SetEnvironmentVariable("SHELLLAUNCHER_OUTPUT", output);

        // The third comma field keeps its quotes and its inner comma; the asserted lines show it
        // split into two arguments, with the quotes removed and "1,2" intact.
        var (exitCode, _) = Run($"dna,{StandIn("ShellLauncher.exe")},/UEI=Y /CMD=\"CORE|LAUNCH|22000|Relationship Module|PERS|1,2\"");

        Assert.Equal(0, exitCode);
        // The launcher is started, not awaited, so this waits up to 10 seconds for both lines.
        // SpinUntil's false result is ignored, and the next assert reports the failure.
        SpinWait.SpinUntil(() => File.Exists(output) && File.ReadAllLines(output).Length == 2, 10_000);
        Assert.Equal(["/UEI=Y", "/CMD=CORE|LAUNCH|22000|Relationship Module|PERS|1,2"], File.ReadAllLines(output));
    }

    [Fact]
    public void NoArgumentLogsTheUsage()
    {
        var (exitCode, log) = Run();

        Assert.Equal(1, exitCode);
        Assert.Contains("Usage: CalmeLinPop.exe", log);
    }

    /// <summary>
    /// Each row pairs one argument with a phrase that the log must contain after the run fails with
    /// exit code 1.
    /// </summary>
    [Theory]
    [InlineData("dna,/no/such/ShellLauncher,/UEI=Y", "ShellLauncher not found")]
    [InlineData("dna,/usr/bin/true,/UEI=Y", "/usr/bin/true is not ShellLauncher.exe")]
    [InlineData("dna", "Invalid parameter format")]
    [InlineData("browser,opera,https://example.com", "Invalid browserType 'opera'")]
    [InlineData("launch,12345", "Unsupported application 'launch'")]
    [InlineData("comtest", "Failed to get COM type")]
    public void AJobThatCannotRunFailsWithItsReason(string argument, string reason)
    {
        var (exitCode, log) = Run(argument);

        Assert.Equal(1, exitCode);
        Assert.Contains(reason, log);
    }

    [Theory]
    [InlineData("calmelinpop://episys,12345,1,T,ChangeWorkAreaTo:TellerTransactions")]
    [InlineData("calmelinpop:episys,12345,1,T,ChangeWorkAreaTo:TellerTransactions")]
    public void ALinkReachesTheJobItNames(string link)
    {
        var (exitCode, log) = Run(link);

        // No COM here: the episys job ends at the missing Ras.Telephony type.
        Assert.Equal(1, exitCode);
        Assert.Contains("Ras.Telephony is not in the registry", log);
        Assert.DoesNotContain("Unsupported application", log);
    }
}
