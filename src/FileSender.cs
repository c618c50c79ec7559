/*
 * Uploads a firmware image to one device over FTP and reports how the upload ended. StartSend runs
 * SeqUpdate on a background task, which logs in, switches to binary mode, opens a passive data
 * connection, stores the image, and sends two SITE apply commands. Each step checks the FTP reply
 * code and records Error_Command for an unexpected reply or Error_Timeout for an exception. The
 * first failing step skips all later ones, and Finished then reports the MAC address with that
 * status. The control connection stays open afterward, so SendSiteReboot can follow a Completed
 * run; only Dispose closes the sockets.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ResultType = DZRUpdater.DeviceInfo.CommandStatus;

namespace DZRUpdater
{
	internal class FileSender : IDisposable
	{
		IPAddress m_ipAddress;
		TcpClient m_controlTcp;
		NetworkStream m_controlStream;
		TcpClient m_dataTcp;
		bool m_disposed;

		/// <summary>
		/// Holds the outcome of the most recent step; Completed is set only when the final SITE
		/// command succeeds.
		/// </summary>
		ResultType m_resultType;

		byte[] m_firmData;

		const int BufferSize = 1024;

		const int FtpPortNumber = 21;
		const int RebootTime = 5000;

		const int WriteCommandTimeout = 5000;
		const int ReadCommandTimeout = 5000;

		const int SendFirmFileTimeout = 60000;
		const int ReadReplyWriteFileTimeout = 60000;

		const string CommandUser = "USER ralleria\r\n";
		const string CommandPass = "PASS PASSWORD_PLACEHOLDER\r\n";
		const string CommandType = "TYPE I\r\n";
		const string CommandPasv = "PASV\r\n";
		const string CommandStor = "STOR DZR_PROG.BIN\r\n";
		const string CommandSite1 = "SITE apply progphase1\r\n";
		const string CommandSite2 = "SITE apply progphase2\r\n";
		const string CommandSiteReboot = "SITE apply rebootwait {0}\r\n";

		internal event FinishedEventHandler Finished;
		internal delegate void FinishedEventHandler(string macAddress, ResultType type);

		string m_macAddress = "";

		public FileSender(IPAddress ipAddress, string macAddress, byte[] firmData)
		{
			m_ipAddress = ipAddress;

			m_macAddress = macAddress;
			m_firmData = firmData;
		}

		public bool StartSend()
		{
			// A second start is refused once the task has created the control connection. Missing
			// firmware data is also refused.
			if(m_controlTcp != null)
				return false;

			if(m_firmData == null)
				return false;

			Task task = new Task(SeqUpdate);
			task.Start();
			return true;
		}

		void SeqUpdate()
		{
			// Each step runs only if every earlier one returned true, so the FTP commands always
			// go in protocol order.
			bool ret = true;

			if(ret)
				ret = StartFTP();

			if(ret)
				ret = SendUser();

			if(ret)
				ret = SendPass();

			if(ret)
				ret = SendType();

			if(ret)
				ret = SendPasv();

			if(ret)
				ret = SendStor();

			if(ret)
				ret = SendFirmFile();

			if(ret)
				ret = SendSite1();

			if(ret)
				ret = SendSite2();

			// Raised on the background task's thread, whether the run succeeded or failed.
			Finished(m_macAddress, m_resultType);
		}

		bool StartFTP()
		{
			bool ret = true;

			try
			{
				m_controlTcp = new TcpClient();
				m_controlTcp.Connect(m_ipAddress, FtpPortNumber);

				m_controlStream = m_controlTcp.GetStream();
				string s = ReadResponse(m_controlStream);
				// 220 is the FTP greeting meaning the service is ready.
				if(!s.StartsWith("220"))
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			return ret;
		}

		bool SendUser()
		{
			bool ret = true;
			try
			{
				SendData(CommandUser);
				string s = ReadResponse(m_controlStream);
				// 331 means the user name was accepted and a password is needed; the login
				// succeeds at 230 in SendPass.
				if(!s.StartsWith("331"))
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			return ret;
		}

		bool SendPass()
		{
			bool ret = true;
			try
			{
				SendData(CommandPass);
				string s = ReadResponse(m_controlStream);
				if(!s.StartsWith("230"))
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			return ret;
		}

		bool SendType()
		{
			bool ret = true;
			try
			{
				SendData(CommandType);
				string s = ReadResponse(m_controlStream);
				if(!s.StartsWith("200"))
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			return ret;
		}

		bool SendPasv()
		{
			bool ret = true;
			try
			{
				SendData(CommandPasv);
				string s = ReadResponse(m_controlStream);
				if(!s.StartsWith("227"))
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}
				else
				{
					// The 227 reply carries the data port, and the data connection is opened here,
					// before STOR, so the server has a client to send the file on.
					int port = GetPortNumber(s);
					if(port == -1)
					{
						m_resultType = ResultType.Error_Command;
						ret = false;
					}
					else
					{
						m_dataTcp = new TcpClient();
						m_dataTcp.Connect(m_ipAddress, port);
					}
				}
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			return ret;
		}

		bool SendStor()
		{
			bool ret = true;
			try
			{
				SendData(CommandStor);
				string s = ReadResponse(m_controlStream);
				// 150 means the server is ready to receive on the open data connection.
				if(!s.StartsWith("150"))
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			return ret;
		}

		bool SendFirmFile()
		{
			bool ret = true;
			try
			{
				try
				{
					// A write failure counts as Error_Command. The outer catch, reached for
					// example when there is no data connection, counts as Error_Timeout.
					using(NetworkStream dataStream = m_dataTcp.GetStream())
					{
						dataStream.WriteTimeout = SendFirmFileTimeout;
						dataStream.Write(m_firmData, 0, m_firmData.Length);
					}
				}
				catch
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}

				// Closing the data connection marks the end of the file for the server, which only
				// then sends its 226 transfer-complete reply.
				m_dataTcp.Close();
				m_dataTcp = null;
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			if(!ret)
				return false;

			try
			{
				// Writing the image can take a long time, so this reply gets the longer 60-second
				// timeout.
				string s = ReadResponse(m_controlStream, ReadReplyWriteFileTimeout);
				if(!s.StartsWith("226"))
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			return ret;
		}

		bool SendSite1()
		{
			bool ret = true;
			try
			{
				SendData(CommandSite1);
				string s = ReadResponse(m_controlStream);
				if(!s.StartsWith("200"))
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			return ret;
		}

		bool SendSite2()
		{
			bool ret = true;
			try
			{
				SendData(CommandSite2);
				string s = ReadResponse(m_controlStream);
				if(!s.StartsWith("200"))
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}
				else
				{
					m_resultType = ResultType.Completed;
				}
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			return ret;
		}

		public bool SendSiteReboot()
		{
			// A reboot is sent only after a full Completed sequence, over the control connection
			// that is still open.
			if(m_resultType != ResultType.Completed)
				return false;

			bool ret = true;
			try
			{
				// RebootTime fills the placeholder, giving "SITE apply rebootwait 5000".
				string cmd = string.Format(CommandSiteReboot, RebootTime);
				SendData(cmd);
				string s = ReadResponse(m_controlStream);
				if(!s.StartsWith("200"))
				{
					m_resultType = ResultType.Error_Command;
					ret = false;
				}
			}
			catch
			{
				m_resultType = ResultType.Error_Timeout;
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Reads until the accumulated text ends with a newline, so a reply split across reads is
		/// joined. Each Read waits at most timeout ms, and a timeout or a closed connection throws,
		/// which callers report as Error_Timeout.
		/// </summary>
		string ReadResponse(NetworkStream stream, int timeout)
		{
			string response = "";
			while(!response.EndsWith("\n"))
			{
				byte[] buffer = new byte[BufferSize];
				stream.ReadTimeout = timeout;
				int cnt = stream.Read(buffer, 0, buffer.Length);
				// A read of 0 bytes means the peer closed the connection. Without this throw, the
				// loop would spin forever because no newline would ever arrive.
				if(cnt == 0)
					throw new EndOfStreamException();
				string part = new ASCIIEncoding().GetString(buffer, 0, cnt);
				response += part;
			}

			return response;
		}

		string ReadResponse(NetworkStream stream)
		{
			return ReadResponse(stream, ReadCommandTimeout);
		}

		void SendData(NetworkStream stream, string data)
		{
			byte[] bin = new ASCIIEncoding().GetBytes(data);
			stream.Write(bin, 0, bin.Length);
		}

		void SendData(string data)
		{
			// Every command write is limited to 5 seconds, so a stalled device shows up as an
			// exception rather than a hang.
			m_controlStream.WriteTimeout = WriteCommandTimeout;
			SendData(m_controlStream, data);
		}

		int GetPortNumber(string data)
		{
			int pos1 = data.IndexOf('(');
			if(pos1 == -1)
				return -1;
			int pos2 = data.IndexOf(')');
			if(pos2 == -1)
				return -1;

			// The substring keeps the "(" but drops the ")". For "...(h1,h2,h3,h4,19,137)" the
			// parts are "(h1", "h2", "h3", "h4", "19" and "137", and only the last two are parsed.
			string s = data.Substring(pos1, pos2 - pos1);
			string[] nums = s.Split(new char[] { ',' });

			if(nums.Length != 6)
				return -1;

			int n1 = 0;
			int n2 = 0;
			if(!int.TryParse(nums[4], out n1))
				return -1;
			if(!int.TryParse(nums[5], out n2))
				return -1;

			// The port is high byte times 256 plus low byte, e.g. 19*256+137 = 5001.
			return n1 * 256 + n2;
		}

		#region IDisposable

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if(m_disposed)
				return;

			if(disposing)
			{
				// Both connections are closed here because the update sequence itself never closes
				// the control connection.
				if(m_controlTcp != null)
				{
					m_controlTcp.Close();
				}
				if(m_dataTcp != null)
				{
					m_dataTcp.Close();
				}
			}
			m_disposed = true;
		}

		#endregion

		~FileSender()
		{
			Dispose(false);
		}

	}
}
