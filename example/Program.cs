/*
 * Runs the hardware manager once from the console: it gives the manager a fileManager on the
 * program's folder and a containerManager from containers.xml before Initialize, then prints the
 * firmware version, system status and stage position, and shuts down. A failed start ends the run
 * without Shutdown.
 */
using System;
using ContainerManager;
using FileManager;
using HardwareManager;

namespace Example
{
	/// <summary>
	/// Starts the hardware manager on the settings next to the program, reads the control unit and
	/// the stage, and shuts down.
	/// </summary>
	class Program
	{
		static void Main()
		{
			string errormsg;
			// containers.xml is a relative path, so it opens from the program's folder only
			// because this line makes that folder current.
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			hardwareManager manager = new hardwareManager();
			manager.fileMgr = new fileManager(Environment.CurrentDirectory);
			manager.container = new containerManager("containers.xml");

			bool ok = manager.Initialize(out errormsg);
			Console.WriteLine("Initialize: {0} {1}", ok, errormsg);
			if(!ok) return;

			string version;
			ok = manager.GetFirmwareVersion(out version);
			Console.WriteLine("Firmware version: {0} {1}", ok, version);

			bool stageBump, capLimit, fullStop;
			ok = manager.GetFirmwareSystemStatus(out stageBump, out capLimit, out fullStop);
			Console.WriteLine("System status: {0} stage bump {1}, cap limit {2}, full stop {3}", ok, stageBump, capLimit, fullStop);

			float x, y;
			ok = manager.GetCurrentStagePosition(out x, out y, true);
			Console.WriteLine("Stage position: {0} x {1} um, y {2} um", ok, x, y);

			ok = manager.Shutdown(out errormsg);
			Console.WriteLine("Shutdown: {0} {1}", ok, errormsg);
		}
	}
}
