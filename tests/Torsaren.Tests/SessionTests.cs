/*
 * Checks the session lifecycle through Rig's connection and device callbacks. Connect, refresh and
 * polling each raise the revision, and disconnect returns to phase 0. Failures appear as
 * CanonicalError values in the last field of the connection string. Execute's results come through
 * the operation and data callbacks.
 */
using PritaNor;
using Torsaren.Crestron.Core;
using Xunit;

namespace Torsaren.Tests;

public class SessionTests
{
    [Fact]
    public void LifecycleConnectsRefreshesPollsAndDisconnects()
    {
        using var rig = new Rig("N6").Online();
        Assert.Equal("2,1,N5N6,0", rig.Connection);
        Assert.Equal("N6,n6-lobby,2.4.1,B2,N6-000142,2", rig.DeviceInfo);
        // The revision rises with each published device refresh, so it marks that Refresh or
        // polling really happened.
        int revision = rig.Revision;
        rig.Bridge.Refresh();
        Rig.Wait(() => rig.Revision > revision);
        rig.Bridge.SetPollingInterval(1);
        // The pause lets any revision already on its way land first, so the following wait sees
        // one caused by polling.
        Thread.Sleep(300);
        revision = rig.Revision;
        Rig.Wait(() => rig.Revision > revision);
        rig.Bridge.SetPollingInterval(0);
        rig.Bridge.Disconnect();
        // Disconnect publishes phase 0 before returning, so no wait is needed.
        Assert.Equal("0,0,N5N6,0", rig.Connection);
    }

    [Fact]
    public void WrongPasswordConflictAndUnconfiguredConnectAreReported()
    {
        using var rig = new Rig("N6");
        rig.Bridge.Configure(rig.Endpoint, "admin", "wrong", "en", 0, 0, "");
        rig.Bridge.Connect();
        Rig.Wait(() => rig.Connection.StartsWith("3,"));
        Assert.Equal($"3,0,Auto,{(int)CanonicalError.AuthenticationFailed}", rig.Connection);

        using var second = new Rig("N6", "shared-key");
        using var third = new Rig("N6", "shared-key");
        second.Bridge.Configure(second.Endpoint, "admin", "admin", "en", 0, 0, "Auto");
        third.Bridge.Configure(third.Endpoint, "admin", "admin", "en", 0, 0, "Auto");
        // Configuring a second bridge on a key already in use reports SessionConflict at once,
        // before any connect.
        Assert.Equal($"0,0,Auto,{(int)CanonicalError.SessionConflict}", third.Connection);

        using var fresh = new Rig("N6");
        fresh.Bridge.Connect();
        // Connect without Configure is refused with InvalidParameter.
        Assert.Equal($"0,0,Auto,{(int)CanonicalError.InvalidParameter}", fresh.Connection);
    }

    [Fact]
    public void ExecuteReportsResultThenRedactedDataAndRefusesBadInput()
    {
        using var rig = new Rig("N6").Online();
        Assert.Equal("25,1,0", rig.Op(() => rig.Bridge.Execute((ushort)DeviceOperation.Network, "{}")));
        // The data callback follows the operation callback, so it is polled.
        Rig.Wait(() => rig.Data.Count > 0);
        Assert.True(rig.Data.TryDequeue(out var data));
        // Secrets in returned data are already replaced when the data callback receives them.
        Assert.Contains("\"wifi_password\":\"[redacted]\"", data);
        Assert.StartsWith("25:{\"ip\":\"192.0.2.40\"", data);
        // Malformed JSON and the unknown operation 999 still report through the operation
        // callback, echoing the operation number.
        Assert.Equal("2,0,1", rig.Op(() => rig.Bridge.Execute(2, "{not json")));
        Assert.Equal("999,0,3", rig.Op(() => rig.Bridge.Execute(999, "{}")));
    }
}
