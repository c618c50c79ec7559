using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace DZRUpdater
{
	/// <summary>
	/// The discovery packet: a query carrying the computer's address, or a device's answer carrying
	/// its address, MAC address and names. Numbers are big-endian.
	/// </summary>
	internal class YSDPPacket
	{
		const string Signature = "YSDP";
		const string ServiceName = "_ypa-scp";
		const byte FlagResponse = 0x80;
		const byte FlagService = 0x04;
		const int ReservedLength = 12;
		const int MacLength = 6;

		byte m_flags;
		byte[] m_ipAddress = new byte[0];
		byte[] m_macAddress = new byte[MacLength];
		List<string> m_strings = new List<string>();

		public YSDPPacket()
		{
		}

		public YSDPPacket(IPAddress ip)
		{
			m_ipAddress = ip.GetAddressBytes();
		}

		/// <summary>
		/// The query: the computer's address, no MAC address and no data.
		/// </summary>
		public byte[] ToData()
		{
			List<byte> body = new List<byte>();
			body.Add(0x00);
			body.Add(FlagService);
			body.AddRange(m_ipAddress);
			body.AddRange(new byte[ReservedLength]);
			body.AddRange(m_macAddress);
			body.Add((byte)ServiceName.Length);
			body.AddRange(Encoding.ASCII.GetBytes(ServiceName));
			body.Add(0x00);
			body.Add(0x00);

			List<byte> data = new List<byte>(Encoding.ASCII.GetBytes(Signature));
			data.Add((byte)(body.Count >> 8));
			data.Add((byte)body.Count);
			data.AddRange(body);
			return data.ToArray();
		}

		/// <summary>
		/// Reads a query or an answer. Returns false when the data does not start with the
		/// signature or is shorter than its lengths claim.
		/// </summary>
		public bool FromData(byte[] data)
		{
			int pos = Signature.Length;
			if(data.Length < pos + 2 || Encoding.ASCII.GetString(data, 0, pos) != Signature)
				return false;

			int end = pos + 2 + ReadNumber(data, pos);
			pos += 2;
			if(end > data.Length || end < pos + 2 + 4 + ReservedLength + MacLength + 1)
				return false;

			m_flags = data[pos];
			pos += 2;
			m_ipAddress = new byte[4];
			Array.Copy(data, pos, m_ipAddress, 0, 4);
			pos += 4 + ReservedLength;
			Array.Copy(data, pos, m_macAddress, 0, MacLength);
			pos += MacLength;
			pos += 1 + data[pos];
			if(pos + 2 > end)
				return false;

			int dataEnd = pos + 2 + ReadNumber(data, pos);
			pos += 2;
			if(dataEnd > end)
				return false;

			m_strings.Clear();
			while(pos < dataEnd)
			{
				int len = data[pos];
				if(pos + 1 + len > dataEnd)
					return false;
				m_strings.Add(Encoding.ASCII.GetString(data, pos + 1, len));
				pos += 1 + len;
			}
			return true;
		}

		int ReadNumber(byte[] data, int pos)
		{
			return (data[pos] << 8) | data[pos + 1];
		}

		public bool IsResponse()
		{
			return (m_flags & FlagResponse) != 0;
		}

		public string GetIPAddress()
		{
			if(m_ipAddress.Length != 4)
				return "";
			return new IPAddress(m_ipAddress).ToString();
		}

		public string GetMacAddress()
		{
			return BitConverter.ToString(m_macAddress).Replace('-', ':');
		}

		public string GetMakerName()
		{
			return GetString(0);
		}

		public string GetModelName()
		{
			return GetString(1);
		}

		string GetString(int index)
		{
			return index < m_strings.Count ? m_strings[index] : "";
		}
	}
}
