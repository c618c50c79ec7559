using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DZRUpdater
{
	/// <summary>
	/// Detects the devices on the chosen adapter, keeps the firmware image and updates the devices
	/// with it, reporting each step to the form. Senders finish on pool threads, so the shared
	/// state is guarded by m_lock, and the form is never called while it is held.
	/// </summary>
	internal class UpdateManager : IUpdateManager, IDisposable
	{
		/// <summary>
		/// The model family the file type DZR_PROG is for; a device whose model does not start
		/// with it is skipped.
		/// </summary>
		const string ModelName = "DZR";

		IForm m_form;
		DeviceDetector m_detector = new DeviceDetector();
		object m_lock = new object();

		string m_networkInterfaceName = "";
		List<DeviceInfo> m_devices = new List<DeviceInfo>();

		byte[] m_firmData;
		string m_firmVersion = "";

		bool m_updating;
		int m_sendingCount;
		bool m_hasError;
		bool m_hasRebootDevice;

		public UpdateManager()
		{
			m_detector.DetectedDevice += Detector_DetectedDevice;
		}

		public void SetForm(IForm form)
		{
			m_form = form;
		}

		public void SetNetworkInterfaceName(string name)
		{
			m_networkInterfaceName = name;
		}

		/// <summary>
		/// Forgets the listed devices and broadcasts the query from the chosen adapter's first
		/// IPv4 address. Nothing is sent when no adapter has that name or it has no IPv4 address.
		/// </summary>
		public void StartDetectDevice()
		{
			lock(m_lock)
			{
				m_devices.Clear();
			}

			foreach(NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if(nic.Name != m_networkInterfaceName)
					continue;

				foreach(UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
				{
					if(address.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						m_detector.SendRequest(address.Address, address.IPv4Mask);
						return;
					}
				}
			}
		}

		/// <summary>
		/// The user has put the computer on the devices' recovery subnet, so the same broadcast
		/// reaches them; recovery changes only the update.
		/// </summary>
		public void StartDetectRecoveryDevice()
		{
			StartDetectDevice();
		}

		void Detector_DetectedDevice(DeviceInfo info)
		{
			lock(m_lock)
			{
				m_devices.Add(info);
			}
			m_form?.AppendDevice(info);
		}

		/// <summary>
		/// A file that is not a valid image is refused and the previous one stays.
		/// </summary>
		public bool SetFilePath(string path)
		{
			FileChecker checker = new FileChecker(path);
			if(!checker.IsValid)
				return false;

			m_firmData = File.ReadAllBytes(path);
			m_firmVersion = checker.Version;
			return true;
		}

		public IEnumerable<KeyValuePair<string, string>> GetModelVersion()
		{
			Dictionary<string, string> modelVersion = new Dictionary<string, string>();
			if(m_firmData != null)
				modelVersion.Add(ModelName, m_firmVersion);
			return modelVersion;
		}

		public bool CanUpdate()
		{
			lock(m_lock)
			{
				return m_firmData != null && m_devices.Count > 0 && !m_updating;
			}
		}

		/// <summary>
		/// Skips the devices of another model and, unless in recovery, those already at the
		/// image's version, then sends the image to all others at once. The update ends when the
		/// last sender has finished, or at once when every device was skipped.
		/// </summary>
		public void StartUpdate(bool recovery)
		{
			DeviceInfo[] devices;
			lock(m_lock)
			{
				if(!CanUpdate())
					return;
				m_updating = true;
				m_hasError = false;
				m_hasRebootDevice = false;
				devices = m_devices.ToArray();
			}

			List<FileSender> senders = new List<FileSender>();
			foreach(DeviceInfo device in devices)
			{
				if(!device.ModelName.StartsWith(ModelName) || (!recovery && device.FirmVer == m_firmVersion))
				{
					device.Status = DeviceInfo.DeviceStatus.Skip;
					m_form?.StatusChanged(device);
					continue;
				}

				device.Status = DeviceInfo.DeviceStatus.Updating;
				m_form?.StatusChanged(device);
				FileSender sender = new FileSender(IPAddress.Parse(device.IPAddress), device.MacAddress, m_firmData);
				sender.Finished += (macAddress, result) => Sender_Finished(device, sender, result);
				senders.Add(sender);
			}

			lock(m_lock)
			{
				m_sendingCount = senders.Count;
			}
			if(senders.Count == 0)
				FinishUpdate();

			foreach(FileSender sender in senders)
				sender.StartSend();
		}

		void Sender_Finished(DeviceInfo device, FileSender sender, DeviceInfo.CommandStatus result)
		{
			device.CmdStatus = result;
			bool rebooted = result == DeviceInfo.CommandStatus.Completed && sender.SendSiteReboot();
			sender.Dispose();

			if(rebooted)
				device.Status = DeviceInfo.DeviceStatus.Completed;
			else if(result == DeviceInfo.CommandStatus.Error_Timeout)
				device.Status = DeviceInfo.DeviceStatus.Error_Timeout;
			else
				device.Status = DeviceInfo.DeviceStatus.Error_Command;

			bool last;
			lock(m_lock)
			{
				m_hasRebootDevice |= rebooted;
				m_hasError |= !rebooted;
				last = --m_sendingCount == 0;
			}
			m_form?.StatusChanged(device);

			if(last)
				FinishUpdate();
		}

		void FinishUpdate()
		{
			lock(m_lock)
			{
				m_updating = false;
			}
			m_form?.UpdateFinished();
		}

		public bool IsUpdating()
		{
			lock(m_lock)
			{
				return m_updating;
			}
		}

		public bool HasRebootDevice()
		{
			lock(m_lock)
			{
				return m_hasRebootDevice;
			}
		}

		public bool HasError()
		{
			lock(m_lock)
			{
				return m_hasError;
			}
		}

		public void Dispose()
		{
			m_detector.Dispose();
		}
	}
}
