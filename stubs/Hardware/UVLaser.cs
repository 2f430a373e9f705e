// STAND-IN for the UV cutting laser (a device on the microscope). A test may tilt the tower or
// put a cap weight on through the fields.
using System;
using CommonTypesParms;
using HardwareBase;

namespace Hardware
{
	public class UVLaser : Device
	{
		public int power;
		public bool on;
		public bool everOn;
		public bool swBypass;
		public bool hwBypass;
		public bool cutting;
		public static bool towerTilted;
		public static bool capweightFound;

		public UVLaser() : base(hardwareType.btLaser)
		{
		}

		protected UVLaser(hardwareType type) : base(type)
		{
		}

		public override bool Initialize()
		{
			towerTilted = capweightFound = false;
			return base.Initialize();
		}

		protected laserStatus Status(bool capline)
		{
			laserStatus status = new laserStatus();
			status.goodread = true;
			status.laserOn = on;
			status.capInView = capline;
			status.capweightFound = capweightFound;
			status.bypassInterlock = hwBypass;
			status.swInterlockBypass = swBypass;
			status.towerTilted = towerTilted;
			return status;
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			if(action == hardwareAction.write)
			{
				switch(command)
				{
					case hardwareCommands.setlaserpower:
						power = p.Power;
						return Done();
					case hardwareCommands.laserON:
						on = (p.OnOff == 1);
						return Done();
					case hardwareCommands.trackballUVOn:
						on = (p.OnOff == 1);
						p.boolValue = on && !everOn;
						everOn = everOn || on;
						return Done();
				}
			}
			else if(action == hardwareAction.read)
			{
				switch(command)
				{
					case hardwareCommands.setlaserpower:
						p.Power = power;
						p.OnOff = (on ? 1 : 0);
						p.boolValue = on;
						return true;
					case hardwareCommands.laserstatus:
						p.O = Status(p.boolValue);
						p.stringValue = (on ? "laser on" : "laser off");
						return true;
				}
			}
			else if(command == hardwareCommands.bypassinterlock)
			{
				swBypass = p.boolValue;
				return true;
			}
			return false;
		}

		public bool PreCutCommanding()
		{
			cutting = true;
			return true;
		}

		// true only after PreCutCommanding
		public bool PostCutCommanding()
		{
			bool wasCutting = cutting;
			cutting = false;
			return wasCutting;
		}
	}
}
