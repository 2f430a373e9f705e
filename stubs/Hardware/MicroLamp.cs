// STAND-IN for the microscope lamp (a device on the microscope) with its diffuser. The
// brightness multipliers are the lamp's light through each diffuser position and objective.
using System;
using CommonTypesParms;
using HardwareBase;

namespace Hardware
{
	public class MicroLamp : Device
	{
		public int on;
		public int power = 50;
		public int diffuser = (int)diffPosition.visable;
		// indexed by diffPosition
		public float[] diffuserLight = { 1f, 0.6f, 0.2f };
		// indexed by brightnessID: light needed by each objective, relative to 10x
		public float[] objectiveLight = { 1f, 1.5f, 2.5f, 3.5f, 5f, 0.5f, 0.7f, 1.25f };

		public MicroLamp() : base(hardwareType.btMicroLamp)
		{
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			if(action == hardwareAction.write)
			{
				switch(command)
				{
					case hardwareCommands.setlamponoff:
						on = p.OnOff;
						return Done();
					case hardwareCommands.setpowerturret:
						power = p.Power;
						return Done();
					case hardwareCommands.microscopediffuserPosition:
						diffuser = p.intValue1;
						return Done();
					case hardwareCommands.setlampturretancomult:
						diffuser = p.intValue1;
						p.singleValue1 = 1f / diffuserLight[diffuser];
						return Done();
				}
			}
			else if(action == hardwareAction.read)
			{
				switch(command)
				{
					case hardwareCommands.setpowerturret:
						p.Power = power;
						p.OnOff = on;
						p.intValue1 = diffuser;
						return true;
					case hardwareCommands.commsLampBrightness:
						p.singleValue1 = objectiveLight[p.intValue2] / objectiveLight[p.intValue1];
						return true;
				}
			}
			return false;
		}
	}
}
