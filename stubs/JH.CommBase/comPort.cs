// STAND-IN: replaces the serial-port library JH.CommBase (not to be had) and the control unit
// (CCU) firmware at the far end of the line. Only the members the hardware manager calls are
// here. One port ("2") answers; the firmware keeps 16-bit memory words, a version and three
// status flags, and answers in the forms the CCU class parses. A test may set the flags or
// silence the firmware through the static fields.
using System;
using FileManager;

namespace JH.CommBase
{
	public class comPort
	{
		public enum enmCOMMode
		{
			textMode,
			SYNC
		}

		public class PortStatus
		{
			public bool available;
		}

		// the firmware at the far end of the line
		private const string AnsweringPort = "2";
		public static string Version = "2.10";
		public static bool StageBump = false;
		public static bool CapLimit = false;
		public static bool FullStop = false;
		public static bool Silent = false;
		public static bool SessionOpen = false;
		public static ushort[] Memory = new ushort[100];

		public errorLog log = null;
		private bool isOpen = false;
		private string portName;

		public comPort(int baudRate, string port, bool simComm, string checksum, int s364, int sCCU)
		{
			portName = port;
		}

		public bool IsOpen
		{
			get { return isOpen; }
		}

		public static bool IsPortAvailable(string port, ref PortStatus ps)
		{
			ps.available = (port == AnsweringPort);
			return ps.available;
		}

		public void Init(string port, enmCOMMode mode)
		{
			if(port != AnsweringPort) throw new System.IO.IOException("port " + port + " does not exist");
			portName = port;
			isOpen = true;
		}

		public void Close()
		{
			isOpen = false;
		}

		public void SendCommand(string cmd, enmCOMMode mode, bool getresponse, ref string response)
		{
			if(!isOpen) throw new InvalidOperationException("port " + portName + " is not open");
			string reply = Silent ? "" : Firmware(cmd);
			response = getresponse ? reply : "";
		}

		private static string Firmware(string cmd)
		{
			const string trailer = "\r\n>";
			string code = cmd.Length >= 2 ? cmd.Substring(0, 2) : cmd;
			switch(code)
			{
				case "OP":
					SessionOpen = true;
					return "OP\\ ok" + trailer;
				case "TE":
					SessionOpen = false;
					return "TE\\ ok" + trailer;
				case "RS":
					StageBump = CapLimit = FullStop = false;
					return "RS\\ ok" + trailer;
				case "VR":
					return "VR\\ " + Version + trailer;
				case "QU":
					return "QU\\ " + (SessionOpen ? "open" : "closed") + trailer;
				case "SS":
					return "SS\\ " + (StageBump ? "B" : "-") + (CapLimit ? "L" : "-") + (FullStop ? "F" : "-") + trailer;
				case "MS":
					if(cmd.Length != 9) break;
					Memory[int.Parse(cmd.Substring(2, 2))] = ushort.Parse(cmd.Substring(4, 5));
					return "MSok" + trailer;
				case "MG":
					if(cmd.Length != 4) break;
					return "MG" + Memory[int.Parse(cmd.Substring(2, 2))].ToString("00000") + trailer;
			}
			return "?" + trailer;
		}
	}
}
