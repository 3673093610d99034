using System;
using System.Net;
using System.Net.Sockets;

namespace Communication
{
    public static class Connection
    {
        const int BACnetPort = 0xBAC0;  //47808, BACnet/IP
        static Socket bacnetSocket;

        /// <summary>
        /// The program's one BACnet socket, on port 47808 of all addresses. Address reuse lets
        /// devices bound to their own addresses share the port on the same machine.
        /// </summary>
        static Socket BACnetSocket
        {
            get
            {
                if (bacnetSocket == null)
                {
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.EnableBroadcast = true;
                    socket.ReceiveTimeout = 2000;
                    socket.Bind(new IPEndPoint(IPAddress.Any, BACnetPort));
                    bacnetSocket = socket;
                }
                return bacnetSocket;
            }
        }

        public static void BACnetSendPDU(string ip, byte[] buff, int len)
        {
            BACnetSocket.SendTo(buff, len, SocketFlags.None, new IPEndPoint(IPAddress.Parse(ip), BACnetPort));
        }

        /// <summary>
        /// Receives the next datagram into buff and its sender's address into ip; returns its
        /// length, or 0 when none arrives within the timeout.
        /// </summary>
        public static int BACnetReceivePDU(ref byte[] buff, ref string ip)
        {
            EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                int len = BACnetSocket.ReceiveFrom(buff, ref sender);
                ip = ((IPEndPoint)sender).Address.ToString();
                return len;
            }
            catch (SocketException)
            {
                return 0;
            }
        }
    }
}
