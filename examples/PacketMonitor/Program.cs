using ClickerUtilityLibrary.Comm;
using ClickerUtilityLibrary.DataModel;
using System;
using System.Text.RegularExpressions;
using System.Threading;
namespace PacketMonitor
{
    /// <summary>
    /// Calling tool of SerialPortManager: opens a port, sends each line read from standard input
    /// and prints the packets received, until input ends
    /// </summary>
    class Program
    {
        /// <summary>
        /// Usage: PacketMonitor PORTNAME BAUDRATE
        /// </summary>
        static int Main(string[] args)
        {
            SerialPortManager manager = SerialPortManager.Instance;
            Console.WriteLine("Ports: " + String.Join(", ", manager.PortList));

            PacketRingBuffer ringBuffer = new PacketRingBuffer(64);
            manager.ConfigRingbuffer(ringBuffer);
            if (!manager.InitializeSerialPort(args[0], int.Parse(args[1])))
            {
                Console.Error.WriteLine("Port " + args[0] + " cannot be opened");
                return 1;
            }
            Console.WriteLine("Port " + manager.GetPortName() + " open: " + manager.IsOpen());

            Boolean isInputOpen = true;
            Thread printer = new Thread(() =>
            {
                do
                {
                    Thread.Sleep(100);
                    PrintPackets(ringBuffer);
                } while (isInputOpen);
            });
            printer.Start();

            // A line of hex bytes such as "0A FF 03" is sent as bytes, any other line as text
            String line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Regex.IsMatch(line, "^[0-9A-Fa-f]{2}( [0-9A-Fa-f]{2})*$"))
                {
                    manager.SerialPortSendByteArray(Convert.FromHexString(line.Replace(" ", "")), -1);
                }
                else
                {
                    manager.SerialPortSendString(line);
                }
            }

            // Wait for packets still arriving before stopping
            Thread.Sleep(2000);
            isInputOpen = false;
            printer.Join();
            manager.StopSerialPort();
            Console.WriteLine("Port open: " + manager.IsOpen());
            return 0;
        }

        /// <summary>
        /// Print every packet in the ring buffer as hex, marked valid or rejected
        /// </summary>
        static void PrintPackets(PacketRingBuffer ringBuffer)
        {
            IPacket packet;
            while ((packet = ringBuffer.DequeuePacket()) != null)
            {
                String state = BootLoaderProtocol.Instance.IsPacketValid(packet) ? "valid   " : "rejected";
                Console.WriteLine(state + " " + BitConverter.ToString(packet.RawPacket, 0, packet.Length).Replace('-', ' '));
            }
        }
    }
}
