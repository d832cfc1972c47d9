/*
 * Test harness shared by every device test. It opens a DeviceStandIn on a free loopback port and
 * attaches a TorsarenN6Bridge and an observer module to the same key. The bridge's callbacks are
 * turned into fields and queues the tests read. Online configures and connects, then waits until
 * the observer sees Online. Op empties stale results, runs a call and takes its operation
 * callback. Wait polls a condition for up to 15 seconds.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PritaNor;
using Torsaren.Crestron.Core;
using TorsarenDevice;
using Xunit;

namespace Torsaren.Tests;

/// <summary>A device stand-in on a free loopback port and one TorsarenN6Bridge joined as a SIMPL+ program joins it.</summary>
sealed class Rig : IDisposable
{
    public readonly DeviceStandIn Device;
    public readonly TorsarenN6Bridge Bridge = new();
    /// <summary>
    /// Written on callback threads and read on the test thread, hence volatile.
    /// </summary>
    public volatile string Connection = "";
    public volatile string DeviceInfo = "";
    public volatile int Revision;
    public readonly ConcurrentQueue<string> Data = new();
    /// <summary>
    /// A blocking collection lets Op wait with a timeout for the next operation result.
    /// </summary>
    readonly BlockingCollection<string> _operations = new();
    /// <summary>A second module on the key; its handler runs after the bridge's, so it marks a state the bridge has fully published.</summary>
    readonly TorsarenBridge _observer = new();
    volatile bool _publishedOnline;

    public Rig(string model, string key = null)
    {
        Device = new DeviceStandIn(model, FreePort());
        Bridge.ConnectionCallback = (phase, authenticated, adapter, error, message) => Connection = $"{phase},{authenticated},{adapter},{error}";
        Bridge.DeviceCallback = (model, host, firmware, hardware, serial, mode, revision) => { DeviceInfo = $"{model},{host},{firmware},{hardware},{serial},{mode}"; Revision = revision; };
        Bridge.OperationCallback = (operation, success, error, message) => _operations.Add($"{operation},{success},{error}");
        Bridge.DataCallback = (operation, json) => Data.Enqueue($"{operation}:{json}");
        // A new key per rig keeps rigs apart; tests pass a shared key on purpose to make two rigs
        // collide.
        key ??= Guid.NewGuid().ToString();
        Bridge.Attach(key);
        _observer.Attach(key);
        // The flag follows every state change, so it drops again if the session leaves Online.
        _observer.Session.StateChanged += state => _publishedOnline = state.Connection == ConnectionPhase.Online;
    }

    public string Endpoint => "127.0.0.1:" + Device.Port;

    public Rig Online(string user = "admin", string adapter = "Auto")
    {
        // The user name doubles as the password; the wrong-password test shows admin/admin is what
        // the device accepts.
        Bridge.Configure(Endpoint, user, user, "en", 0, 0, adapter);
        Bridge.Connect();
        Wait(() => _publishedOnline);
        return this;
    }

    /// <summary>Runs a call and returns its operation callback as "operation,success,error".</summary>
    public string Op(Action call)
    {
        // Results left from earlier calls are dropped so the one taken belongs to this call.
        while (_operations.TryTake(out _)) { }
        call();
        Assert.True(_operations.TryTake(out var result, 15000), "no operation callback");
        return result;
    }

    public static void Wait(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(20);
        Assert.True(done(), "timed out");
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port, which is released before it is
        // returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Bridge.Dispose();
        _observer.Dispose();
        Device.Dispose();
    }
}
