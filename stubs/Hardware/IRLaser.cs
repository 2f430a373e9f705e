// STAND-IN for the IR capture laser (a device on the microscope).
using System;
using CommonTypesParms;
using HardwareBase;

namespace Hardware
{
	public class IRLaser : UVLaser
	{
		public int bias, duration;
		public float spotSize;
		public IRLaserSettings settings;
		public int pulses;

		public IRLaser() : base(hardwareType.btIRlaser)
		{
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			switch(command)
			{
				// Here a pulse only counts up pulses; no laser fires.
				case hardwareCommands.irlaserpulse:
					pulses++;
					return Done();
				case hardwareCommands.setirlaserpwr:
				case hardwareCommands.setIRSpotParameters:
					settings = (IRLaserSettings)p.O;
					power = p.Power;
					spotSize = p.singleValue1;
					bias = p.intValue1;
					duration = p.intValue2;
					return Done();
				case hardwareCommands.getIRLaserInfo:
					p.Power = power;
					p.intValue1 = bias;
					p.intValue2 = duration;
					return true;
				case hardwareCommands.laserON:
				case hardwareCommands.laserstatus:
				case hardwareCommands.bypassinterlock:
					return base.Execute(action, command, p, out parms);
			}
			return false;
		}
	}
}
