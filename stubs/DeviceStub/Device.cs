// Stand-in for the networked devices that DZRUpdater finds and updates; the real devices are not
// rebuilt. Each Device plays one device on its own loopback address: it answers the discovery
// query (UDP 54330), the device-information queries (TCP 49280) and the firmware upload over FTP
// (TCP 21), keeping the last image received and whether it was asked to reboot.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStub
{
	public class Device : IDisposable
	{
		const int DiscoveryPort = 54330;
		const int InfoPort = 49280;
		const int FtpPort = 21;
		const int VersionPos = 0x001bffcb;
		const string Maker = "DeviceStub";

		IPAddress m_ipAddress;
		Socket m_discovery;
		UdpClient m_answer;
		TcpListener m_info;
		TcpListener m_ftp;

		public string Model { get; }
		public string ID { get; }
		public string Name { get; }
		public string MacAddress { get; }
		public string Version { get; private set; }

		/// <summary>The last image received, null before any.</summary>
		public byte[] Image { get; private set; }
		public bool RebootAsked { get; private set; }

		/// <summary>An FTP command line starting with this is answered with a 5xx error.</summary>
		public string FailCommand { get; set; }

		public Action<string> Log = message => { };

		public Device(string ipAddress, string model, string id, string name, string version, string macAddress)
		{
			m_ipAddress = IPAddress.Parse(ipAddress);
			Model = model;
			ID = id;
			Name = name;
			Version = version;
			MacAddress = macAddress;
		}

		/// <summary>Parses "address,model,ID,name,version,MAC".</summary>
		public static Device Parse(string text)
		{
			string[] f = text.Split(',');
			return new Device(f[0], f[1], f[2], f[3], f[4], f[5]);
		}

		public void Start()
		{
			// Every device on the host listens on the loopback broadcast address, sharing the port.
			m_discovery = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			m_discovery.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			m_discovery.Bind(new IPEndPoint(IPAddress.Parse("127.255.255.255"), DiscoveryPort));
			m_answer = new UdpClient(new IPEndPoint(m_ipAddress, 0));
			m_info = new TcpListener(m_ipAddress, InfoPort);
			m_info.Start();
			m_ftp = new TcpListener(m_ipAddress, FtpPort);
			m_ftp.Start();

			Run(DiscoveryLoop);
			Run(() => AcceptLoop(m_info, ServeInfo));
			Run(() => AcceptLoop(m_ftp, ServeFtp));
		}

		public void Dispose()
		{
			m_discovery?.Close();
			m_answer?.Close();
			m_info?.Stop();
			m_ftp?.Stop();
		}

		static void Run(ThreadStart start)
		{
			new Thread(start) { IsBackground = true }.Start();
		}

		void DiscoveryLoop()
		{
			byte[] buf = new byte[1500];
			try
			{
				while(true)
				{
					EndPoint from = new IPEndPoint(IPAddress.Any, 0);
					int n = m_discovery.ReceiveFrom(buf, ref from);
					// A query: the signature, and the answer bit of the flags clear.
					if(n < 8 || Encoding.ASCII.GetString(buf, 0, 4) != "YSDP" || (buf[6] & 0x80) != 0)
						continue;
					byte[] answer = MakeAnswer();
					m_answer.Send(answer, answer.Length, (IPEndPoint)from);
					Log($"{m_ipAddress}: query from {from} answered");
				}
			}
			catch(Exception)
			{
				// The socket was closed.
			}
		}

		public byte[] MakeAnswer()
		{
			List<byte> info = new List<byte>();
			foreach(string s in new[] { Maker, Model, ID, Name })
				AddString(info, s);

			List<byte> body = new List<byte> { 0x80, 0x04 };
			body.AddRange(m_ipAddress.GetAddressBytes());
			body.AddRange(new byte[12]);
			foreach(string b in MacAddress.Split(':'))
				body.Add(Convert.ToByte(b, 16));
			AddString(body, "_ypa-scp");
			body.Add((byte)(info.Count >> 8));
			body.Add((byte)info.Count);
			body.AddRange(info);

			List<byte> packet = new List<byte>(Encoding.ASCII.GetBytes("YSDP"));
			packet.Add((byte)(body.Count >> 8));
			packet.Add((byte)body.Count);
			packet.AddRange(body);
			return packet.ToArray();
		}

		static void AddString(List<byte> list, string s)
		{
			list.Add((byte)s.Length);
			list.AddRange(Encoding.ASCII.GetBytes(s));
		}

		static void AcceptLoop(TcpListener listener, Action<TcpClient> serve)
		{
			try
			{
				while(true)
				{
					TcpClient client = listener.AcceptTcpClient();
					Run(() =>
					{
						using(client)
						{
							try
							{
								serve(client);
							}
							catch(IOException)
							{
							}
						}
					});
				}
			}
			catch(SocketException)
			{
				// The listener was stopped.
			}
		}

		void ServeInfo(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			string line;
			while((line = reader.ReadLine()) != null)
			{
				string value = null;
				if(line == "devinfo deviceid")
					value = ID;
				else if(line == "devinfo devicename")
					value = Name;
				else if(line == "devinfo version")
					value = Version;
				Write(stream, value == null ? "NG\n" : $"OK {line} \"{value}\"\n");
			}
		}

		void ServeFtp(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			TcpListener passive = null;
			Write(stream, "220 Ready\r\n");
			string line;
			while((line = reader.ReadLine()) != null)
			{
				string reply;
				if(FailCommand != null && line.StartsWith(FailCommand))
					reply = "550 Failed";
				else if(line.StartsWith("USER "))
					reply = "331 Password required";
				else if(line.StartsWith("PASS "))
					reply = "230 Logged in";
				else if(line == "TYPE I")
					reply = "200 Type set to I";
				else if(line == "PASV")
				{
					passive?.Stop();
					passive = new TcpListener(m_ipAddress, 0);
					passive.Start();
					int port = ((IPEndPoint)passive.LocalEndpoint).Port;
					reply = $"227 Entering Passive Mode ({m_ipAddress.ToString().Replace('.', ',')},{port >> 8},{port & 0xff})";
				}
				else if(line.StartsWith("STOR ") && passive != null)
				{
					Write(stream, "150 Opening data connection\r\n");
					MemoryStream image = new MemoryStream();
					using(TcpClient data = passive.AcceptTcpClient())
						data.GetStream().CopyTo(image);
					passive.Stop();
					passive = null;
					Image = image.ToArray();
					Log($"{m_ipAddress}: image received, {Image.Length} bytes");
					reply = "226 Transfer complete";
				}
				else if(line == "SITE apply progphase1")
					reply = "200 Phase 1 done";
				else if(line == "SITE apply progphase2" && Image != null && Image.Length >= VersionPos + 4)
				{
					string v = Encoding.ASCII.GetString(Image, VersionPos, 4);
					Version = $"{v[0]}{v[1]}.{v[2]}.{v[3]}";
					reply = "200 Phase 2 done";
				}
				else if(line.StartsWith("SITE apply rebootwait "))
				{
					RebootAsked = true;
					Log($"{m_ipAddress}: reboot asked");
					reply = "200 Rebooting";
				}
				else
					reply = "500 Unknown command";
				Write(stream, reply + "\r\n");
			}
			passive?.Stop();
		}

		static void Write(NetworkStream stream, string text)
		{
			byte[] data = Encoding.ASCII.GetBytes(text);
			stream.Write(data, 0, data.Length);
		}
	}
}
