/*
 * Listens on serial ports for a device that announces itself with a banner. Each port that
 * announces goes into the shared PortHa list with its own block of global line numbers. Later
 * messages from that port go out through the DataReceived event with port and line tags added.
 * Start has to run first: it resets PortHa, creates a SerialPort for each matching port name,
 * wires sp_DataReceived, opens the ports and writes "@" to each. Each chunk that arrives is
 * handled in sp_DataReceived under portHaLock. Stop closes the ports and empties the port list but
 * leaves PortHa untouched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using System.Linq;


namespace PosTester
{
    /// <summary>
    /// A fixed 67 by 39 control. All port state is static, so every instance shares the same PortHa
    /// and serialPort lists.
    /// </summary>
    public class Pos : UserControl
    {
        #region Properties
        public static string DataResived = "";
        private IContainer components = null;
        /// <summary>
        /// Null until Start assigns a new empty list. The banner branch of sp_DataReceived replaces
        /// it with a sorted copy after each registration.
        /// </summary>
        public static List<PortsHa> PortHa = null;
        /// <summary>
        /// Holds every SerialPort that Start creates. Only Stop empties it.
        /// </summary>
        private static List<SerialPort> serialPort = new List<SerialPort>();
        /// <summary>
        /// Lets the port threads in sp_DataReceived use PortHa one at a time.
        /// </summary>
        private static readonly object portHaLock = new object();
        #endregion

        #region GUI Events
        public Pos()
        {
            InitializeComponent();
        }
        private void CallerID_Load(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Process Events
        public delegate void customHandler1(string data);
        public delegate void MyDele(string data);
        /// <summary>
        /// Used only in the catch path of sp_DataReceived.
        /// </summary>
        private event customHandler1 DataReceived1;
        /// <summary>
        /// Raised with tagged messages, with other untagged text, or with "PortChanged".
        /// </summary>
        public event customHandler1 DataReceived;
        /// <summary>
        /// SerialPort raises DataReceived on a worker thread, so handlers of DataReceived must
        /// marshal to the UI thread. Each call sees only what has arrived so far, and calls from
        /// several ports take PortHa one at a time.
        /// </summary>
        public void sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            if (!sp.IsOpen)
                return;

            string InputData = sp.ReadExisting();
            lock (portHaLock)
            if (InputData != string.Empty)
            {
                if (InputData.Contains("www.callerid-device.example"))
                {
                    if (InputData.ToLower().Contains("www"))
                    {
                        // The port number is the name with "com" removed, so "COM5" gives "5".
                        // int.Parse throws for names that don't reduce to digits.
                        var portnumber = sp.PortName.ToLower().Replace("com", "");
                        // Drops any earlier entry for the same COM number, so a repeated banner
                        // replaces it under the same Number. SingleOrDefault throws if two entries
                        // share a ComNumber.
                        var earlierPort = PortHa.SingleOrDefault(n => n.ComNumber == int.Parse(portnumber));
                        if (earlierPort != null)
                            PortHa.Remove(earlierPort);
                        // A new port takes the number after the current count, so a third port
                        // gets 3. A port that announces again keeps its old Number.
                        var newport = new PortsHa()
                        {
                            ComName = sp.PortName,
                            Number = earlierPort?.Number ?? PortHa.Count + 1,
                            ComNumber = int.Parse(portnumber)
                        };
                        PortHa.Add(newport);

                        // Sends a query, waits 10 ms and reads whatever reply has arrived.
                        // Example: the reply "L?@\r2\r" loses the echoed "L?@\r" and its first
                        // character gives 2.
                        sp.WriteLine("L?@");
                        System.Threading.Thread.Sleep(10);
                        var lineCountReply = sp.ReadExisting();
                        // Stays 4 when the reply is empty, has nothing after the echo, or doesn't
                        // start with a digit. Only one character is read.
                        int lineCount = 4;
                        try
                        {
                            if (lineCountReply.Trim() != "")
                            {
                                lineCount = int.Parse(lineCountReply.Replace("L?@\r", "").Substring(0, 1));
                            }
                        }
                        catch
                        {
                            lineCount = 4;
                        }
                        newport.Line = lineCount;
                        newport.State = true;
                    }
                    // Ports are renumbered in COM order after each banner. Each port gets a
                    // contiguous block of global line numbers, and earlierLines holds the sum of
                    // the line counts of all earlier ports. Example: COM3 with 4 lines gets 1..4,
                    // then COM5 with 2 lines gets 5..6.
                    PortHa = PortHa.OrderBy(n => n.ComNumber).ToList();
                    int earlierLines = 0;
                    for (int i = 0; i < PortHa.Count; i++)
                    {
                        if (i == 0)
                        {
                            PortHa[i].MinLineNumber = 1;
                            PortHa[i].MaxLineNumber = PortHa[i].Line;
                        }
                        else
                        {
                            earlierLines = earlierLines + PortHa[i - 1].Line;
                            PortHa[i].MinLineNumber = PortHa[i - 1].MaxLineNumber + 1;
                            PortHa[i].MaxLineNumber = earlierLines + PortHa[i].Line;
                        }
                    }
                }
                else
                {

                    // A chunk that starts with a carriage return and ends with a newline has its
                    // first two characters dropped.
                    if (InputData.StartsWith("\r") && InputData.EndsWith("\n"))
                    {
                        InputData = InputData.Remove(0, 2);
                    }
                    var portnumber = sp.PortName.ToLower().Replace("com", "");
                    // po is always built from the port name, even for a port that never sent a
                    // banner.
                    var po = "Po:" + portnumber;
                    var mnl = "";
                    var localLine = "";
                    var nu = "";

                    // If the port is unknown or localLine is not numeric, nu and mnl stay empty.
                    // The message then goes out without those prefixes.
                    try
                    {
                        var thisport = PortHa.SingleOrDefault(n => n.ComNumber == int.Parse(portnumber));
                        if (thisport != null)
                        {
                            // For chunks with both C and @, or with HND, the text before the first
                            // C or H, with L and line breaks stripped, is the box's local line.
                            // Example: "L2C..." gives "2".
                            if (InputData.Contains("C") && InputData.Contains("@"))
                            {
                                localLine = InputData.Split('C')[0].Replace("L", "").Replace("\r", "").Replace("\n", "");
                            }
                            if (InputData.Contains("HND"))
                            {
                                localLine = InputData.Split('H')[0].Replace("L", "").Replace("\r", "").Replace("\n", "");
                            }
                            if (localLine.Trim() != "")
                            {
                                // Turns the box's local line into a global one. Example:
                                // MinLineNumber 5 and localLine "2" give MNL:6.
                                mnl = "MNL:" + (thisport.MinLineNumber + int.Parse(localLine) - 1);
                            }
                            else
                            {
                                // A registered port whose message carries no line still gets the
                                // MNL:Noline tag.
                                mnl = "MNL:Noline";
                            }
                            nu = "NU:" + thisport.Number;


                        }
                    }
                    catch { }

                    try
                    {
                        // Chunks containing POS are dropped without raising the event.
                        if (!InputData.Contains("POS"))
                        {
                            if (InputData.Contains("C") && InputData.Contains("@"))
                            {
                                InputData = InputData.Replace("\n", "");                                
                                // The tags are joined with no separators. Example:
                                // "NU:2Po:5MNL:6", then the message, then a newline.
                                DataReceived(nu + po + mnl + InputData + "\n");
                            }
                            else if (InputData.Contains("HND"))
                            {
                                // HND chunks also lose their carriage returns. Chunks with C and @
                                // keep theirs.
                                InputData = InputData.Replace("\n", "");
                                InputData = InputData.Replace("\r", "");

                                DataReceived(nu + po + mnl + InputData + "\n");
                                
                            }
                            else
                            {
                                // Untagged text only has doubled newlines collapsed before it goes
                                // out.
                                InputData = InputData.Replace("\n\n", "\n");
                                DataReceived(InputData);
                            }
                        }
                    }
                    catch
                    {
                        // Raising the event with no subscriber throws and lands here, and the data
                        // is dropped. If subscribers exist, they get "PortChanged" instead.
                        if (DataReceived != null)
                        {
                            DataReceived("PortChanged");
                        }
                        else
                        {
                            DataReceived1 = DataReceived;
                            if (InputData != "")
                            {
                                DataReceived1?.Invoke(InputData);
                            }
                        }
                    }

                }
            }
        }

        public void Start()
        {
            // Opens every available port at 115200 baud.
            Start("", 115200);
        }
        public void Start(string portName, Int32 baudRate)
        {


            // Resets the registrations. serialPort is not cleared here, only by Stop.
            PortHa = new List<PortsHa>();

            string[] comNames = SerialPort.GetPortNames();
            // An empty portName selects every port, and names are compared without regard to case.
            foreach (var item in comNames.Where(x => x.ToUpper() == portName.ToUpper() || portName == ""))
            {
                // A baud rate of 0 falls back to 1200.
                Int32 portBaudRate = baudRate == 0 ? 1200 : baudRate;
                SerialPort sp = new SerialPort(item, portBaudRate, Parity.None, 8, StopBits.One);
                sp.Handshake = Handshake.None;
                // Reads and writes give up after 100 ms, including the query write in
                // sp_DataReceived.
                sp.ReadTimeout = 100;
                sp.RtsEnable = true;
                sp.WriteTimeout = 100;
                sp.DataReceived += new SerialDataReceivedEventHandler(sp_DataReceived);                
                serialPort.Add(sp);
            }

            System.Threading.Thread.Sleep(100);
            try
            {
                // Each port is opened if needed and sent "@". A port that fails to open or write
                // is skipped quietly, so the remaining ports still start.
                foreach (SerialPort item in serialPort)
                {
                    try
                    {
                        if (!item.IsOpen)
                        {
                            item.Open();
                        }
                        item.Write("@");
                    }
                    catch { }

                }
            }
            catch { }
            

        }
        public void Stop()
        {
            try
            {
                // If Close throws for a port, the loop moves on to the next one. The list is still
                // cleared afterwards.
                foreach (var item in serialPort)
                {
                    try
                    {
                        if (item.IsOpen)
                        {
                            item.Close();
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
                serialPort.Clear();
            }
            catch { }
        }


        private System.Windows.Forms.PictureBox pictureBox1;     
        #endregion

        #region Functions
        /// <summary>
        /// Builds a maroon 67 by 39 control that holds one stretched picture box, and hooks
        /// CallerID_Load to Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(67, 39);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // POS
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.Maroon;
            this.Controls.Add(this.pictureBox1);
            this.MaximumSize = new System.Drawing.Size(67, 39);
            this.MinimumSize = new System.Drawing.Size(67, 39);
            this.Name = "POS";
            this.Size = new System.Drawing.Size(67, 39);
            this.Load += new System.EventHandler(this.CallerID_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }
        private void timer1_Tick(object sender, EventArgs e)
        {

        }
        #endregion
    }
}
