/*
 * One test follows the exact order in which the listener kinds fire on each Invoke, including
 * after deregistering. The listener kinds are master, keyed with arguments, keyed without
 * arguments, and single-use.
 */
using System.Collections.Generic;
using ZalvaNor.Util;
using Xunit;

namespace ZalvaNor.Tests
{
    public class EventsTests
    {
        [Fact]
        public void ListenersFireWithTheInvokedValuesAndStopAfterDeregistering()
        {
            var action = new RegistrableAction<string, int>();
            var calls = new List<string>();
            System.Action<string, int> master = (key, value) => calls.Add($"master {key} {value}");
            System.Action<string, int> keyed = (key, value) => calls.Add($"keyed {key} {value}");
            System.Action keyedNoValue = () => calls.Add("keyed no value");

            action.Listener.RegisterMasterListener(master);
            action.Listener.RegisterListener("door", keyed);
            action.Listener.RegisterListener("door", keyedNoValue);
            action.Listener.RegisterSingleUseListener("door", (key, value) => calls.Add($"once {key} {value}"));

            // No listener is keyed to "window", so only the master fires.
            action.Invoke("window", 1);
            // The expected list shows the order per key: the no-argument keyed listener first,
            // then the master, the keyed listener, and the single-use one.
            action.Invoke("door", 2);
            // The single-use listener is gone after the first "door" call, so only three entries
            // follow.
            action.Invoke("door", 3);

            action.Listener.DeregisterMasterListener(master);
            action.Listener.DeregisterListener("door", keyed);
            action.Listener.DeregisterListener("door", keyedNoValue);
            // With every listener removed, this call adds nothing; the expected list ends at "door
            // 3".
            action.Invoke("door", 4);

            Assert.Equal(new List<string>
            {
                "master window 1",
                "keyed no value", "master door 2", "keyed door 2", "once door 2",
                "keyed no value", "master door 3", "keyed door 3",
            }, calls);
        }
    }
}
