/*
 * AtSession line classification: echo dropped, answer lines collected up to OK, URCs diverted while
 * a command waits, ERROR / +CMS / +CME failures with their codes, the '>' prompt, and the timeout.
 * Driven through FakePort, a minimal in-memory ISerialPort defined here.
 */
using System.Text;
using SimNest.Core.At;
using SimNest.Core.Serial;
using Xunit;

namespace SimNest.Tests;

/// <summary>
/// Each test gets its own FakePort and AtSession, and pushes the module's bytes only after
/// SendAsync, so a command is already pending when they arrive.
/// </summary>
public class AtSessionTests
{
    /// <summary>Generous deadline for anything that should settle at once (loaded machines).</summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task EchoIsDroppedAnswersCollectedAndUrcDivertedUntilOk()
    {
        var port = new FakePort();
        using var session = new AtSession(port, 60_000);
        var urcs = new List<string>();
        session.UrcReceived += (_, line) => urcs.Add(line);

        var task = session.SendAsync("AT+CSQ");
        // The answer arrives in pieces; "+CSQ:" is also a URC prefix, but the pending command expects it.
        port.Push("AT+CSQ\r\r\n+CSQ: 2");
        // The break inside "21" checks that bytes are held until a line end. The blank line before
        // OK does not appear among the answer lines.
        port.Push("1,0\r\n+CMTI: \"SM\",3\r\n\r\nOK\r\n");
        var response = await task.WaitAsync(Deadline);

        // Only a carriage return follows the command, not "\r\n".
        Assert.Equal("AT+CSQ\r", port.Written);
        Assert.Equal("OK", response.Terminator);
        // The echoed "AT+CSQ" line is not in the answer, and the +CMTI line went to UrcReceived
        // instead.
        Assert.Equal(new[] { "+CSQ: 21,0" }, response.Lines);
        Assert.Equal(new[] { "+CMTI: \"SM\",3" }, urcs);
    }

    [Theory]
    [InlineData("ERROR", AtErrorKind.Error, "AT_ERROR", null, "returned ERROR")]
    // CMS and CME codes overlap: the prefix decides the table.
    [InlineData("+CMS ERROR: 10", AtErrorKind.Cms, "CMS_ERROR", 10, "call barred")]
    [InlineData("+CME ERROR: 10", AtErrorKind.Cme, "CME_ERROR", 10, "SIM not inserted")]
    public async Task FailureTerminatorsCarryKindAndCode(string line, AtErrorKind kind, string code, int? atCode, string text)
    {
        var port = new FakePort();
        using var session = new AtSession(port, 60_000);

        var task = session.SendAsync("AT+CMGS=\"10086\"");
        // The "some detail" line, which comes before the failure line, must still reach
        // error.Lines.
        port.Push("AT+CMGS=\"10086\"\r\r\nsome detail\r\n" + line + "\r\n");
        var error = await Assert.ThrowsAsync<AtException>(() => task.WaitAsync(Deadline));

        // Kind, Code and AtCode are compared together as one tuple, so a mismatch shows all three.
        Assert.Equal((kind, code, atCode), (error.Kind, error.Code, error.AtCode));
        Assert.Contains(text, error.Message);
        Assert.Equal(new[] { "some detail" }, error.Lines);
    }

    [Fact]
    public async Task PromptCompletesWithoutLineEndAndRawPayloadFollows()
    {
        var port = new FakePort();
        using var session = new AtSession(port, 60_000);

        // With WantPrompt, "> " completes the send with terminator ">" even though no line end
        // follows it.
        var prompt = session.SendAsync("AT+CMGS=23", new AtSendOptions { WantPrompt = true });
        port.Push("AT+CMGS=23\r\r\n> ");
        Assert.Equal(">", (await prompt.WaitAsync(Deadline)).Terminator);

        // The assert on Written below shows that SendRawAsync writes the payload exactly as given,
        // with no carriage return added.
        var sent = session.SendRawAsync("0011\x1A", new AtSendOptions { Label = "pdu" });
        port.Push("\r\n+CMGS: 5\r\n\r\nOK\r\n");
        var response = await sent.WaitAsync(Deadline);

        Assert.Equal("AT+CMGS=23\r0011\x1A", port.Written);
        Assert.Equal(new[] { "+CMGS: 5" }, response.Lines);
    }

    [Fact]
    public async Task SilentModuleTimesOutAndFreesTheSlot()
    {
        var port = new FakePort();
        using var session = new AtSession(port, 60_000);

        // Nothing is ever pushed, so only the 100 ms TimeoutMs can end this send. The 30 s
        // Deadline just bounds the wait.
        var silent = session.SendAsync("AT+COPS=?", new AtSendOptions { TimeoutMs = 100 });
        var error = await Assert.ThrowsAsync<AtException>(() => silent.WaitAsync(Deadline));
        Assert.Equal((AtErrorKind.Timeout, "AT_TIMEOUT"), (error.Kind, error.Code));

        // This send succeeds after the timeout, so a timed-out command no longer blocks the next
        // one.
        var next = session.SendAsync("AT");
        port.Push("AT\r\r\nOK\r\n");
        Assert.Equal("OK", (await next.WaitAsync(Deadline)).Terminator);
    }

    /// <summary>Minimal ISerialPort: records writes, and Push raises DataReceived with Latin-1 bytes.</summary>
    private sealed class FakePort : ISerialPort
    {
        private readonly StringBuilder _written = new();
        public event EventHandler<byte[]>? DataReceived;
        /// <summary>
        /// These empty accessors drop every subscription, so neither event can ever be raised.
        /// </summary>
        public event EventHandler<Exception>? ErrorOccurred { add { } remove { } }
        public event EventHandler? Closed { add { } remove { } }
        public string Name => "COM1";
        public bool IsOpen => true;
        /// <summary>
        /// The lock guards the builder that WriteAsync appends to, since a write and a read of
        /// Written may run on different threads.
        /// </summary>
        public string Written { get { lock (_written) return _written.ToString(); } }
        public Task OpenAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task CloseAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task WriteAsync(byte[] data, CancellationToken cancellationToken)
        {
            lock (_written) _written.Append(Encoding.Latin1.GetString(data));
            return Task.CompletedTask;
        }
        /// <summary>
        /// DataReceived is raised synchronously on the caller's thread. Latin-1 turns each char
        /// into exactly one byte, so "\x1A" and "&gt;" arrive unchanged.
        /// </summary>
        public void Push(string text) => DataReceived?.Invoke(this, Encoding.Latin1.GetBytes(text));
        public void Dispose() { }
    }
}
