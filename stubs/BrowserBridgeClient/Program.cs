// Example client standing in for the browser extension, which is outside this project: it sends
// one JSON request line over the app's browser-bridge pipe and prints the JSON response line.
// Usage: dotnet run --project stubs/BrowserBridgeClient -- '{"requestId":"1","action":"get_status"}'
using System.IO.Pipes;

var request = args.Length > 0 ? args[0] : """{"requestId":"1","action":"get_status"}""";
await using var pipe = new NamedPipeClientStream(".", "Talvino.BrowserBridge", PipeDirection.InOut, PipeOptions.Asynchronous);
await pipe.ConnectAsync(5000);
using var reader = new StreamReader(pipe);
await using var writer = new StreamWriter(pipe) { AutoFlush = true };
await writer.WriteLineAsync(request);
Console.WriteLine(await reader.ReadLineAsync());
