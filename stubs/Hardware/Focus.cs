// STAND-IN for the focus drive (Z, a device on the microscope). Positions in microns; moves are
// done at once.
using System;
using CommonTypesParms;
using HardwareBase;

namespace Hardware
{
	public class Focus : Device
	{
		public float z;
		public float[] saved = new float[4];
		public float minZ = 0f, maxZ = 10000f;
		public float backOffZ = 200f;
		public float uvOffsetZ = 15f;
		public float displayOffset = 0f;
		public float[] depthOfFocus = { 5f, 3f, 1.5f, 1f, 0.8f, 20f, 10f };
		public float[] afParams = { 100f, 2f };
		public bool magnifier;

		public Focus() : base(hardwareType.btFocus)
		{
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			// In this stub writes set z to any value, with nothing holding it between minZ and
			// maxZ; going past them shows only in the stagestatus flags.
			if(action == hardwareAction.write)
			{
				switch(command)
				{
					case hardwareCommands.stageMoveHome:
						z = 0;
						return Done();
					case hardwareCommands.stageMoveHomeEx:
					case hardwareCommands.bkmoveto:
					case hardwareCommands.stagerunexpressmoveto:
						z = p.PositionZ;
						return Done();
					case hardwareCommands.focusparfocalZD:
						z -= p.Power * backOffZ;
						return Done();
					case hardwareCommands.zuvfocusoffset:
						z += p.Power * uvOffsetZ;
						return Done();
					case hardwareCommands.cutboundaries:
						z = p.PositionZ;
						if(statuscallbackMethod != null) statuscallbackMethod(hardwareType.btFocus, hardwareState.Ready);
						return true;
					case hardwareCommands.focusautofocus:
						// no image to judge: the focus found is where it stands
						p.singleValue1 = z;
						return Done();
					case hardwareCommands.newStart:
						z -= afParams[0] / 2;
						p.PositionZ = z;
						return Done();
					case hardwareCommands.savedPos:
						z = p.PositionZ = saved[p.intValue1];
						return Done();
					case hardwareCommands.changeMagnifier:
						magnifier = p.boolValue;
						return true;
				}
			}
			else if(action == hardwareAction.read)
			{
				switch(command)
				{
					case hardwareCommands.stagemoveto:
						p.PositionZ = z;
						p.singleValue1 = displayOffset;
						return true;
					case hardwareCommands.stagegetpositionex:
						p.PositionZ = backOffZ;
						return true;
					case hardwareCommands.focusLimits:
						p.PositionZ = minZ;
						p.singleValue1 = maxZ;
						return true;
					case hardwareCommands.getZDepthOfFocus:
						p.O = depthOfFocus;
						return true;
					case hardwareCommands.getAFParams:
						p.O = afParams;
						return true;
					case hardwareCommands.stagestatus:
						stagefocusStatus status = new stagefocusStatus();
						status.toplimitZ = z > maxZ;
						status.botlimitZ = z < minZ;
						p.O = status;
						return true;
					case hardwareCommands.savedPos:
						p.PositionZ = saved[p.intValue1];
						return true;
				}
			}
			else
			{
				switch(command)
				{
					case hardwareCommands.stagemoveto:
						z = p.singleValue1;
						return true;
					case hardwareCommands.savedPos:
						saved[p.intValue1] = (p.singleValue1 == -1f ? z : p.singleValue1);
						return true;
				}
			}
			return false;
		}
	}
}
