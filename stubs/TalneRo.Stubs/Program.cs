// Starts the licence-server stand-in on 127.0.0.1 from the command line, so the App can be run
// against it on this machine (it refuses every licence, as LicenseServerStub says):
//   dotnet run --project stubs/TalneRo.Stubs -- licence-server <port> <api token>
using TalneRo.Stubs;

if (args is not ["licence-server", var portText, var apiToken] || !int.TryParse(portText, out var port))
{
    Console.Error.WriteLine("usage: licence-server <port> <api token>");
    return 2;
}

await using var server = new LicenseServerStub(apiToken);
await server.StartAsync(port);
Console.WriteLine($"TALNERO_LICENSE_SERVER_ENDPOINT={server.ValidationEndpoint}");
Console.WriteLine($"TALNERO_HWID_SERVER_ENDPOINT={server.ActivationEndpoint}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, eventArgs) =>
{
    eventArgs.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
