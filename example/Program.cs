using System;
using System.Windows.Forms;

namespace PosTester
{
    static class Program
    {
        /// <summary>
        /// Shows a Pos control and a list of the texts it receives.
        /// Arguments: port name, then baud rate (115200 when none is given).
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string port = args[0];
            int baud = args.Length > 1 ? int.Parse(args[1]) : 115200;

            var form = new Form { Text = "PosTester" };
            var pos = new Pos();
            var list = new ListBox { Top = 45, Width = 260, Height = 200 };
            form.Controls.Add(pos);
            form.Controls.Add(list);

            // DataReceived comes on the serial port's worker thread.
            pos.DataReceived += data => list.BeginInvoke((Action)(() => list.Items.Add(data)));
            form.Load += (s, e) => pos.Start(port, baud);
            form.FormClosing += (s, e) => pos.Stop();

            Application.Run(form);
        }
    }
}
