/*
 * Relays Chrome Native Messaging traffic between the browser and a local WebSocket service. Main
 * runs Run, which checks the calling extension origin, resolves a port from environment variables,
 * and connects to the loopback endpoint with that origin as the Origin header. It then runs two
 * pumps at once. BrowserToSocket turns each length-prefixed stdin message into one WebSocket text
 * message, and SocketToBrowser reassembles text messages and writes them to stdout with the same
 * 4-byte prefix. When either pump ends, the shared token is cancelled so the other stops too.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Chrome Native Messaging endpoint for the Browser Companion.
/// </summary>
internal static class DradeZaBrowserNativeHost {

  /// <summary>
  /// Caps each message written to stdout at 1 MiB (1048576 bytes); the check runs as frames
  /// accumulate.
  /// </summary>
  private const int MaxHostToBrowser = 1048576;
  /// <summary>
  /// Caps each message read from stdin at 64 MiB, so a corrupt length prefix cannot force a huge
  /// allocation.
  /// </summary>
  private const int MaxBrowserToHost = 64 * 1048576;
  /// <summary>
  /// Accepts only a chrome-extension origin whose ID is 32 letters from a to p, with an optional
  /// trailing slash.
  /// </summary>
  private static readonly Regex OriginPattern = new Regex(@"^chrome-extension://[a-p]{32}/?$", RegexOptions.CultureInvariant);

  /// <summary>
  /// Returns 0 when the relay ends normally and 1 after any exception, whose message goes to stderr
  /// because stdout carries only framed messages.
  /// </summary>
  public static int Main(string[] args) {
    try {
      Run(args).GetAwaiter().GetResult();
      return 0;
    } catch (Exception ex) {
      try { Console.Error.WriteLine("DradeZa Browser Native Host: " + ex.Message); } catch { }
      return 1;
    }
  }

  private static async Task Run(string[] args) {
    if (args == null || args.Length < 1 || !OriginPattern.IsMatch(args[0] ?? "")) {
      throw new InvalidOperationException("Native Messaging caller origin is invalid.");
    }

    string origin = (args[0] ?? "").TrimEnd('/');
    string portText = Environment.GetEnvironmentVariable("DRADEZA_BROWSER_COMPANION_PORT");
    if (string.IsNullOrWhiteSpace(portText)) {
      portText = Environment.GetEnvironmentVariable("MVRC_BROWSER_COMPANION_PORT");
    }
    if (string.IsNullOrWhiteSpace(portText)) {
      portText = Environment.GetEnvironmentVariable("DRADEZA_BROWSER_COMPANION_PORT", EnvironmentVariableTarget.User);
    }
    int port;
    // The default 49731 is used only when the last lookup yields null; a blank or non-numeric
    // value fails here instead.
    if (!int.TryParse(portText ?? "49731", out port) || port < 1 || port > 65535) {
      throw new InvalidOperationException("Browser Companion port is invalid.");
    }

    using (var socket = new ClientWebSocket()) {
      socket.Options.SetRequestHeader("Origin", origin);
      socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
      using (var cancellation = new CancellationTokenSource()) {
        await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/v2/browser-companion"), cancellation.Token).ConfigureAwait(false);
        Task browserToSocket = BrowserToSocket(socket, cancellation.Token);
        Task socketToBrowser = SocketToBrowser(socket, cancellation.Token);
        // Whichever pump finishes or faults first ends the session. Cancelling then stops the
        // other pump, and WhenAll rethrows any fault other than cancellation so Main reports it.
        await Task.WhenAny(browserToSocket, socketToBrowser).ConfigureAwait(false);
        cancellation.Cancel();
        try { await Task.WhenAll(browserToSocket, socketToBrowser).ConfigureAwait(false); } catch (OperationCanceledException) { }
      }
    }
  }

  private static async Task BrowserToSocket(ClientWebSocket socket, CancellationToken token) {
    Stream input = Console.OpenStandardInput();
    byte[] lengthBytes = new byte[4];
    while (!token.IsCancellationRequested) {
      // A clean end of stdin before a prefix ends the pump normally, while an end partway through
      // a payload throws.
      if (!await ReadExact(input, lengthBytes, 4, token).ConfigureAwait(false)) { break; }
      // The prefix is little-endian, so the bytes 05 00 00 00 give a length of 5; a set top bit
      // yields a negative length, which the bounds check rejects.
      int length = lengthBytes[0] | (lengthBytes[1] << 8) | (lengthBytes[2] << 16) | (lengthBytes[3] << 24);
      if (length < 1 || length > MaxBrowserToHost) {
        throw new InvalidOperationException("Native Messaging input exceeds bounds.");
      }
      byte[] payload = new byte[length];
      if (!await ReadExact(input, payload, length, token).ConfigureAwait(false)) {
        throw new EndOfStreamException("Native Messaging input ended early.");
      }
      await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
    }
  }

  private static async Task SocketToBrowser(ClientWebSocket socket, CancellationToken token) {
    Stream output = Console.OpenStandardOutput();
    byte[] receive = new byte[65536];
    while (!token.IsCancellationRequested && socket.State == WebSocketState.Open) {
      using (var message = new MemoryStream()) {
        WebSocketReceiveResult result;
        do {
          result = await socket.ReceiveAsync(new ArraySegment<byte>(receive), token).ConfigureAwait(false);
          // A close frame ends this pump, even partway through a message, and drops any buffered
          // fragments.
          if (result.MessageType == WebSocketMessageType.Close) { return; }
          if (result.MessageType != WebSocketMessageType.Text) {
            throw new InvalidOperationException("Native host received a non-text Browser Companion frame.");
          }
          message.Write(receive, 0, result.Count);
          // The limit is checked after each fragment, so an oversized message fails before it is
          // fully buffered.
          if (message.Length > MaxHostToBrowser) {
            throw new InvalidOperationException("Native Messaging output exceeds Chrome's 1 MiB limit.");
          }
        } while (!result.EndOfMessage);

        int length = checked((int)message.Length);
        byte[] lengthBytes = new byte[4] {
          (byte)(length), (byte)(length >> 8), (byte)(length >> 16), (byte)(length >> 24)
        };
        // The prefix, body and flush are written for each message so Chrome receives every
        // complete frame promptly.
        await output.WriteAsync(lengthBytes, 0, 4, token).ConfigureAwait(false);
        message.Position = 0;
        await message.CopyToAsync(output, 81920, token).ConfigureAwait(false);
        await output.FlushAsync(token).ConfigureAwait(false);
      }
    }
  }

  /// <summary>
  /// Fills the first count bytes of buffer, looping over partial reads. It returns false if the
  /// stream ends before any byte, throws EndOfStreamException if it ends midway, and throws
  /// OperationCanceledException on cancellation.
  /// </summary>
  private static async Task<bool> ReadExact(Stream stream, byte[] buffer, int count, CancellationToken token) {
    int offset = 0;
    while (offset < count) {
      // The console stream does not watch the token once a read has started, so the read is
      // abandoned on cancellation rather than keeping the relay open until the browser writes.
      Task<int> reading = stream.ReadAsync(buffer, offset, count - offset, token);
      var cancelled = new TaskCompletionSource<bool>();
      using (token.Register(() => cancelled.TrySetResult(true))) {
        await Task.WhenAny(reading, cancelled.Task).ConfigureAwait(false);
      }
      token.ThrowIfCancellationRequested();
      int read = await reading.ConfigureAwait(false);
      if (read == 0) {
        if (offset == 0) { return false; }
        throw new EndOfStreamException();
      }
      offset += read;
    }
    return true;
  }
}
