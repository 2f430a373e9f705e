// STAND-IN for the trackball (a device on the microscope) that drives the stage by hand while
// it is on. It reports the stage's position.
using System;
using CommonTypesParms;
using HardwareBase;

namespace Hardware
{
	public class Trackball : Device
	{
		public bool on;
		public float parX, parY, micronsPerStep;
		public int maxStepX, maxStepY;
		public float minStepX, minStepY;

		public Trackball() : base(hardwareType.btTrackball)
		{
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			if(action == hardwareAction.callback && command == hardwareCommands.trackballON)
			{
				parX = p.PositionX; parY = p.PositionY;
				micronsPerStep = p.singleValue1;
				return true;
			}
			if(action == hardwareAction.write && command == hardwareCommands.trackballback)
			{
				on = (p.OnOff == 1);
				maxStepX = p.intValue1; maxStepY = p.intValue2;
				minStepX = p.singleValue1; minStepY = p.singleValue2;
				return true;
			}
			if(action == hardwareAction.read && command == hardwareCommands.trackballmove)
			{
				p.PositionX = Stage.Current.x;
				p.PositionY = Stage.Current.y;
				return true;
			}
			return false;
		}
	}
}
