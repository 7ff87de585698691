using MQTTnet;

namespace TalneRo.Infrastructure.Connectors.Shining3D;

/// <summary>
/// Keeps one MQTT connection to the Shining 3D broker and hands on every message of the subscribed
/// topics. States reported: "connected", "reconnecting" (connection lost or refused; it retries
/// every RetryDelay until Stop) and "stopped". Starting again with the same settings while started
/// does nothing; other settings replace the connection.
/// </summary>
public sealed class Shining3DMqttBridge
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);

    private readonly object _gate = new();
    private IMqttClient? _client;
    private CancellationTokenSource? _stop;
    private Shining3DMqttConnectionSettings? _settings;

    public event Func<Shining3DMqttMessage, Task>? MessageReceived;
    public event Action<string>? ConnectionStateChanged;
    public event Action<string>? DiagnosticMessage;

    /// <summary>
    /// Returns after the first connection attempt; a failed attempt is reported, not thrown, and
    /// retried in the background.
    /// </summary>
    public async Task StartAsync(Shining3DMqttConnectionSettings settings)
    {
        IMqttClient client;
        CancellationTokenSource stop;
        lock (_gate)
        {
            if (_settings is { } current
                && current with { Topics = settings.Topics } == settings
                && current.Topics.SequenceEqual(settings.Topics))
            {
                return;
            }
        }

        Stop();
        lock (_gate)
        {
            client = new MqttClientFactory().CreateMqttClient();
            stop = new CancellationTokenSource();
            (_client, _stop, _settings) = (client, stop, settings);
        }

        client.ApplicationMessageReceivedAsync += async args =>
        {
            var handler = MessageReceived;
            if (handler is null)
            {
                return;
            }

            try
            {
                await handler(new Shining3DMqttMessage(args.ApplicationMessage.Topic, args.ApplicationMessage.ConvertPayloadToString()));
            }
            catch (Exception exception)
            {
                DiagnosticMessage?.Invoke($"message-handler-failed topic={args.ApplicationMessage.Topic} error={exception.Message}");
            }
        };
        client.DisconnectedAsync += args =>
        {
            // Only a connection that was up and lost is retried from here; a refused attempt is
            // retried by the loop that made it, and Stop cancels both.
            if (args.ClientWasConnected && !stop.IsCancellationRequested)
            {
                DiagnosticMessage?.Invoke($"disconnected reason={args.Reason} error={args.Exception?.Message}");
                ConnectionStateChanged?.Invoke("reconnecting");
                _ = ReconnectAsync(client, settings, stop.Token);
            }

            return Task.CompletedTask;
        };

        if (!await TryConnectAsync(client, settings, stop.Token))
        {
            _ = ReconnectAsync(client, settings, stop.Token);
        }
    }

    /// <summary>
    /// Disconnects and reports "stopped"; does nothing when not started.
    /// </summary>
    public void Stop()
    {
        IMqttClient? client;
        lock (_gate)
        {
            client = _client;
            _stop?.Cancel();
            (_client, _stop, _settings) = (null, null, null);
        }

        if (client is null)
        {
            return;
        }

        _ = DisconnectAsync(client);
        ConnectionStateChanged?.Invoke("stopped");
    }

    private async Task ReconnectAsync(IMqttClient client, Shining3DMqttConnectionSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            do
            {
                await Task.Delay(RetryDelay, cancellationToken);
            }
            while (!await TryConnectAsync(client, settings, cancellationToken));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task<bool> TryConnectAsync(IMqttClient client, Shining3DMqttConnectionSettings settings, CancellationToken cancellationToken)
    {
        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(settings.Host, settings.Port)
            .WithClientId(settings.ClientId)
            .WithCredentials(settings.Username, settings.Password)
            .WithCleanSession()
            .WithTlsOptions(tls => tls.UseTls(settings.Port == 8883))
            .Build();
        try
        {
            await client.ConnectAsync(options, cancellationToken);
            var subscribe = new MqttClientSubscribeOptionsBuilder();
            foreach (var topic in settings.Topics)
            {
                subscribe.WithTopicFilter(topic);
            }

            await client.SubscribeAsync(subscribe.Build(), cancellationToken);
            ConnectionStateChanged?.Invoke("connected");
            return true;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            DiagnosticMessage?.Invoke($"connect-failed host={settings.Host} port={settings.Port} error={exception.Message}");
            ConnectionStateChanged?.Invoke("reconnecting");
            return false;
        }
    }

    private static async Task DisconnectAsync(IMqttClient client)
    {
        try
        {
            if (client.IsConnected)
            {
                await client.DisconnectAsync();
            }
        }
        catch (Exception)
        {
            // The connection is being dropped anyway; a failed goodbye changes nothing.
        }
        finally
        {
            client.Dispose();
        }
    }
}
