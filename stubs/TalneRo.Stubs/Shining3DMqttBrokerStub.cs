// Stand-in for the Shining 3D MQTT broker: the MQTTnet broker on 127.0.0.1 with a free port. It
// admits only the user name and password (the SDK connection token) it was given and publishes
// the messages a test gives it to the subscribed clients.
using System.Net;
using System.Net.Sockets;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace TalneRo.Stubs;

public sealed class Shining3DMqttBrokerStub(string username, string password) : IAsyncDisposable
{
    private MqttServer? _server;

    /// <summary>
    /// The broker's address as "127.0.0.1:port".
    /// </summary>
    public string Address { get; private set; } = string.Empty;

    public async Task StartAsync()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
            .WithDefaultEndpointPort(port)
            .Build());
        _server.ValidatingConnectionAsync += args =>
        {
            if (args.UserName != username || args.Password != password)
            {
                args.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            }

            return Task.CompletedTask;
        };
        await _server.StartAsync();
        Address = $"127.0.0.1:{port}";
    }

    public Task PublishAsync(string topic, string payload)
        => _server!.InjectApplicationMessage(new InjectedMqttApplicationMessage(
            new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build())
        {
            SenderClientId = "shining3d-cloud"
        });

    public async ValueTask DisposeAsync()
    {
        if (_server is not null)
        {
            await _server.StopAsync();
            _server.Dispose();
        }
    }
}
