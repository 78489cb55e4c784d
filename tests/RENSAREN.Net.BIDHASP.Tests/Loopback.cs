using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RENSAREN.Net.BIDHASP.Hub;
using RENSAREN.Net.BIDHASP.Spoke;
using Xunit;

// Tests that change APIConfigurationManager, ExternalBinarySerializationManager or the console
// must not overlap the tests that read them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENSAREN.Net.BIDHASP.Tests;

/// <summary>
/// Real hubs on free loopback ports, spokes connecting to "localhost", and bounded waits.
/// </summary>
internal static class Loopback
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static T Wait<T>(this TaskCompletionSource<T> tcs)
    {
        Assert.True(tcs.Task.Wait(Timeout), "Timed out waiting for the event.");
        return tcs.Task.Result;
    }

    /// <summary>
    /// The next count items, each waited for no longer than Timeout.
    /// </summary>
    public static List<T> Take<T>(this BlockingCollection<T> items, int count)
    {
        List<T> taken = [];
        for (int i = 0; i < count; i++)
        {
            Assert.True(items.TryTake(out T? item, Timeout), $"Timed out waiting for item {i + 1} of {count}.");
            taken.Add(item!);
        }
        return taken;
    }

    public static HubManager StartHub(Action<HubManager>? beforeStart = null)
    {
        HubManager hub = new(FreePort());
        beforeStart?.Invoke(hub);
        hub.Start();
        return hub;
    }

    /// <summary>
    /// Connects a spoke the way a caller does and waits for the id the hub assigns it.
    /// </summary>
    public static SpokeManager Connect(this SpokeManager spoke)
    {
        TaskCompletionSource<int> assigned = new(TaskCreationOptions.RunContinuationsAsynchronously);
        spoke.Hub.AssignedIdReceived += (sender, e) => assigned.TrySetResult(e.AssignedId);
        spoke.Hub.Connect();
        assigned.Wait();
        return spoke;
    }

    public static SpokeManager ConnectSpoke(this HubManager hub) => new SpokeManager("localhost", hub.Port).Connect();

    /// <summary>
    /// The hub-side unit of the spoke that was given this id.
    /// </summary>
    public static RENSAREN.Net.BIDHASP.Hub.Spoke UnitFor(this HubManager hub, SpokeManager spoke)
    {
        lock (hub.SpokeUnits)
        {
            return hub.SpokeUnits.Single(unit => unit.Id == spoke.Hub.Id);
        }
    }
}

/// <summary>
/// A value type that is neither primitive nor string, sent as JSON or through the binary serializer.
/// </summary>
public sealed record Point
{
    public int X { get; set; }
    public int Y { get; set; }
}
