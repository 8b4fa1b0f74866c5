/*
 * Runs the built native messaging host under Mono against a local WebSocket echo server that
 * CompanionFixture starts once for the class. Each test writes length-prefixed frames to the
 * host's standard input and checks its output bytes, exit code and standard error. Because the
 * server echoes, a relayed frame must come back byte for byte. Refused origins, ports, frame
 * lengths and oversized replies must end with exit code 1 and one fixed error line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Starts the Browser Companion stand-in on the host's default port for the tests below.
public sealed class CompanionFixture : IDisposable {
    readonly Process companion;

    public CompanionFixture() {
        // 49731 must be the host's default port, since the case with neither port variable set
        // relays successfully.
        var start = new ProcessStartInfo("dotnet", "\"" + TestPaths.Stub("BrowserCompanion/bin/Debug/net10.0/BrowserCompanion.dll") + "\" --urls http://127.0.0.1:49731") {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        companion = Process.Start(start);
        // The empty handler plus BeginOutputReadLine drains the server's output, so it cannot
        // block on a full pipe.
        companion.OutputDataReceived += delegate { };
        companion.BeginOutputReadLine();
        // Tries to connect up to 200 times, 100 ms apart, for about 20 s in total; the first
        // successful TCP connect returns.
        for (int i = 0; i < 200; i++) {
            try { using (new TcpClient("127.0.0.1", 49731)) return; } catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("Browser Companion stand-in did not start.");
    }

    public void Dispose() { companion.Kill(); companion.Dispose(); }
}

public class BrowserNativeHostTests : IClassFixture<CompanionFixture> {
    const string Origin = "chrome-extension://abcdefghijklmnopabcdefghijklmnop/";

    static byte[] Frame(string json) {
        byte[] body = Encoding.UTF8.GetBytes(json);
        // BitConverter writes the 4-byte length in the machine's byte order, which native
        // messaging uses for its header; the 8-byte body {"id":1} gets a length prefix of 8.
        return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
    }

    // Runs the built host; standard input stays open (up to 60 s) until the expected output has
    // arrived or the host has ended by itself, which the last item tells.
    static Tuple<int, byte[], string, bool> Run(string origin, byte[] input, int expectedOutput, string port, string legacyPort = null) {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(TestPaths.Bin, "DradeZaBrowserNativeHost.exe") + "\" " + origin) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // Both variables are removed first, so the outer environment cannot choose the port.
        start.EnvironmentVariables.Remove("DRADEZA_BROWSER_COMPANION_PORT");
        start.EnvironmentVariables.Remove("MVRC_BROWSER_COMPANION_PORT");
        if (port != null) start.EnvironmentVariables["DRADEZA_BROWSER_COMPANION_PORT"] = port;
        if (legacyPort != null) start.EnvironmentVariables["MVRC_BROWSER_COMPANION_PORT"] = legacyPort;
        using (var host = Process.Start(start)) {
            var output = new MemoryStream();
            Task<string> error = host.StandardError.ReadToEndAsync();
            Task copy = host.StandardOutput.BaseStream.CopyToAsync(output);
            try { host.StandardInput.BaseStream.Write(input, 0, input.Length); host.StandardInput.BaseStream.Flush(); } catch (IOException) { }
            // Polls every 100 ms for at most 600 rounds, about 60 s.
            for (int i = 0; i < 600 && output.Length < expectedOutput && !host.HasExited; i++) Thread.Sleep(100);
            // This is read before input is closed, so true means the host ended while its input
            // was still open.
            bool endedWithInputOpen = host.HasExited;
            // Closing can throw if the host has already ended and the pipe is broken.
            try { host.StandardInput.Close(); } catch (IOException) { }
            // Generous: on a saturated machine Mono's thread pool can stall the host's last steps.
            Assert.True(host.WaitForExit(120000));
            // Waiting on the copy makes sure every output byte is captured before the stream is
            // read.
            copy.Wait();
            return Tuple.Create(host.ExitCode, output.ToArray(), error.Result, endedWithInputOpen);
        }
    }

    [Fact]
    public void RelaysMessagesBothWaysInOrder() {
        byte[] frames = Frame("{\"id\":1}").Concat(Frame("{\"id\":2,\"text\":\"second\"}")).ToArray();
        // The origin is also accepted without its trailing slash.
        var result = Run(Origin.TrimEnd('/'), frames, frames.Length, "49731");
        Assert.Equal(0, result.Item1);
        // The server echoes each message, so the output must equal the input frames exactly.
        Assert.Equal(frames, result.Item2);
    }

    /// <summary>
    /// A valid primary port wins over a bogus legacy one; without it, the legacy value is used and
    /// a bogus one fails; with neither, the default applies; 65536 is outside the port range.
    /// </summary>
    [Theory]
    [InlineData("49731", "bogus", 0)]
    [InlineData(null, "bogus", 1)]
    [InlineData(null, null, 0)]
    [InlineData("65536", null, 1)]
    public void PortComesFromDradezaThenLegacyThenDefault(string port, string legacyPort, int exitCode) {
        byte[] frame = Frame("{\"ping\":true}");
        var result = Run(Origin, frame, frame.Length, port, legacyPort);
        Assert.Equal(exitCode, result.Item1);
        if (exitCode == 0) Assert.Equal(frame, result.Item2);
        else Assert.Equal("DradeZa Browser Native Host: Browser Companion port is invalid.", result.Item3.Trim());
    }

    [Theory]
    [InlineData("chrome-extension://abcdefghijklmnopabcdefghijklmnoq/", "", "Native Messaging caller origin is invalid.")]
    [InlineData(Origin, "00000000", "Native Messaging input exceeds bounds.")]
    [InlineData(Origin, "01000004", "Native Messaging input exceeds bounds.")]
    [InlineData(Origin, "0a000000", "Native Messaging input ended early.")]
    public void RefusedInputEndsWithExitCodeOne(string origin, string hex, string message) {
        // Parses two hex digits per byte; the empty string gives no input at all.
        byte[] input = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        // With expectedOutput 0 the polling loop ends at once and input is closed right after
        // writing.
        var result = Run(origin, input, 0, "49731");
        Assert.Equal(1, result.Item1);
        Assert.Equal("DradeZa Browser Native Host: " + message, result.Item3.Trim());
    }

    [Fact]
    public void MessageOverOneMebibyteComingBackIsRefused() {
        // int.MaxValue keeps the loop waiting until the host exits; the quoted string is 1,048,578
        // bytes of JSON, so its echo is just over 1 MiB.
        var result = Run(Origin, Frame("\"" + new string('x', 1048576) + "\""), int.MaxValue, "49731");
        // The browser keeps its port open: the host must not wait on it once the relay has ended.
        Assert.True(result.Item4);
        Assert.Equal(1, result.Item1);
        // Nothing at all is written for the oversized reply.
        Assert.Empty(result.Item2);
        Assert.Equal("DradeZa Browser Native Host: Native Messaging output exceeds Chrome's 1 MiB limit.", result.Item3.Trim());
    }
}
