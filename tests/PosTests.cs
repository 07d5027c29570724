/*
 * Tests Pos against CallerIdBox peers joined over socat pseudo-terminal pairs. Each test opens the
 * host end itself with OpenHost, starts Pos, and feeds incoming bytes by calling
 * pos.sp_DataReceived directly through Deliver. Detect sends the probe so the box answers with its
 * banner, and Pos then registers the box in its static PortHa list. The assertions check the
 * numbering and line ranges Pos assigns and the exact strings it passes to DataReceived
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace PosTester.Tests
{
    // Pos keeps its ports and boxes in static fields: these tests must not run in parallel.
    [Collection("Pos")]
    public class PosTests
    {
        // Opens the host's end as Pos.Start opens it.
        private static SerialPort OpenHost(string name)
        {
            var sp = new SerialPort(name, 115200, Parity.None, 8, StopBits.One);
            sp.Handshake = Handshake.None;
            sp.ReadTimeout = 100;
            sp.RtsEnable = true;
            sp.WriteTimeout = 100;
            sp.Open();
            return sp;
        }

        private static void WaitUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                // The check runs before each 5 ms sleep, so a box that stays silent fails the test
                // after about three seconds instead of hanging it.
                Assert.True(watch.ElapsedMilliseconds < 3000, "timed out");
                Thread.Sleep(5);
            }
        }

        // Does what Windows' runtime does and Mono's does not: raises DataReceived once bytes wait.
        private static void Deliver(Pos pos, SerialPort host)
        {
            WaitUntil(() => host.BytesToRead > 0);
            // The pause lets the rest of a reply that is still arriving reach the buffer, so one
            // handler call sees a whole banner or record.
            Thread.Sleep(20);
            // The host port is passed as sender: the Po: prefix in forwarded records follows the
            // port given here, as the COM9 case shows.
            pos.sp_DataReceived(host, null);
        }

        // The probe that Start writes, and the box's banner handed to Pos.
        private static void Detect(Pos pos, SerialPort host)
        {
            // The box answers any '@' not preceded by "L?" with its banner.
            host.Write("@");
            Deliver(pos, host);
        }

        [Fact]
        public void Start_probes_the_named_port_and_Stop_closes_it()
        {
            using (var box = new CallerIdBox("/dev/ttyS61", "2"))
            {
                var pos = new Pos();
                // Even with baud 0, the probe must reach the box. A second Start after Stop must
                // write exactly one more probe; the 200 ms sleep leaves time for any extra write
                // to show up.
                pos.Start("/dev/ttyS61", 0);
                WaitUntil(() => box.Written == "@");
                pos.Stop();
                pos.Start("/dev/ttyS61", 0);
                Thread.Sleep(200);
                pos.Stop();
                Assert.Equal("@@", box.Written);
            }
        }

        [Fact]
        public void A_box_is_registered_with_its_line_count()
        {
            var pos = new Pos();
            using (var box = new CallerIdBox("COM7", "2"))
            using (var host = OpenHost("COM7"))
            {
                pos.Start("COM7", 115200);
                Detect(pos, host);
                // The first '@' is Start's probe. "L?@\n" is the line-count query that Pos writes
                // after reading the banner.
                Assert.Equal("@L?@\n", box.Written);
                var registered = Assert.Single(Pos.PortHa);
                Assert.Equal("COM7", registered.ComName);
                Assert.Equal(7, registered.ComNumber);
                Assert.Equal(1, registered.Number);
                Assert.Equal(2, registered.Line);
                Assert.True(registered.State);
                Assert.Equal(1, registered.MinLineNumber);
                Assert.Equal(2, registered.MaxLineNumber);

                // With no subscriber, a record is dropped without an exception.
                box.SendCall(2, "5551234");
                Deliver(pos, host);
            }
            // The same Pos is reused. Detecting COM7 again with an empty count reply must replace
            // the entry rather than add one, and it gives four lines.
            using (var box = new CallerIdBox("COM7", ""))
            using (var host = OpenHost("COM7"))
            {
                pos.Start("COM7", 115200);
                Detect(pos, host);
                Assert.Equal(4, Assert.Single(Pos.PortHa).Line);
            }
        }

        [Fact]
        public void Boxes_get_blocks_of_lines_in_COM_order()
        {
            var pos = new Pos();
            var received = new List<string>();
            pos.DataReceived += received.Add;
            using (var com5 = new CallerIdBox("COM5", "2"))
            using (var com3 = new CallerIdBox("COM3", "4"))
            using (var host5 = OpenHost("COM5"))
            using (var host3 = OpenHost("COM3"))
            {
                pos.Start("COM5", 115200);
                Detect(pos, host5);
                Detect(pos, host3);
                // COM5 is detected first, but the list is ordered by COM number. Line blocks
                // follow that order: COM3 gets 4 lines as 1..4, and COM5 gets 2 lines as 5..6.
                Assert.Equal(new[] { 3, 5 }, Pos.PortHa.ConvertAll(p => p.ComNumber));
                Assert.Equal(new[] { 1, 5 }, Pos.PortHa.ConvertAll(p => p.MinLineNumber));
                Assert.Equal(new[] { 4, 6 }, Pos.PortHa.ConvertAll(p => p.MaxLineNumber));

                // A repeated banner from COM5, numbered first, keeps its number and its lines.
                Detect(pos, host5);
                // Number keeps detection order: COM5 is 1 and COM3 is 2.
                Assert.Equal(new[] { 2, 1 }, Pos.PortHa.ConvertAll(p => p.Number));
                Assert.Equal(new[] { 4, 6 }, Pos.PortHa.ConvertAll(p => p.MaxLineNumber));

                com5.SendCall(2, "5551234");
                Deliver(pos, host5);
                Assert.Equal(new[] { "NU:1Po:5MNL:6L2C5551234@\r\n" }, received);

                // Both boxes at once, banners among records: each record keeps its own box and lines.
                received.Clear();
                var errors = new List<Exception>();
                // Every third pass provokes a banner, and the other passes send a call. Exceptions
                // are collected because an assertion failing on talk5 would not fail the test by
                // itself.
                void Talk(CallerIdBox box, SerialPort host, string number)
                {
                    for (int i = 0; i < 300; i++)
                    {
                        try
                        {
                            if (i % 3 == 0) host.Write("@"); else box.SendCall(1, number);
                            Assert.True(SpinWait.SpinUntil(() => host.BytesToRead > 0, 3000));
                            Thread.Sleep(2);
                            pos.sp_DataReceived(host, null);
                        }
                        catch (Exception e) { lock (errors) errors.Add(e); }
                    }
                }
                var talk5 = new Thread(() => Talk(com5, host5, "5555555"));
                talk5.Start();
                Talk(com3, host3, "3333333");
                talk5.Join();
                Assert.Empty(errors);
                Assert.Equal(2, Pos.PortHa.Count);
                var records = new[] { "NU:1Po:5MNL:5L1C5555555@\r\n", "NU:2Po:3MNL:1L1C3333333@\r\n" };
                Assert.All(received, r => Assert.Contains(r, records));
            }
        }

        [Fact]
        public void Records_are_forwarded_by_the_rules()
        {
            var pos = new Pos();
            var received = new List<string>();
            pos.DataReceived += received.Add;
            using (var box = new CallerIdBox("COM7", "2"))
            using (var stranger = new CallerIdBox("COM9", "2"))
            using (var host = OpenHost("COM7"))
            using (var unregistered = OpenHost("COM9"))
            {
                pos.Start("COM7", 115200);
                Detect(pos, host);

                box.SendCall(2, "5551234");
                Deliver(pos, host);
                box.SendHangUp(2);
                Deliver(pos, host);
                box.Send("\r\nC5551234@\r\n");
                Deliver(pos, host);
                box.Send("POS ready\r\n");
                Deliver(pos, host);
                box.Send("one\n\ntwo\n");
                Deliver(pos, host);
                stranger.SendCall(1, "5551234");
                Deliver(pos, unregistered);
                // A hang-up's CR LF becomes LF. A record without an L prefix gets "Noline". "POS
                // ready" is not forwarded. Plain lines lose the empty line and get no prefix. An
                // unregistered port gets only the Po: prefix.
                Assert.Equal(new[]
                {
                    "NU:1Po:7MNL:2L2C5551234@\r\n",
                    "NU:1Po:7MNL:2L2HND\n",
                    "NU:1Po:7MNL:NolineC5551234@\r\n",
                    "one\ntwo\n",
                    "Po:9L1C5551234@\r\n",
                }, received);

                received.Clear();
                // The first subscriber still records the forwarded text, and after this subscriber
                // throws, "PortChanged" is expected to follow.
                pos.DataReceived += data => { if (data != "PortChanged") throw new InvalidOperationException(); };
                box.SendHangUp(1);
                Deliver(pos, host);
                Assert.Equal(new[] { "NU:1Po:7MNL:1L1HND\n", "PortChanged" }, received);
            }
        }
    }
}
