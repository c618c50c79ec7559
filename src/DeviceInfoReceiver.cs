/*
 * Queries one device over TCP for its ID, name and firmware version, and keeps the quoted value
 * from each reply. StartReceiveInfo opens the connection, then sends the three commands in turn on
 * the same stream. SendCommand does one write and one read per command, and CheckReply sorts each
 * reply by its prefix. The Get methods return the stored values, which stay empty until a matching
 * reply has been parsed, so they are meaningful only after StartReceiveInfo returns.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace DZRUpdater
{
    class DeviceInfoReceiver
    {
        const int PortNumber = 49280;
        const string CommandDeviceID = "devinfo deviceid\n";
        const string CommandDeviceLabel = "devinfo devicename\n";
        const string CommandFirmVersion = "devinfo version\n";
        /// <summary>
        /// Applied to both reads and writes, so a device that never answers makes the call fail
        /// after about five seconds instead of hanging.
        /// </summary>
        const int CommandTimeout = 5000; // ms

        IPAddress m_ipAddress = null;
        string m_receivedDeviceID = "";
        string m_receivedDeviceLabel = "";
        string m_receivedFirmVersion = "";

        public DeviceInfoReceiver(IPAddress ipAddress)
        {
            m_ipAddress = ipAddress;
        }

        /// <summary>
        /// Any failure in connecting or in the three exchanges reaches the caller as a new
        /// Exception, and the client is closed in every case.
        /// </summary>
        public void StartReceiveInfo()
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(m_ipAddress, PortNumber);
                NetworkStream ns = client.GetStream();
                ns.WriteTimeout = CommandTimeout;
                ns.ReadTimeout = CommandTimeout;
                ReceiveDeviceID(ns);
                ReceiveDeviceLabel(ns);
                ReceiveFirmVersion(ns);
            }
            catch
            {
                throw new Exception();
            }
            finally
            {
                client.Close();
            }
        }

        void ReceiveDeviceID(NetworkStream ns)
        {
            string reply = SendCommand(CommandDeviceID, ns);
            CheckReply(reply);
        }

        void ReceiveDeviceLabel(NetworkStream ns)
        {
            string reply = SendCommand(CommandDeviceLabel, ns);
            CheckReply(reply);
        }

        void ReceiveFirmVersion(NetworkStream ns)
        {
            string reply = SendCommand(CommandFirmVersion, ns);
            CheckReply(reply);
        }

        /// <summary>
        /// Returns whatever a single Read delivers, at most 1024 bytes, decoded as ASCII; no line
        /// terminator is awaited.
        /// </summary>
        string SendCommand(string cmd, NetworkStream ns)
        {
            System.Text.ASCIIEncoding ascEncoding = new System.Text.ASCIIEncoding();
            byte[] sendData = ascEncoding.GetBytes(cmd);
            ns.Write(sendData, 0, sendData.Length);
            byte[] receiveData = new byte[1024];
            int readDataSize = ns.Read(receiveData, 0, receiveData.Length);
            return ascEncoding.GetString(receiveData, 0, readDataSize);
        }

        /// <summary>
        /// Matching is by prefix, not by which command was sent, so a reply that starts with
        /// another command's prefix fills that field instead. A reply that matches no prefix
        /// changes nothing.
        /// </summary>
        void CheckReply(string reply)
        {
            if (reply.StartsWith("OK devinfo deviceid")) {
                m_receivedDeviceID = GetDataString(reply);
            }
            if (reply.StartsWith("OK devinfo devicename")) {
                m_receivedDeviceLabel = GetDataString(reply);
            }
            if (reply.StartsWith("OK devinfo version")) {
                m_receivedFirmVersion = GetDataString(reply);
            }
        }

        public string GetDeviceID() { return m_receivedDeviceID; }

        public string GetDeviceLabel() { return m_receivedDeviceLabel; }
        public string GetFirmVersion() { return m_receivedFirmVersion; }

        // Find the content enclosed in "".
        string GetDataString(string str)
        {
            int firstPos = str.IndexOf('\"');
            if (firstPos == -1) { return ""; }       // not found.
            int lastPos = str.IndexOf('\"', firstPos + 1);
            if (lastPos == -1) { return ""; }        // not found.
            else
            {
                return str.Substring(firstPos + 1, lastPos - firstPos - 1);
            }
        }
    }
}
