// Stand-in for a caller ID box at the far end of a serial cable, for the tests.
// socat makes a null-modem pair of pseudo-terminals: the host's end is linked at the name given
// (such as COM7 in the working directory, or /dev/ttyS61 for Pos.Start), the box's end is opened
// here with SerialPort, and a reader thread answers what the host writes. Needs socat, and
// stubs/serial-line so that SerialPort can open a pseudo-terminal.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace PosTester.Tests
{
    public sealed class CallerIdBox : IDisposable
    {
        private const string Banner = "Caller ID box, www.callerid-device.example\r\n";

        private readonly string hostLink;
        private readonly string boxLink = Path.Combine(Path.GetTempPath(), "box-" + Guid.NewGuid().ToString("N"));
        private readonly string lineCount;
        private readonly Process socat;
        private readonly SerialPort port;
        private readonly Thread reader;
        private readonly StringBuilder written = new StringBuilder();
        private volatile bool running = true;

        /// <param name="hostLink">where the host's end is linked</param>
        /// <param name="lineCount">sent as the reply to L?@; "" for a reply with no count</param>
        public CallerIdBox(string hostLink, string lineCount)
        {
            this.hostLink = hostLink;
            this.lineCount = lineCount;
            socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + hostLink + " pty,raw,echo=0,link=" + boxLink) { UseShellExecute = false });
            var deadline = DateTime.Now.AddSeconds(5);
            while (!(File.Exists(hostLink) && File.Exists(boxLink)))
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("socat made no links");
                Thread.Sleep(10);
            }
            port = new SerialPort(boxLink, 115200, Parity.None, 8, StopBits.One);
            port.Open();
            reader = new Thread(Answer) { IsBackground = true };
            reader.Start();
        }

        /// <summary>All that the host has written to the box so far.</summary>
        public string Written
        {
            get { lock (written) return written.ToString(); }
        }

        public void SendCall(int line, string number)
        {
            Send("\r\nL" + line + "C" + number + "@\r\n");
        }

        public void SendHangUp(int line)
        {
            Send("\r\nL" + line + "HND\r\n");
        }

        public void Send(string text)
        {
            port.Write(text);
        }

        private void Answer()
        {
            var pending = "";
            while (running)
            {
                if (port.BytesToRead == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }
                var text = port.ReadExisting();
                lock (written) written.Append(text);
                pending += text;
                int query;
                while ((query = pending.IndexOf('@')) >= 0)
                {
                    if (pending.Substring(0, query).EndsWith("L?"))
                        Send("L?@\r" + lineCount + "\r\n");
                    else
                        Send(Banner);
                    pending = pending.Substring(query + 1);
                }
            }
        }

        public void Dispose()
        {
            running = false;
            reader.Join();
            port.Close();
            socat.Kill();
            socat.WaitForExit();
            File.Delete(hostLink);
            File.Delete(boxLink);
        }
    }
}
