/*
 * Drives a real UpdateManager against DeviceStub devices started on loopback addresses, with a
 * RecordingForm in place of the main window. xUnit builds a new instance for each test, so every
 * test starts with a fresh manager, form and device list. Dispose stops the devices and deletes
 * the temporary image files. Detect starts the devices, broadcasts the query and waits until each
 * device has been reported. Update loads an image, starts the update and waits for its
 * UpdateFinished, polling because the manager reports from other threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DeviceStub;
using Xunit;

namespace DZRUpdater.Tests
{
	/// <summary>
	/// Runs UpdateManager against stand-in devices on loopback, with adapter "lo".
	/// </summary>
	public class UpdateManagerTests : IDisposable
	{
		/// <summary>Records what the manager reports, from whichever thread it comes.</summary>
		class RecordingForm : IForm
		{
			public List<DeviceInfo> Devices = new List<DeviceInfo>();
			/// <summary>
			/// Counted with Interlocked because the call comes from a sender's thread, not the
			/// test's.
			/// </summary>
			public int FinishedCount;

			public void AppendDevice(DeviceInfo info)
			{
				lock(Devices)
					Devices.Add(info);
			}

			public void StatusChanged(DeviceInfo info)
			{
			}

			public void UpdateFinished()
			{
				Interlocked.Increment(ref FinishedCount);
			}
		}

		UpdateManager m_manager = new UpdateManager();
		RecordingForm m_form = new RecordingForm();
		List<Device> m_devices = new List<Device>();
		List<string> m_files = new List<string>();

		public UpdateManagerTests()
		{
			m_manager.SetForm(m_form);
			m_manager.SetNetworkInterfaceName("lo");
		}

		public void Dispose()
		{
			m_manager.Dispose();
			foreach(Device device in m_devices)
				device.Dispose();
			foreach(string file in m_files)
				File.Delete(file);
		}

		/// <summary>
		/// Polls every 50 ms, up to 200 times (about 10 s), then asserts once more, so an unmet
		/// condition fails the test instead of hanging it.
		/// </summary>
		static void WaitFor(Func<bool> condition)
		{
			for(int i = 0; i < 200 && !condition(); ++i)
				Thread.Sleep(50);
			Assert.True(condition());
		}

		void Detect(params string[] devices)
		{
			foreach(string text in devices)
			{
				Device device = Device.Parse(text);
				device.Start();
				m_devices.Add(device);
			}
			m_manager.StartDetectDevice();
			// Waits for an exact count, so a duplicate report arriving before the check keeps it
			// from matching and fails the wait.
			WaitFor(() => m_form.Devices.Count == devices.Length);
		}

		/// <summary>
		/// The bytes are random but seeded with the length, so equal lengths give equal files. From
		/// the default length 0x1bffe7 up, the version sits at 0x1bffcb and the 8-byte type at
		/// 0x1bffdf, ending exactly at 0x1bffe7. A shorter file carries neither.
		/// </summary>
		string MakeImage(string version, string type = "DZR_PROG", int length = 0x1bffe7)
		{
			byte[] data = new byte[length];
			new Random(length).NextBytes(data);
			if(length >= 0x1bffe7)
			{
				Encoding.ASCII.GetBytes(version).CopyTo(data, 0x1bffcb);
				Encoding.ASCII.GetBytes(type).CopyTo(data, 0x1bffdf);
			}
			string path = Path.GetTempFileName();
			File.WriteAllBytes(path, data);
			m_files.Add(path);
			return path;
		}

		DeviceInfo.DeviceStatus Update(bool recovery, string image, string mac)
		{
			Assert.True(m_manager.SetFilePath(image));
			m_manager.StartUpdate(recovery);
			WaitFor(() => m_form.FinishedCount == 1);
			Assert.False(m_manager.IsUpdating());
			// The recorded DeviceInfo objects are the same ones the manager updates, so their
			// Status shows the outcome.
			return m_form.Devices.Single(device => device.MacAddress == mac).Status;
		}

		[Fact]
		public void DetectionListsEachDeviceOnce()
		{
			Detect("127.0.0.2,DZR-1,1A,Left,V1.0.0,00:A0:DE:00:00:02", "127.0.0.3,DZR-2,9,Right,V1.1.0,00:A0:DE:00:00:03");
			// Gives late duplicate answers time to arrive, which Single and the ID list would then
			// catch.
			Thread.Sleep(500);

			DeviceInfo device = m_form.Devices.Single(info => info.IPAddress == "127.0.0.3");
			Assert.Equal(new[] { "1A", "9" }, m_form.Devices.Select(info => info.ID).OrderBy(id => id));
			Assert.Equal("DZR-2", device.ModelName);
			Assert.Equal("Right", device.Label);
			Assert.Equal("V1.1.0", device.FirmVer);
			Assert.Equal("00:A0:DE:00:00:03", device.MacAddress);
		}

		[Fact]
		public void SetFilePathAcceptsOnlyAValidImage()
		{
			Assert.Empty(m_manager.GetModelVersion());
			Assert.True(m_manager.SetFilePath(MakeImage("V123")));

			// These are refused: one byte short, another type, and a version of another shape. The
			// first image stays, so V123 is still reported, as V1.2.3.
			Assert.False(m_manager.SetFilePath(MakeImage("V124", length: 0x1bffe6)));
			Assert.False(m_manager.SetFilePath(MakeImage("V124", "DZR_PRO_")));
			Assert.False(m_manager.SetFilePath(MakeImage("124V")));
			Assert.Equal(new[] { new KeyValuePair<string, string>("DZR", "V1.2.3") }, m_manager.GetModelVersion());
		}

		[Fact]
		public void UpdateSendsTheImageToEachDeviceOfTheModelNotAtItsVersion()
		{
			// With image V123, the DZR-1 and DZR-3 devices at V1.0.0 are updated. DZR-2, already
			// at V1.2.3, is skipped, and XYZ-1 is skipped as another model.
			Detect("127.0.0.2,DZR-1,1,A,V1.0.0,00:00:00:00:00:02", "127.0.0.3,DZR-2,2,B,V1.2.3,00:00:00:00:00:03",
				"127.0.0.4,XYZ-1,3,C,V1.0.0,00:00:00:00:00:04", "127.0.0.5,DZR-3,4,D,V1.0.0,00:00:00:00:00:05");
			string image = MakeImage("V123");

			Assert.Equal(DeviceInfo.DeviceStatus.Completed, Update(false, image, "00:00:00:00:00:02"));

			Assert.Equal(new[] { "Completed", "Skip", "Skip", "Completed" }, m_form.Devices.OrderBy(d => d.IPAddress).Select(d => DeviceInfo.ToString(d.Status)));
			Assert.Equal(File.ReadAllBytes(image), m_devices[0].Image);
			Assert.Equal(File.ReadAllBytes(image), m_devices[3].Image);
			Assert.Null(m_devices[1].Image);
			Assert.True(m_devices[0].RebootAsked && m_devices[3].RebootAsked);
			Assert.True(m_manager.HasRebootDevice());
			Assert.False(m_manager.HasError());
			// Waits a little longer to show that UpdateFinished came only once.
			Thread.Sleep(200);
			Assert.Equal(1, m_form.FinishedCount);
		}

		[Fact]
		public void RecoveryUpdateSendsTheImageEvenAtTheSameVersion()
		{
			Detect("127.0.0.2,DZR-1,1,A,V1.2.3,00:00:00:00:00:02");

			Assert.Equal(DeviceInfo.DeviceStatus.Completed, Update(true, MakeImage("V123"), "00:00:00:00:00:02"));
			Assert.NotNull(m_devices[0].Image);
		}

		[Fact]
		public void UpdateReportsACommandErrorAndADeviceThatIsGone()
		{
			Detect("127.0.0.2,DZR-1,1,A,V1.0.0,00:00:00:00:00:02", "127.0.0.3,DZR-1,2,B,V1.0.0,00:00:00:00:00:03",
				"127.0.0.4,DZR-1,3,C,V1.0.0,00:00:00:00:00:04");
			// Device 0 answers phase 1 with 550, which gives Error_Command. The two devices
			// without a working FTP server are both expected to end in Error_Timeout.
			m_devices[0].FailCommand = "SITE apply progphase1";
			m_devices[1].Dispose();
			// A peer that closes the control connection in the middle of its greeting.
			m_devices[2].Dispose();
			TcpListener peer = new TcpListener(IPAddress.Parse("127.0.0.4"), 21);
			peer.Start();
			peer.BeginAcceptTcpClient(ar =>
			{
				TcpClient client = peer.EndAcceptTcpClient(ar);
				client.GetStream().Write(Encoding.ASCII.GetBytes("22"), 0, 2);
				client.Close();
			}, null);

			Assert.Equal(DeviceInfo.DeviceStatus.Error_Command, Update(false, MakeImage("V123"), "00:00:00:00:00:02"));
			peer.Stop();
			Assert.Equal(DeviceInfo.DeviceStatus.Error_Timeout, m_form.Devices.Single(d => d.MacAddress == "00:00:00:00:00:03").Status);
			Assert.Equal(DeviceInfo.DeviceStatus.Error_Timeout, m_form.Devices.Single(d => d.MacAddress == "00:00:00:00:00:04").Status);
			Assert.True(m_manager.HasError());
			Assert.False(m_manager.HasRebootDevice());
		}
	}
}
