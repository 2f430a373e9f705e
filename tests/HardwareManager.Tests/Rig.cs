/*
 * Builds the fresh environment every test runs in, and lets tests edit files in it and read them
 * back. Create copies the XML configuration next to the test assembly into a new temp folder and
 * runs any edit on it. It then makes that folder the current directory, resets the comPort static
 * flags and memory, and builds a manager over the folder. Start adds a successful Initialize. The
 * helpers that follow read and edit files in Folder, format logger messages, find a loaded device
 * by reflection, and poll until a condition holds.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using HardwareBase;
using ContainerManager;
using FileManager;
using HardwareManager;
using JH.CommBase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HardwareManager.Tests
{
	/// <summary>
	/// The shared fixture: a fresh temp copy of config/ as the current directory, the firmware
	/// reset, and a manager on them.
	/// </summary>
	public static class Rig
	{
		/// <summary>
		/// Set anew by each Create; Read, Edit, Msg and Unload all work on the most recent folder.
		/// </summary>
		public static string Folder;

		public static hardwareManager Create(Action<string> edit = null)
		{
			// A GUID-named folder keeps each test's copies apart from every earlier run.
			Folder = Path.Combine(Path.GetTempPath(), "hwm-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			foreach(string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.xml"))
				File.Copy(f, Path.Combine(Folder, Path.GetFileName(f)));
			// The edit runs after the copy but before the manager exists, so the manager only ever
			// sees the edited files.
			if(edit != null) edit(Folder);
			Environment.CurrentDirectory = Folder;
			// Every fault flag and the open-session flag are cleared, so a fault or open session
			// left by an earlier test cannot carry over.
			comPort.StageBump = comPort.CapLimit = comPort.FullStop = comPort.Silent = comPort.SessionOpen = false;
			// Firmware memory is replaced with 100 zeroed words for each test.
			comPort.Memory = new ushort[100];
			hardwareManager hm = new hardwareManager();
			hm.fileMgr = new fileManager(Folder);
			hm.container = new containerManager("containers.xml");
			return hm;
		}

		/// <summary>
		/// Fails the test at once, with the manager's error text, if initialization does not
		/// succeed.
		/// </summary>
		public static hardwareManager Start(Action<string> edit = null)
		{
			hardwareManager hm = Create(edit);
			string errormsg;
			Assert.True(hm.Initialize(out errormsg), errormsg);
			return hm;
		}

		public static string Read(string name)
		{
			return System.IO.File.ReadAllText(Path.Combine(Folder, name));
		}

		public static void Edit(string name, string from, string to)
		{
			string path = Path.Combine(Folder, name);
			System.IO.File.WriteAllText(path, System.IO.File.ReadAllText(path).Replace(from, to));
		}

		/// <summary>
		/// The message template comes from the logger of a new fileManager on the current folder,
		/// so tests can compare against exactly what the manager reports.
		/// </summary>
		public static string Msg(msgID id, params object[] args)
		{
			return String.Format(new fileManager(Folder).errorLogger.GetMessage(id), args);
		}

		// the instrument of that stand-in type the manager loaded
		public static T Device<T>(hardwareManager hm) where T : Instrument
		{
			// Reads the manager's private instruments array and returns the first entry of type T,
			// or null when no instrument of that type was loaded.
			foreach(Instrument i in (Instrument[])typeof(hardwareManager).GetField("instruments", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hm))
				if(i is T) return (T)i;
			return null;
		}

		public static void WaitUntil(Func<bool> condition)
		{
			// Polls up to 500 times at 20 ms, about 10 seconds, then asserts once more, so a
			// timeout fails the test.
			for(int i = 0; i < 500 && !condition(); i++) Thread.Sleep(20);
			Assert.True(condition());
		}

		public static void WaitForThreads(hardwareManager hm)
		{
			WaitUntil(() => !hm.ThreadRunning());
		}

		// removes one instrument type from hardwareload.xml
		public static void Unload(string typeName)
		{
			// Only an exact match of this element text is removed; the edit runs before startup,
			// so the manager never loads that type.
			Edit("hardwareload.xml", "<assemblyTypeName><assemblyName>HardwareManager</assemblyName><typeName>Hardware." + typeName + "</typeName></assemblyTypeName>", "");
		}
	}
}
