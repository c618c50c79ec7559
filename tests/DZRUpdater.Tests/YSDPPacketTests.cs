/*
 * Checks that YSDPPacket parses an answer built by the device stub and exposes its IP, MAC, maker
 * and model, and that it rejects the same bytes when the last byte is missing or the first byte is
 * changed.
 */
using System.Linq;
using DeviceStub;
using Xunit;

namespace DZRUpdater.Tests
{
	public class YSDPPacketTests
	{
		[Fact]
		public void FromDataReadsAnAnswerAndRefusesTruncatedOrForeignData()
		{
			// The stub gets the same IP, model and MAC that the assertions below expect to read
			// back.
			byte[] answer = new Device("127.0.0.2", "DZR-1", "1A", "Left", "V1.0.0", "00:A0:DE:12:34:56").MakeAnswer();

			YSDPPacket packet = new YSDPPacket();
			Assert.True(packet.FromData(answer));
			Assert.True(packet.IsResponse());
			Assert.Equal("127.0.0.2", packet.GetIPAddress());
			Assert.Equal("00:A0:DE:12:34:56", packet.GetMacAddress());
			Assert.Equal("DeviceStub", packet.GetMakerName());
			Assert.Equal("DZR-1", packet.GetModelName());

			Assert.False(new YSDPPacket().FromData(answer.Take(answer.Length - 1).ToArray()));
			answer[0] = (byte)'X';
			Assert.False(new YSDPPacket().FromData(answer));
		}
	}
}
