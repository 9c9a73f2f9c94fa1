// Stand-in for usbip.exe, the USB-over-IP client that ControlCenter's printer manager starts as
// "usbip.exe -a <address> <busid>". It attaches no device: it opens the NAS's printer link
// (TCP 6646 at that address), tells it which bus id it attaches, and runs until it is ended
// (Ctrl+C, by the console's default), which closes the link. The NAS shows that printer as in use
// while the link is open.
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UsbIpStandIn
{
    public static class Program
    {
        private const int PRINTER_PORT = 6646;

        public static int Main(string[] args)
        {
            if (args.Length != 3 || args[0] != "-a")
            {
                Console.Error.WriteLine("usage: usbip -a <address> <busid>");
                return 2;
            }
            TcpClient link = new TcpClient();
            try
            {
                link.Connect(args[1], PRINTER_PORT);
                byte[] request = Encoding.ASCII.GetBytes("ATTACH " + args[2] + "\r\n");
                link.GetStream().Write(request, 0, request.Length);
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine("usbip: {0}: {1}", args[1], ex.Message);
                return 1;
            }
            Console.WriteLine("usbip: attached bus id {0} at {1}", args[2], args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
