/*
 * Wraps one IPv4 UDP socket for sending and receiving datagrams, unicast or broadcast. Every
 * Connect overload ends in Connect(IPEndPoint, bool), which closes any earlier socket and opens a
 * new one. The send and receive methods then use that socket through _udpSocket. Errors are logged
 * and turned into return values: false from Connect and Disconnect, -1 from sends and 0 from
 * ReceiveFrom, while ThreadAbortException is always rethrown. PollRead has no error handling.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class UdpClientServer : IUdpClientServer
    {
        /// <summary>
        /// Null while disconnected; IsConnected only tests this reference.
        /// </summary>
        public Socket _udpSocket;
        private IPEndPoint localIpEndPoint;
        public IPAddress SubnetMask;
        private IPAddress _broadcastAdress;

        public UdpClientServer()
        {
        }

        public string GetStandardNotationIPAddressString(IPEndPoint ipEndPoint)
        {
            return IPAddress.Parse(ipEndPoint.Address.ToString()).ToString();
        }

        public IPEndPoint LocalIpEndPoint => localIpEndPoint;

        public bool Connect()
        {
            // Port 0 lets the operating system pick a free port.
            var ipLocalEndPoint = new IPEndPoint(IPAddress.Any, 0);

            return Connect(ipLocalEndPoint);
        }

        public bool Connect(int rxPort)
        {
            var ipLocalEndPoint = new IPEndPoint(IPAddress.Any, rxPort);

            return Connect(ipLocalEndPoint);
        }

        public bool Connect(IPEndPoint localIpEndPoint)
        {
            return Connect(localIpEndPoint, false);
        }

        public bool Connect(IPEndPoint localIpEndPoint, bool broadcast)
        {
            var success = true;
            try
            {
                // Closing first means a repeated Connect replaces the socket instead of leaving
                // the old one open.
                Disconnect();
                // Non-IPv4 endpoints, such as IPv6, return false without throwing or logging.
                if (localIpEndPoint.AddressFamily != AddressFamily.InterNetwork)
                {
                    _udpSocket = null;
                    return false;
                }

                _udpSocket = new Socket(AddressFamily.InterNetwork,
                    SocketType.Dgram, ProtocolType.Udp);
                _udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast,
                    broadcast ? 1 : 0);
                // A time-to-live of 1 keeps outgoing datagrams from being forwarded past the first
                // router.
                _udpSocket.SetSocketOption(SocketOptionLevel.IP,
                    SocketOptionName.IpTimeToLive, 1);
                _udpSocket.Bind(localIpEndPoint);

                this.localIpEndPoint = localIpEndPoint;

                var localIpAddressBytes = localIpEndPoint.Address.GetAddressBytes();

                _broadcastAdress = IPAddress.Broadcast;

                GetStandardNotationIPAddressString((IPEndPoint)_udpSocket.LocalEndPoint);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError("Could not open socket!", e);
                // The half-built socket is closed, so IsConnected reports false after a failed
                // Connect.
                Disconnect();
                success = false;
            }
            return success;
        }

        public bool Disconnect()
        {
            var success = true;
            try
            {
                if (_udpSocket != null)
                {
                    _udpSocket.Close();
                    _udpSocket = null;
                }
            }

            catch (ThreadAbortException e)
            {
                throw e;
            }

            catch (Exception e)
            {
                ApplicationLog.WriteError("Could not close socket!", e);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Only tests whether a socket object exists; UDP has no connection state to check.
        /// </summary>
        public bool IsConnected()
        {
            bool isConnected = false;
            try
            {
                if (_udpSocket != null)
                {
                    isConnected = true;
                }
            }

            catch (ThreadAbortException e)
            {
                throw e;
            }

            catch (Exception e)
            {
                ApplicationLog.WriteError("Could not close socket!", e);
                isConnected = false;
            }

            return isConnected;
        }

        /// <summary>
        /// Returns bytes sent or -1. The socket must have been opened with broadcast enabled
        /// through Connect(endpoint, true), and a call before any Connect returns -1 because
        /// _udpSocket is null.
        /// </summary>
        public int SendBroadcast(byte[] buffer, int port)
        {
            var sent = 0;

            try
            {
                // Falls back to the limited broadcast address if Connect never set one.
                if (_broadcastAdress == null)
                {
                    _broadcastAdress = IPAddress.Broadcast;
                }


                var ipEndPoint = new IPEndPoint(_broadcastAdress, port);

                sent = _udpSocket.SendTo(buffer, ipEndPoint);
            }

            catch (ThreadAbortException e)
            {
                throw e;
            }

            catch (SocketException ex)
            {
                var broadcastAdress = _broadcastAdress == null ? "null" : _broadcastAdress.ToString();
                ApplicationLog.WriteError($"Could not send broadcast UDP data on socket to address:{broadcastAdress}", ex);
                return -1;
            }

            catch (Exception ex)
            {
                var broadcastAdress = _broadcastAdress == null ? "null" : _broadcastAdress.ToString();
                ApplicationLog.WriteError($"Could not send broadcast UDP data on socket to address:{broadcastAdress}", ex);
                sent = -1;
            }
            return sent;
        }

        public int SendBroadcastAsUtf8String(string str, int port)
        {
            byte[] sendBuf = Encoding.UTF8.GetBytes(str);
            return SendBroadcast(sendBuf, port);
        }

        /// <summary>
        /// Sends to a specific IP and port
        /// </summary>
        /// <param name="buffer">Buffer to be sent on the socket</param>
        /// <param name="ipEndPoint">IP and port to send data to</param>
        /// <returns>Actual number of bytes sent</returns>
        public int SendTo(byte[] buffer, IPEndPoint ipEndPoint)
        {
            var sent = 0;

            try
            {
                // Returns -1 instead of throwing when the socket is null or the send fails.
                sent = _udpSocket.SendTo(buffer, ipEndPoint);
            }
            catch (ThreadAbortException e)
            {
                throw e;
            }

            catch (Exception ex)
            {
                sent = -1;
                ApplicationLog.WriteError("Could not send UDP data on socket! " + ipEndPoint.ToString(), ex);
            }
            return sent;
        }

        public int SendAsUtf8String(string str, IPEndPoint ipEndPoint)
        {
            byte[] sendBuf = Encoding.UTF8.GetBytes(str);
            return SendTo(sendBuf, ipEndPoint);
        }

        public int ReceiveFrom(out byte[] rxBytes, out IPEndPoint ipEndPoint)
        {
            var rcv = 0;
            ipEndPoint = null;
            rxBytes = null;

            try
            {
                // Returns at once when nothing is queued, so the call never blocks; rcv stays 0
                // and both out values stay null.
                if (_udpSocket.Available > 0)
                {

                    ipEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    EndPoint endP = ipEndPoint;
                    // Each read is limited to 2048 bytes, and only the received count is copied
                    // into rxBytes.
                    var buffer = new byte[2048];
                    rcv = _udpSocket.ReceiveFrom(buffer, ref endP);
                    ipEndPoint = (IPEndPoint)endP;

                    if (rcv > 0)
                    {
                        rxBytes = new byte[rcv];
                        Array.Copy(buffer, 0, rxBytes, 0, rcv);
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                throw e;
            }

            catch (Exception e)
            {
                // Failures return 0, the same as no data, unlike the sends, which return -1.
                ApplicationLog.WriteError("Could not receive data on socket!", e);
            }

            return rcv;

        }

        public bool PollRead(int timeoutSeconds)
        {
            // Poll takes microseconds, so 2 seconds becomes 2,000,000. timeoutSeconds must stay at
            // or below 2147 for the product to fit in an int, and a null socket throws here.
            return _udpSocket.Poll(timeoutSeconds * 1000000, SelectMode.SelectRead);
        }

        public int ReceiveFromAsUtf8String(out string rxString, out IPEndPoint ipEndPoint)
        {
            // Stays empty when nothing was received.
            rxString = "";
            var rcv = ReceiveFrom(out byte[] buffer, out ipEndPoint);
            if (rcv > 0)
            {
                rxString = Encoding.UTF8.GetString(buffer, 0, rcv);
            }
            return rcv;
        }
    }
}
