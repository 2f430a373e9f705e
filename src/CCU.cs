/*
 * Drives a CCU firmware unit over a text-mode serial link through the inherited firmwareComm
 * object. Initialize must run first: it reads command strings for this hardware type from
 * hardwareoperations.xml into two arrays and sends the initialization strings. Execute then maps a
 * read, write or execute action plus a command onto private helpers. Each helper builds its text
 * command from the execution-string array, sends it, and parses the reply. Memory helpers move a
 * fixed set of fourteen values between an int array and numbered firmware memory slots, each sent
 * as a five-digit number.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ContainerManager;
using HardwareBase;
using CommonTypesParms;
using FileManager;
using JH.CommBase;

namespace HardwareManager
{
	/// <summary>
	/// Summary description for CCU.
	/// </summary>
	public class CCU : HardwareBase.Instrument, ICloneable
	{
		#region private members

		/// <summary>
		/// Indexed by ccuExeCommandIndex, so the strings loaded from XML must come in that enum's
		/// order: Reset, Version, Query, Terminate, SystemStatus, MemoryStore, MemoryGet.
		/// </summary>
		private string[] ccuExecutionCommands = new string[7];
		/// <summary>
		/// Holds at most five initialization strings; more than five across all command-ID-0
		/// entries would raise IndexOutOfRangeException during loading.
		/// </summary>
		private string[] initializeCommands = new string[5];
		/// <summary>
		/// Equals the number of fwmemLocation slots and sets the length of the value arrays
		/// exchanged with the firmware memory.
		/// </summary>
		private int memUsed = 14;

		#endregion

		#region enums

		private enum ccuExeCommandIndex
		{
			Reset,
			Version,
			Query,
			Terminate,
			SystemStatus,
			MemoryStore,
			MemoryGet
		}

		/// <summary>
		/// Each value becomes the two-digit address in memory commands, e.g. StageX is sent as
		/// "07".
		/// </summary>
		private	enum fwmemLocation
		{
			ObjP1 = 1,
			ObjP2 = 2,
			ObjP3 = 3,
			ObjP4 = 4,
			ObjP5 = 5,
			ObjP6 = 6,
			StageX = 7,
			StageY = 8,
			CapRobotX = 9,
			CapRobotY = 10,
			CapRobotL = 11,
			CRPosTop = 12,
			CRPosMid = 13,
			CRPosBot = 14
		}

		#endregion
		
		#region Constructor / Destructor
		public CCU()
		{
		}
		#endregion
		#region public methods
		public override bool Initialize()
		{
			bool success = true;
			string file = "hardwareoperations.xml";

			HardwareOperations hardoptions;
			FileStream fs = null;

			try
			{
				fs = new FileStream(file, FileMode.Open, FileAccess.Read);
				XmlSerializer serializer = new XmlSerializer(typeof(HardwareOperations));
				hardoptions = (HardwareOperations)serializer.Deserialize(fs);
				fs.Close();
			}
			catch (Exception e)
			{
				if (fs!=null)
					fs.Close();
				throw e;
			}

			// retrieve the information from the bc hardware options
			int numInit = 0;
			int numExecute = 0;
			int n = 0;
			int i;

			// Only entries whose HardwareType is HARD_CCU are used. ID 0 strings are appended
			// across entries. ID 4 restarts at index 0 each time, so a later ID-4 entry overwrites
			// an earlier one.
			for (i = 0; i < hardoptions.Commands.Length; i++)
			{
				if (hardoptions.Commands[i].HardwareType == (int)CommonTypesParms.hardwareType.HARD_CCU)
				{
					numExecute = 0;
					switch (hardoptions.Commands[i].CommandID)
					{
						case 0:
							for (n = 0; n < hardoptions.Commands[i].Commandstrings.Length; n++)
							{
								initializeCommands[numInit++] = hardoptions.Commands[i].Commandstrings[n];
							}
							break;
						case 4:
							for (n = 0; n < hardoptions.Commands[i].Commandstrings.Length; n++)
							{
								ccuExecutionCommands[numExecute++] = hardoptions.Commands[i].Commandstrings[n];
							}
							break;
					}
				}
			}

			this.Type = CommonTypesParms.hardwareType.HARD_CCU;
			this.CurrentState = CommonTypesParms.hardwareState.STATE_UNKNOWN;
			mode = comPort.enmCOMMode.textMode;
			string scmd = null;

			try
			{
				// Each initialization string expects a reply; an empty reply is logged and marks
				// failure, but the loop goes on to the remaining strings.
				for (i = 0; i < numInit; i++)
				{
					firmwareComm.SendCommand(initializeCommands[i],comPort.enmCOMMode.textMode,true,ref scmd);
					if (scmd.Length == 0)
					{
						string slog = firmwareComm.log.GetLogMessage(FileManager.msgID.FW_CMD_FAILED_NO_RESPONSE);
						string myErr = string.Format(slog,"firmware initialization");
						firmwareComm.log.WriteToLog(myErr);
						success = false;
					}
				}
			}
			catch (Exception myErr)
			{
				string slog = firmwareComm.log.GetLogMessage(FileManager.msgID.FW_CMD_FAILED);
				string myError = string.Format(slog,"firmware initialization",myErr.Message);
				firmwareComm.log.WriteToLog(myError);
				this.CurrentState = CommonTypesParms.hardwareState.STATE_ERROR;
				success = false;
			}

			return success;
 
		}

		public override bool Shutdown()
		{
			TerminateSession();

			return true;
		}

		public override bool Execute(CommonTypesParms.hardwareAction action,
			CommonTypesParms.hardwareCommands command,
			HardwareParameters parmsIn,
			out HardwareParameters parms)
		{

			bool success = true;

			// create return object for hardware paramters.  Must return
			// an object, with a non-null value or an exception will be thrown.
			// return a bool (lots of requests from the MM) that indicates
			// success value in the blValue field 
			HardwareParameters parmsOut = new HardwareParameters();
			// The out parameter is assigned before any work, so callers get a non-null object even
			// when an exception is rethrown below.
			parms = parmsOut;

			mode = comPort.enmCOMMode.textMode;

			// Action and command pairs not matched below do nothing and return true with empty
			// parameters.
			try
			{
				if (action == CommonTypesParms.hardwareAction.ACTION_WRITE)
				{
					switch(command)
					{
						case hardwareCommands.CMD_CCU_RESET:
							ResetFirmware();
							break;
						case hardwareCommands.CMD_COMMAND_TERMINATE:
							TerminateSession();
							break;
					}
				}
				else if (action == CommonTypesParms.hardwareAction.ACTION_READ)
				{
					int[] memvaluePtr;
					switch(command)
					{
						case hardwareCommands.CMD_CCU_GETVERSION:
							success = GetFirmwareVersion(out parmsOut.stringValue);
							break;
						case hardwareCommands.CMD_CCU_QUERY:
							success = GetFirmwareStatus(out parmsOut.stringValue);
							break;
						case hardwareCommands.CMD_CCU_GETSYSTEMSTATUS:
							success = GetFirmwareSystemStatus(out parmsOut.stringValue);
							break;
						// A read of MEMSTORE returns all fourteen slot values as an int array in
						// O. The array is set only when every slot was read successfully.
						case hardwareCommands.CMD_CCU_MEMSTORE:
							success = GetFirmwareMemory(out memvaluePtr);
							if (success)
								parmsOut.O = memvaluePtr;
							break;
					}
				}
				else if (action == CommonTypesParms.hardwareAction.ACTION_EXECUTE)
				{
					switch(command)
					{
						case hardwareCommands.CMD_CCU_MEMSTORE:
							if (parmsIn != null)
								success = StoreFirmwareMemory((int[])parmsIn.O);
							break;
					}
				}
			}
			catch (Exception myException)
			{
				// log the exception
				string slog = firmwareComm.log.GetLogMessage(FileManager.msgID.EXCEPTION_EXECUTING_HARDWARE);
				firmwareComm.log.WriteToLog(string.Format(slog,"Fluorescence",action,command));

				// pass it along to the MM
				parms = parmsOut;
				throw myException;
			}

			// pass it along to the MM
			parms = parmsOut;
			return success;
	
		}

		public object Clone()
		{
			return null;
		}
		#endregion

		#region private methods
		/// <summary>
		/// getresponse is passed as SendCommand's third argument. The reply string stays empty
		/// unless SendCommand fills it.
		/// </summary>
		private string SendCCUcommand(ccuExeCommandIndex cmd, bool getresponse)
		{
			// send a command
			string fwresponse = "";
			string command = ccuExecutionCommands[(int)cmd];
			if (getresponse)
			{
				firmwareComm.SendCommand(command,comPort.enmCOMMode.textMode,true,ref fwresponse);
			}
			else
			{
				firmwareComm.SendCommand(command,comPort.enmCOMMode.textMode,false,ref fwresponse);
			}
			return fwresponse;	
		}
		private bool GetFirmwareVersion(out string fwVersion)
		{
			// send the CCU version command
			bool success = false;
			fwVersion = "";
			string fwresponse = SendCCUcommand(ccuExeCommandIndex.Version,true);

			// parse for the version
			int vl = fwresponse.IndexOf("\\");
			if (vl >= 0)
			{
				fwVersion = fwresponse.Substring(vl + 2, fwresponse.Length - vl - 5);
				success = true;
			}
	
			return success;
		}
		private bool GetFirmwareStatus(out string fwStatus)
		{

			// send the CCU query command
			bool success = false;
			fwStatus = "";
			string fwresponse = SendCCUcommand(ccuExeCommandIndex.Query,true);

			// parse for the status
			int vl = fwresponse.IndexOf("\\");
			if (vl >= 0)
			{
				fwStatus = fwresponse.Substring(vl + 2, fwresponse.Length - vl - 5);
				success = true;
			}
	
			return success;
		}
		private bool GetFirmwareSystemStatus(out string fwSystemStatus)
		{
			// send the CCU system status command
			bool success = false;
			fwSystemStatus = "";
			// Any non-empty reply counts as success, even if no status can be parsed from it.
			string fwresponse = SendCCUcommand(ccuExeCommandIndex.SystemStatus,true);
			if (fwresponse.Length > 0)
				success = true;

			// parse for the system status
			int vl = fwresponse.IndexOf("\\");
			// Takes three characters starting two past the backslash, but only when the reply
			// extends more than five characters beyond it.
			if (vl >= 0 && fwresponse.Length > vl + 5)
			{
				fwSystemStatus = fwresponse.Substring(vl + 2, 3);
				success = true;
			}
	
			return success;
		}

		/// <summary>
		/// The reply is ignored, so this and TerminateSession always report true unless SendCommand
		/// throws.
		/// </summary>
		private bool ResetFirmware()
		{
			SendCCUcommand(ccuExeCommandIndex.Reset,true);
			return true;
	
		}

		private bool TerminateSession()
		{
			SendCCUcommand(ccuExeCommandIndex.Terminate,true);
			return true;
		}

		/// <summary>
		/// Arrays shorter than memUsed are rejected with no command sent. Otherwise every write is
		/// attempted, and success stays true only if all of them succeed.
		/// </summary>
		private bool StoreFirmwareMemory(int[] memvalues)
		{
			// store the memory values
			bool success = false;
			if (memvalues.Length >= memUsed)
			{
				// Each value is narrowed to short and sent through the Int16 overload, so -5 is
				// written as 65531.
				success = SaveFirmwareMemory((int)fwmemLocation.ObjP1,(short)memvalues[0]);
				success = (SaveFirmwareMemory((int)fwmemLocation.ObjP2,(short)memvalues[1]))?success:false;
				success = (SaveFirmwareMemory((int)fwmemLocation.ObjP3,(short)memvalues[2]))?success:false;
				success = (SaveFirmwareMemory((int)fwmemLocation.ObjP4,(short)memvalues[3]))?success:false;
				success = (SaveFirmwareMemory((int)fwmemLocation.ObjP5,(short)memvalues[4]))?success:false;
				success = (SaveFirmwareMemory((int)fwmemLocation.ObjP6,(short)memvalues[5]))?success:false;
				success = (SaveFirmwareMemory((int)fwmemLocation.StageX,(short)memvalues[6]))?success:false;
				success = (SaveFirmwareMemory((int)fwmemLocation.StageY,(short)memvalues[7]))?success:false;
				// Slots 8, 11, 12 and 13 keep the magnitude of a negative value: -300 is written
				// as 300. A zero is skipped without error.
				if (memvalues[8] < 0)
					success = (SaveFirmwareMemory((int)fwmemLocation.CapRobotX,(ushort)(-memvalues[8])))?success:false;
				success = (SaveFirmwareMemory((int)fwmemLocation.CapRobotY,(short)memvalues[9]))?success:false;
				success = (SaveFirmwareMemory((int)fwmemLocation.CapRobotL,(short)memvalues[10]))?success:false;
				if (memvalues[11] < 0)
					success = (SaveFirmwareMemory((int)fwmemLocation.CRPosTop,(ushort)(-memvalues[11])))?success:false;
				if (memvalues[12] < 0)
					success = (SaveFirmwareMemory((int)fwmemLocation.CRPosMid,(ushort)(-memvalues[12])))?success:false;
				if (memvalues[13] < 0)
					success = (SaveFirmwareMemory((int)fwmemLocation.CRPosBot,(ushort)(-memvalues[13])))?success:false;
				// A positive value in any of those four slots is never written and makes the whole
				// store report failure, after the other slots have already been written.
				if (memvalues[8] > 0 || memvalues[11] > 0 || memvalues[12] > 0 || memvalues[13] > 0)
					success = false;
			}

			return success;	
		}

		/// <summary>
		/// Every slot is read even after a failure; the result is true only if all fourteen reads
		/// succeed.
		/// </summary>
		private bool GetFirmwareMemory(out int[] memvalues)
		{
			// receive the memory values
			bool success = false;
			memvalues = new int[memUsed];
			short bvl = 0;
			ushort wvl= 0;
			success = GetFirmwareMemory((int)fwmemLocation.ObjP1, out bvl);
			memvalues[0] = bvl;
			success = (GetFirmwareMemory((int)fwmemLocation.ObjP2, out bvl))?success:false;
			memvalues[1] = bvl;
			success = (GetFirmwareMemory((int)fwmemLocation.ObjP3, out bvl))?success:false;
			memvalues[2] = bvl;
			success = (GetFirmwareMemory((int)fwmemLocation.ObjP4, out bvl))?success:false;
			memvalues[3] = bvl;
			success = (GetFirmwareMemory((int)fwmemLocation.ObjP5, out bvl))?success:false;
			memvalues[4] = bvl;
			success = (GetFirmwareMemory((int)fwmemLocation.ObjP6, out bvl))?success:false;
			memvalues[5] = bvl;
			success = (GetFirmwareMemory((int)fwmemLocation.StageX, out bvl))?success:false;
			memvalues[6] = bvl;
			success = (GetFirmwareMemory((int)fwmemLocation.StageY, out bvl))?success:false;
			memvalues[7] = bvl;
			// These four slots are read unsigned and negated, undoing StoreFirmwareMemory: a
			// stored 300 comes back as -300.
			success = (GetFirmwareMemory((int)fwmemLocation.CapRobotX, out wvl))?success:false;
			memvalues[8] = -(int)wvl;
			success = (GetFirmwareMemory((int)fwmemLocation.CapRobotY, out bvl))?success:false;
			memvalues[9] = bvl;
			success = (GetFirmwareMemory((int)fwmemLocation.CapRobotL, out bvl))?success:false;
			memvalues[10] = bvl;
			success = (GetFirmwareMemory((int)fwmemLocation.CRPosTop, out wvl))?success:false;
			memvalues[11] = -(int)wvl;
			success = (GetFirmwareMemory((int)fwmemLocation.CRPosMid, out wvl))?success:false;
			memvalues[12] = -(int)wvl;
			success = (GetFirmwareMemory((int)fwmemLocation.CRPosBot, out wvl))?success:false;
			memvalues[13] = -(int)wvl;

			return success;	
		}


		/// <summary>
		/// ///////////////////////////////////////////////////////////////////
		///                 Primary Interface Routines                      ////
		/// ///////////////////////////////////////////////////////////////////
		/// </summary>
		private bool SaveFirmwareMemory(int memloc, int memvalue)
		{
			// low word is first
			bool success = false;
			ushort highword;

			ushort loword = (ushort)(memvalue & 0x0ffff);
			highword = (ushort)(memvalue >> 16 & 0x0ffff);
			success = SaveFirmwareMemory(memloc, loword);
			success = (SaveFirmwareMemory(memloc + 1, highword))?success:false;
		
			return success;
		}

		private bool GetFirmwareMemory(int memloc, out int memvalue)
		{
			// low word is first
			bool success = false;
			ushort highword;
			ushort loword;
			memvalue = 0;
		
			success = GetFirmwareMemory(memloc,  out loword);
			// Both words are always read; the combined value is built only if both reads succeed,
			// otherwise it stays 0.
			success = (GetFirmwareMemory(memloc + 1, out highword))?success:false;
			if (success)
			{
				// The high word is shifted up 16 bits and the low word is ORed in, reversing the
				// split done in SaveFirmwareMemory(int, int).
				memvalue = (int)highword;
				memvalue = (memvalue << 16) | loword;
			}

			return success;
		}

		private	bool SaveFirmwareMemory(int memloc, Int16 memvalue)
		{
			// The cast keeps the bit pattern, so negative shorts are sent as their unsigned
			// equivalent: -1 becomes 65535.
			return SaveFirmwareMemory(memloc, (ushort)memvalue);
		}

		private	bool GetFirmwareMemory(int memloc, out Int16 memvalue)
		{
			bool success = false;
			ushort uvl = 0;
			success = GetFirmwareMemory(memloc, out uvl);
			// The cast back to Int16 restores the sign from the unsigned reply, e.g. 65531 becomes
			// -5.
			memvalue = (Int16)uvl;
			return success;
		}

		private bool SaveFirmwareMemory(int memloc, ushort memvalue)
		{
			// send the command
			bool success = false;
			// The command is the MemoryStore prefix, a two-digit slot and a zero-padded five-digit
			// value. Slot 7 with value 123 gives prefix + "07" + "00123".
			string scmd = ccuExecutionCommands[(int)ccuExeCommandIndex.MemoryStore] + memloc.ToString("00") + memvalue.ToString("00000");
			string fwresponse = null;
			firmwareComm.SendCommand(scmd,comPort.enmCOMMode.textMode,true,ref fwresponse);
			// Success means the reply contains the MemoryStore prefix followed by "ok" anywhere in
			// it.
			if (fwresponse.IndexOf(ccuExecutionCommands[(int)ccuExeCommandIndex.MemoryStore] + "ok") >= 0)
				success = true;
		
			return success;
		}

		private bool GetFirmwareMemory(int memloc, out ushort memvalue)
		{
			// send the command
			bool success = false;
			memvalue = 0;
			string scmd = ccuExecutionCommands[(int)ccuExeCommandIndex.MemoryGet] + memloc.ToString("00");
			string fwresponse = null;
			firmwareComm.SendCommand(scmd,comPort.enmCOMMode.textMode,true,ref fwresponse);
			// The value is read as five characters starting two past where the MemoryGet prefix
			// appears in the reply. The reply must run more than seven characters past that point.
			int kLoc = fwresponse.IndexOf(ccuExecutionCommands[(int)ccuExeCommandIndex.MemoryGet]);
			if (kLoc >= 0)
			{
				if (fwresponse.Length > kLoc + 7)
				{
					// Convert.ToUInt16 throws on non-numeric text or values above 65535; that
					// exception propagates out of this method to the caller.
					memvalue = Convert.ToUInt16(fwresponse.Substring(kLoc + 2,5));
					success = true;
				}
			}

			return success;
		}
		#endregion

	}
}
