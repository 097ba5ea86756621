/*
 * Checks the relay from CalmeLinPop through a running host to the browser. CalmeLinPop.Main is
 * called in-process with one argument, and the host's stdout is read as the browser reads it. Each
 * host is sent register first. A message passed through the host's named pipe should then appear
 * as one framed message carrying its type, data, source and browserTarget.
 */
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace CalmeLin.Tests;

public class RelayTests
{
    static int CalmeLinPop(string argument) => global::CalmeLinPop.Program.Main([argument]);

    [Fact]
    public void AWebExtensionMessageReachesTheBrowserThroughTheHost()
    {
        using var host = new NativeHost();
        host.Request("{\"type\":\"register\"}");

        // The argument is webextension, type, JSON data, browser. The data arrives as the same
        // JSON object, not as a string.
        Assert.Equal(0, CalmeLinPop("webextension,showMember,{\"memberId\":\"123\",\"name\":\"Ann\"},chrome"));

        var message = host.Receive();
        Assert.Equal("showMember", message.GetProperty("type").GetString());
        Assert.Equal("{\"memberId\":\"123\",\"name\":\"Ann\"}", message.GetProperty("data").GetRawText());
        Assert.Equal("calmelinpop", message.GetProperty("source").GetString());
        Assert.Equal("chrome", message.GetProperty("browserTarget").GetString());
    }

    [Fact]
    public void LinksArriveWithTheirTypeAndData()
    {
        using var host = new NativeHost();
        host.Request("{\"type\":\"register\"}");

        // A link's handler strips the quotes from the JSON.
        Assert.Equal(0, CalmeLinPop("calmelinpop://webextension,showMember,{memberId:456}"));
        Assert.Equal("{\"memberId\":\"456\"}", host.Receive().GetProperty("data").GetRawText());

        // A query string after the type becomes the data object, with each value as a JSON string.
        Assert.Equal(0, CalmeLinPop("calmelinpop://webextension,lookup?acct=9&x=1"));
        var lookup = host.Receive();
        Assert.Equal("lookup", lookup.GetProperty("type").GetString());
        Assert.Equal("{\"acct\":\"9\",\"x\":\"1\"}", lookup.GetProperty("data").GetRawText());
    }

    /// <summary>
    /// With no host's pipe to connect to, CalmeLinPop exits with 1 whether or not a browser is
    /// named.
    /// </summary>
    [Theory]
    [InlineData("webextension,ping")]
    [InlineData("webextension,ping,chrome")]
    public void AMessageFailsWhenNoHostRuns(string argument)
    {
        Assert.Equal(1, CalmeLinPop(argument));
    }

    [Fact]
    public void TheHostDoesNotPassOnAMessageForAnotherBrowser()
    {
        using var host = new NativeHost();
        host.Request("{\"type\":\"register\"}");
        // The pipe name is CalmeLinExtensionPipe_<browser>_<host pid>. The host still replies OK
        // to a message targeted at edge.
        using (var pipe = new NamedPipeClientStream(".", $"CalmeLinExtensionPipe_chrome_{host.Id}", PipeDirection.InOut))
        {
            pipe.Connect(5000);
            pipe.Write(Encoding.UTF8.GetBytes("{\"type\":\"forEdge\",\"browserTarget\":\"edge\"}"));
            var reply = new byte[2];
            pipe.ReadExactly(reply);
            Assert.Equal("OK", Encoding.UTF8.GetString(reply));
        }

        // The edge message must not be passed on, so the next framed output has to be this ping. A
        // forwarded forEdge message would arrive first and fail the assert.
        Assert.Equal(0, CalmeLinPop("webextension,ping,chrome"));

        Assert.Equal("ping", host.Receive().GetProperty("type").GetString());
    }
}
