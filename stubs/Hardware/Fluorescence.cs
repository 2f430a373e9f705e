// STAND-IN for the fluorescence light source (a device on the microscope).
using System;
using CommonTypesParms;
using HardwareBase;

namespace Hardware
{
	public class Fluorescence : Device
	{
		public string version = "FL 1.4";
		public bool initialized;
		public fluorUnitStatus status = new fluorUnitStatus();
		public fluorGetValues values = new fluorGetValues();
		public int exposures;

		public Fluorescence() : base(hardwareType.btFluorescence)
		{
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			bool on = p.boolValue;
			if(action == hardwareAction.write)
			{
				switch(command)
				{
					case hardwareCommands.Initialize:
						initialized = true;
						break;
					case hardwareCommands.connectLamp:
						status.connected = on;
						break;
					// This stub only counts the exposure; nothing is lit and no time passes.
					case hardwareCommands.runTimedExposure:
						if(!status.lampOn)
						{
							p.stringValue = "lamp is off";
							return false;
						}
						exposures++;
						break;
					case hardwareCommands.clearFluorAlarm:
						status.alarm = false;
						break;
					case hardwareCommands.lockControlPanel:
						status.panelLocked = on;
						break;
					case hardwareCommands.turnLampOn:
						status.lampOn = on;
						break;
					case hardwareCommands.openShutter:
						status.shutterOpen = on;
						break;
					default:
						return false;
				}
				p.stringValue = "";
				return Done();
			}
			if(action == hardwareAction.callback)
			{
				switch(command)
				{
					case hardwareCommands.setIntensity:
						values.intensity = p.intValue1;
						return true;
					case hardwareCommands.setExpTimer:
						values.exposureTime = p.intValue1;
						return true;
					case hardwareCommands.runTimedExposure:
						values.timedExposure = on;
						return true;
				}
				return false;
			}
			switch(command)
			{
				case hardwareCommands.getVersion:
					p.stringValue = version;
					return true;
				case hardwareCommands.getLampStatus:
					p.O = status;
					return true;
				case hardwareCommands.getFluorescenceSettings:
				case hardwareCommands.commsFluorMemory:
					p.O = values;
					return true;
				case hardwareCommands.Initialize:
					p.boolValue = initialized;
					return true;
			}
			return false;
		}
	}
}
