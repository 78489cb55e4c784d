using System.Collections.Concurrent;
using System.Net;
using RENSAREN.Net.BIDHASP.Core;
using Xunit;

namespace RENSAREN.Net.BIDHASP.Tests;

using RENSAREN.Net.BIDHASP.Hub;
using RENSAREN.Net.BIDHASP.Spoke;

public class HubSpokeTests
{
    private sealed class Upper() : AtomicTransactionBase<string, string>(100, "upper")
    {
        public override string Function(string parameters) => parameters.ToUpperInvariant();
    }

    [Fact]
    public void SpokesAreGivenTheNextIdAndTheirHostName()
    {
        ConcurrentQueue<SpokeWorkflowEventType> workflow = new();
        ConcurrentQueue<string> hubMessages = new();
        HubManager hub = Loopback.StartHub(h =>
        {
            h.RegisterAtomicTransaction(new Upper());
            h.SpokeWorkflowEvent += (sender, e) => workflow.Enqueue(e.EventType);
            h.MessagePosted += (sender, e) => hubMessages.Enqueue(e.Message);
        });
        try
        {
            SpokeManager first = new("localhost", hub.Port);
            ConcurrentQueue<string> spokeMessages = new();
            first.MessagePosted += (sender, e) => spokeMessages.Enqueue(e.Message);
            first.Connect();
            SpokeManager second = hub.ConnectSpoke();

            Assert.Equal(1, first.Hub.Id);
            Assert.Equal(2, second.Hub.Id);
            Assert.Equal(Dns.GetHostName(), hub.UnitFor(first).Name);
            Assert.Equal(
                [SpokeWorkflowEventType.NEW, SpokeWorkflowEventType.REGISTER_ATOMIC_TXN, SpokeWorkflowEventType.CONNECTED, SpokeWorkflowEventType.ASSIGNED_ID],
                workflow.Take(4));
            // Diagnostics of the units reach their managers.
            Assert.Contains(hubMessages, m => m.Contains("ASSIGNED_ID"));
            Assert.Contains(spokeMessages, m => m.Contains("Changed state to Connected"));
        }
        finally
        {
            hub.Stop();
        }
    }
}
