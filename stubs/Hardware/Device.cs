// STAND-IN: common part of the instrument stand-ins (the real instruments are devices on the
// microscope, not to be had). Each device keeps in fields the state its reads report and its
// writes set; there is no physics.
using System;
using CommonTypesParms;
using HardwareBase;

namespace Hardware
{
	public class Device : Instrument
	{
		private hardwareType deviceType;

		protected Device(hardwareType type)
		{
			deviceType = type;
		}

		public override bool Initialize()
		{
			Type = deviceType;
			CurrentState = hardwareState.Ready;
			return true;
		}

		// a write is done: tell the caller's end method
		protected bool Done()
		{
			if(commandEndMethod != null) commandEndMethod(hardwareState.Ready);
			return true;
		}
	}
}
