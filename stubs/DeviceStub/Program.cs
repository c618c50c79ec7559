// Runs the device stand-in (see Device.cs) as a program until Enter is pressed.
using System;
using System.Collections.Generic;

namespace DeviceStub
{
	static class Program
	{
		/// <summary>
		/// Each argument is one device: address,model,ID,name,version,MAC, for example
		/// 127.0.0.2,DZR-1,1A,Left,V1.0.0,00:A0:DE:00:00:02
		/// </summary>
		static void Main(string[] args)
		{
			List<Device> devices = new List<Device>();
			foreach(string arg in args)
			{
				Device device = Device.Parse(arg);
				device.Log = Console.WriteLine;
				device.Start();
				devices.Add(device);
				Console.WriteLine($"{arg}: started");
			}

			Console.WriteLine("Press Enter to stop.");
			Console.ReadLine();
			foreach(Device device in devices)
				device.Dispose();
		}
	}
}
