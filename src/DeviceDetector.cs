/*
 * Discovers devices on the local network by UDP broadcast and reports each one that answers.
 * SendRequest binds a new UdpClient to the given local address on port 54330, starts an
 * asynchronous receive on it, and sends a YSDP request to the subnet's directed broadcast address.
 * Received runs on a callback thread for each datagram. It parses the reply, asks the device for
 * its ID, label and firmware version through DeviceInfoReceiver, raises DetectedDevice, and then
 * starts the next receive on the same client. Each SendRequest replaces the previous socket, so
 * only the latest request is listened to.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace DZRUpdater
{
	internal class DeviceDetector: IDisposable
	{
		UdpClient m_udpClient;
		bool m_disposed;

		const int PortNumber = 54330;

		public DeviceDetector()
		{
		}

		public void SendRequest(IPAddress ip, IPAddress sub)
		{
			YSDPPacket packet = new YSDPPacket(ip);

			byte[] data = packet.ToData();

			// The previous client is closed first so port 54330 is free to bind again; its pending
			// receive then fails inside Received, where the error is swallowed.
			m_udpClient?.Close();

			try
			{
				IPEndPoint ep = new IPEndPoint(ip, PortNumber);
				m_udpClient = new UdpClient(ep);
				m_udpClient.EnableBroadcast = true;
				m_udpClient.BeginReceive(new AsyncCallback(Received), m_udpClient);
				m_udpClient.MulticastLoopback = false;
			}
			catch
			{
				// Any failure to bind or set up the socket ends the request without sending
				// anything.
				return;
			}

			IPAddress dirAddress = GetDirectedBroadcastAddress(ip, sub);
			if(dirAddress == null)
				return;
			IPEndPoint endP = new IPEndPoint(dirAddress, PortNumber);

			try
			{
				m_udpClient.Send(data, data.Length, endP);
			}
			catch
			{
			}
		}

		void Received(IAsyncResult ar)
		{
			if(!ar.IsCompleted)
				return;

			// The socket this receive was started on, which a later SendRequest may have replaced.
			UdpClient client = (UdpClient)ar.AsyncState;
			try
			{
				IPEndPoint endP = null;
				byte[] buf = client.EndReceive(ar, ref endP);

				YSDPPacket packet = new YSDPPacket();
				// Only datagrams that parse as a YSDP response and carry a non-empty IP address
				// are reported; anything else is dropped silently.
				if(packet.FromData(buf) && packet.IsResponse())
				{
					if(packet.GetIPAddress() != "")
					{
						DeviceInfoReceiver infoReceiver = new DeviceInfoReceiver(IPAddress.Parse(packet.GetIPAddress()));
						infoReceiver.StartReceiveInfo();

						DeviceInfo info = new DeviceInfo();
						info.MakerName = packet.GetMakerName();
						info.ModelName = packet.GetModelName();
						info.MacAddress = packet.GetMacAddress();
						info.IPAddress = packet.GetIPAddress();

						info.ID = infoReceiver.GetDeviceID();
						info.Label = infoReceiver.GetDeviceLabel();
						info.FirmVer = infoReceiver.GetFirmVersion();
						DetectedDevice?.Invoke(info);
					}
				}
			}
			catch
			{
			}

			try
			{
				// The next receive is started even after a bad packet. Once this client has been
				// closed, EndReceive and BeginReceive throw and are swallowed, which ends the loop
				// for that socket.
				client.BeginReceive(new AsyncCallback(Received), client);
			}
			catch
			{
			}
		}

		IPAddress GetDirectedBroadcastAddress(IPAddress ip, IPAddress sub)
		{
			byte[] ipBytes = ip.GetAddressBytes();
			byte[] subBytes = sub.GetAddressBytes();

			// An IPv4 address with an IPv6 mask gives 4 bytes against 16, so the result is null
			// and SendRequest sends nothing.
			if(ipBytes.Length != subBytes.Length)
				return null;

			byte[] brdBytes = new byte[ipBytes.Length];
			for(int i = 0; i < ipBytes.Length; ++i)
			{
				// Every host bit is set to 1: a mask byte of 255 keeps the address byte, and a
				// mask byte of 0 gives 255, e.g. address byte 5 with mask 0 becomes 255.
				brdBytes[i] = (byte)(ipBytes[i] | ~subBytes[i]);
			}

			return new IPAddress(brdBytes);
		}

		internal event DetectedDeviceEventHandler DetectedDevice;
		internal delegate void DetectedDeviceEventHandler(DeviceInfo info);

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The finalizer passes false, so the socket is closed only by an explicit Dispose.
			if(m_disposed)
				return;

			if(disposing)
			{
				if(m_udpClient != null)
				{
					m_udpClient.Close();
				}
			}
			m_disposed = true;
		}

		~DeviceDetector()
		{
			Dispose(false);
		}
	}
}
