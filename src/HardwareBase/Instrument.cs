using System;
using CommonTypesParms;
using FileManager;
using JH.CommBase;

namespace HardwareBase
{
	/// <summary>
	/// Values sent to and read back from an instrument. Fields, since callers pass them as out
	/// arguments.
	/// </summary>
	public class HardwareParameters
	{
		public object O = null;
		public int Objective = 0;
		public int OnOff = 0;
		public float PositionX = 0f;
		public float PositionY = 0f;
		public float PositionZ = 0f;
		public int Power = 0;
		public int StatusX = 0;
		public int StatusY = 0;
		public bool boolValue = false;
		public int intValue1 = 0;
		public int intValue2 = 0;
		public float singleValue1 = 0f;
		public float singleValue2 = 0f;
		public string stringValue = "";
		public stageMoveType typeMove = stageMoveType.absolute;
	}

	/// <summary>
	/// Root of hardwareoperations.xml: the firmware command strings of each hardware type.
	/// </summary>
	public class HardwareOperations
	{
		public HardwareCommand[] Commands;
	}

	public class HardwareCommand
	{
		public int HardwareType;
		public int CommandID;
		public string[] Commandstrings;
	}

	/// <summary>
	/// One instrument driven by the hardware manager. The instruments derive from it and
	/// override what they answer.
	/// </summary>
	public class Instrument
	{
		public hardwareType Type;
		public hardwareState CurrentState = hardwareState.STATE_UNKNOWN;
		public hardwareCriticalState CriticalState = hardwareCriticalState.Normal;
		public int ID = 0;
		public bool OwnComPort = false;
		public string LastMessageString = "";
		public comPort firmwareComm = null;
		public fileManager files = null;
		public instrumentDelegate commandEndMethod = null;
		public statusDelegate statuscallbackMethod = null;
		public actionDelegate actioncallbackMethod = null;
		protected comPort.enmCOMMode mode = comPort.enmCOMMode.textMode;

		public Instrument()
		{
		}

		public virtual bool Initialize()
		{
			CurrentState = hardwareState.Ready;
			return true;
		}

		public virtual bool Shutdown()
		{
			return true;
		}

		public virtual bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters parmsIn, out HardwareParameters parms)
		{
			parms = parmsIn;
			return false;
		}

		public virtual void KillCommandThread()
		{
			CurrentState = hardwareState.Ready;
		}

		public virtual void ResetSpecialFlags()
		{
		}

		public virtual bool GetConfigParameters()
		{
			return true;
		}
	}
}
