/*
 * One RendezvousController is shared by both tests: the static constructor empties the
 * "_test._tcp" folder, starts the controller under its own name on port 0 and logs each resolved
 * service as "+" followed by the service and each removed one as "-" followed by its name. Tests
 * add or delete files in that folder and then poll the log with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Rendezvous;
using Xunit;

namespace Tests
{
    public class RendezvousTests
    {
        /// <summary>
        /// Written by the event handlers and read by the tests, always under a lock on the list.
        /// </summary>
        static List<string> seen = new List<string>();
        static RendezvousController controller;
        /// <summary>
        /// Falls back to /tmp/rendezvous when RENDEZVOUS_DIR is unset; ProgramTests sets that
        /// variable per process, so the folder depends on whether a ProgramTests instance ran
        /// first.
        /// </summary>
        static string dir = Path.Combine(Environment.GetEnvironmentVariable("RENDEZVOUS_DIR") ?? "/tmp/rendezvous", "_test._tcp");

        static RendezvousTests()
        {
            // Removes entries left by an earlier run so they raise no events.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            controller = new RendezvousController("_test._tcp", "WiFiTunes", 0);
            controller.RendezvousResolve += s => { lock (seen) seen.Add("+" + s); };
            controller.RendezvousRemove += s => { lock (seen) seen.Add("-" + s.name); };
            controller.Start();
        }

        static bool WaitFor(string entry)
        {
            // 50 checks 100 ms apart, about five seconds in all.
            for (int i = 0; i < 50; i++)
            {
                lock (seen) if (seen.Contains(entry)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void ServiceThatAppearsIsResolvedAndOneThatGoesIsRemoved()
        {
            // The controller's own registration appears as an address with port 0.
            Assert.True(WaitFor("+WiFiTunes 127.0.0.1:0"));
            File.WriteAllText(Path.Combine(dir, "Music"), "192.168.1.5:3689\n");
            Assert.True(WaitFor("+Music 192.168.1.5:3689"));
            File.Delete(Path.Combine(dir, "Music"));
            Assert.True(WaitFor("-Music"));
        }

        [Fact]
        public void BadAddressesAreDropped()
        {
            File.WriteAllText(Path.Combine(dir, "NoColon"), "192.168.1.6\n");
            File.WriteAllText(Path.Combine(dir, "BadPort"), "192.168.1.7:abc\n");
            File.WriteAllText(Path.Combine(dir, "Zero"), "10.0:3689\n");
            File.WriteAllText(Path.Combine(dir, "Good"), "192.168.1.8:3689\n");
            // Each file holds "address:port"; only Good must be resolved, the three malformed
            // entries must never be.
            Assert.True(WaitFor("+Good 192.168.1.8:3689"));
            lock (seen)
                Assert.DoesNotContain(seen, s => s.StartsWith("+NoColon") || s.StartsWith("+BadPort") || s.StartsWith("+Zero"));
        }
    }
}
