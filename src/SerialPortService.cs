using System.IO.Ports;

namespace PosTester
{
    public static class SerialPortService
    {
        /// <summary>
        /// The names of the machine's serial ports.
        /// </summary>
        public static string[] GetAvailableSerialPorts()
        {
            return SerialPort.GetPortNames();
        }
    }
}
