// STAND-IN for the light path selector (a device on the microscope).
using System;
using CommonTypesParms;
using HardwareBase;

namespace Hardware
{
	public class LightPath : Device
	{
		public LightPathSelection port = LightPathSelection.unknown;

		public LightPath() : base(hardwareType.btLightPath)
		{
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			if(command != hardwareCommands.stagemoveto) return false;
			// The selection is stored as given; no path is switched.
			if(action == hardwareAction.write) port = (LightPathSelection)p.O;
			else p.O = port;
			return true;
		}
	}
}
