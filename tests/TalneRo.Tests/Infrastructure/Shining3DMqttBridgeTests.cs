/*
 * Drives the Shining3D MQTT bridge against a local broker stub that accepts one client id and
 * token. The bridge reports connection states through an event, which the test records under a
 * lock because the event may fire on another thread. Message delivery is awaited through a
 * TaskCompletionSource. A refused connection must leave the bridge reconnecting without StartAsync
 * throwing.
 */
using TalneRo.Infrastructure.Connectors.Shining3D;
using TalneRo.Stubs;

namespace TalneRo.Tests.Infrastructure;

public sealed class Shining3DMqttBridgeTests : IAsyncLifetime
{
    private readonly Shining3DMqttBrokerStub _broker = new("sdk_app-1", "sdk-token");
    private readonly Shining3DMqttBridge _bridge = new();
    private readonly List<string> _states = [];

    public async Task InitializeAsync()
    {
        await _broker.StartAsync();
        // The handler is attached before any StartAsync call, so the first state change is
        // recorded.
        _bridge.ConnectionStateChanged += state =>
        {
            lock (_states)
            {
                _states.Add(state);
            }
        };
    }

    public async Task DisposeAsync()
    {
        _bridge.Stop();
        await _broker.DisposeAsync();
    }

    /// <summary>
    /// Built as the App's BuildShining3DMqttConnectionSettings builds them.
    /// </summary>
    private Shining3DMqttConnectionSettings AppSettings(string connectionToken)
    {
        var options = new Shining3DApiOptions("frankfurt", "https://ffapi.shining3d.com", "", "mqtt://" + _broker.Address + "/", "http://localhost:39117/shining3d/oauth/callback", "S256", "auto_ui_lab_frankfurt", true);
        // The normalized broker value is split at the first colon only, so parts[0] is the host
        // and parts[1] the port passed to int.Parse.
        var parts = options.NormalizedMqttBroker.Split(':', 2);
        return new Shining3DMqttConnectionSettings(
            parts[0],
            int.Parse(parts[1]),
            "alf-host-app1-lab7",
            connectionToken,
            "sdk_app-1",
            ["sdk/dental/order/app-1", "sdk/dental/order/LAB7"]);
    }

    private string[] States()
    {
        lock (_states)
        {
            // Returns a copy taken under the lock, so assertions never read the list while the
            // handler is adding to it.
            return [.. _states];
        }
    }

    [Fact]
    public async Task The_bridge_connects_delivers_a_message_of_a_subscribed_topic_and_stops()
    {
        // RunContinuationsAsynchronously keeps the test's continuation off the bridge's callback
        // thread.
        var received = new TaskCompletionSource<Shining3DMqttMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _bridge.MessageReceived += message =>
        {
            received.TrySetResult(message);
            return Task.CompletedTask;
        };

        await _bridge.StartAsync(AppSettings("sdk-token"));
        // A message on an unsubscribed topic goes out first; had it been delivered, TrySetResult
        // would have captured it and the equality check below would fail.
        await _broker.PublishAsync("sdk/dental/other", "ignored");
        await _broker.PublishAsync("sdk/dental/order/LAB7", "{\"orderId\":\"o-1\"}");
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        _bridge.Stop();

        Assert.Equal(new Shining3DMqttMessage("sdk/dental/order/LAB7", "{\"orderId\":\"o-1\"}"), message);
        // The exact sequence is required: one connected state, then one stopped state.
        Assert.Equal(["connected", "stopped"], States());
    }

    [Fact]
    public async Task A_refused_connection_is_reported_as_reconnecting_without_throwing()
    {
        var diagnostics = new List<string>();
        _bridge.DiagnosticMessage += diagnostics.Add;

        // StartAsync returns normally, and only the state list and a diagnostic line starting with
        // connect-failed report the refusal.
        await _bridge.StartAsync(AppSettings("stale-token"));

        Assert.Equal(["reconnecting"], States());
        Assert.Contains(diagnostics, line => line.StartsWith("connect-failed", StringComparison.Ordinal));
    }
}
