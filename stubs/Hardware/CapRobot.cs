// STAND-IN for the cap robot (a device on the microscope): a fork on a Z drive that picks up
// and drops cap containers. Moves are done at once; retracting lifts the fork to the top.
using System;
using CommonTypesParms;
using HardwareBase;

namespace Hardware
{
	public class CapRobot : Device
	{
		public float z;
		public crPosition position = crPosition.unknown;
		// height of each named position, indexed by crPosition
		public float[] heights = { 0f, 0f, 10000f, 10000f, 5000f, 1000f };
		public float forkOffsetX = 20000f, forkOffsetY = 1500f, forkLengthX = 8000f;
		public bool holding;
		public bool weightOn;
		public int capWeight;

		public CapRobot() : base(hardwareType.btCapRobot)
		{
		}

		private void MoveTo(crPosition pos)
		{
			position = (pos == crPosition.retract ? crPosition.top : pos);
			z = heights[(int)pos];
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			if(action == hardwareAction.write)
			{
				switch(command)
				{
					case hardwareCommands.caprobotpickupcontainer:
					case hardwareCommands.caprobotdropcontainer:
						holding = (command == hardwareCommands.caprobotpickupcontainer);
						weightOn = p.boolValue;
						capWeight = p.intValue1;
						MoveTo(crPosition.top);
						return Done();
					case hardwareCommands.bkmoveto:
						z = p.PositionZ;
						position = (crPosition)Math.Max(0, Array.IndexOf(heights, z, 1));
						return Done();
					case hardwareCommands.caprobotgotopos:
						MoveTo((crPosition)p.intValue1);
						return Done();
					case hardwareCommands.stageMoveHome:
						MoveTo(crPosition.home);
						return Done();
				}
			}
			else if(action == hardwareAction.read)
			{
				switch(command)
				{
					case hardwareCommands.caprobotposition:
						p.PositionZ = z;
						p.intValue1 = (int)position;
						return true;
					case hardwareCommands.stagestatus:
						p.intValue1 = 1;
						p.intValue2 = (holding ? 1 : 0);
						return true;
					case hardwareCommands.stagegetpixeloffset:
						p.PositionX = forkOffsetX;
						p.PositionY = forkOffsetY;
						p.singleValue1 = forkLengthX;
						return true;
				}
			}
			return false;
		}
	}
}
