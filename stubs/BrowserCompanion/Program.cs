// Stand-in for the Browser Companion endpoint of the product's background agent, a host program that
// is not rebuilt here. It accepts WebSockets on /v2/browser-companion only and answers each text
// message with that same message. Start: dotnet BrowserCompanion.dll --urls http://127.0.0.1:PORT
using System.Net.WebSockets;

var app = WebApplication.Create(args);
app.UseWebSockets();
app.Map("/v2/browser-companion", async context => {
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[65536];
    try {
        while (true) {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            await socket.SendAsync(message.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    } catch (WebSocketException) {
        // The client went away without a close handshake.
    }
});
app.Run();
