// STAND-IN for the enhanced UV laser (a device on the microscope), which can also fire single
// shots at a set pulse frequency.
using System;

namespace Hardware
{
	public class UVLaserEnhanced : UVLaser
	{
		public int pulseFrequency = 100;
		public int shotsFired;

		public bool TurnOnLaser()
		{
			on = true;
			return true;
		}

		public bool TurnOffLaser()
		{
			on = false;
			return true;
		}

		public bool FireSingleLaserShot(int milliseconds)
		{
			shotsFired++;
			return true;
		}

		public void SetPulseFrequency(int freq)
		{
			pulseFrequency = freq;
		}
	}
}
