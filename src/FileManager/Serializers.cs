using System;
using CommonTypesParms;

namespace FileManager
{
	/// <summary>
	/// commport.xml: the serial link to the control unit.
	/// </summary>
	public class commPortSerializer
	{
		public int simulate;
		public string port;
		public int baudRate;
		public string checksum;
		public int StepperDelay;
		public int CCUDelay;
	}

	/// <summary>
	/// stageconfig.xml: stage drive and the pixels per micron of each objective.
	/// </summary>
	public class stageSerializer
	{
		public float DisplayMicronPerPixel;
		public float MicronPerRound;
		public int FullStepsPerRound;
		public int StepResolution;
		// [objective, magnifier] row by row: without, then with the 15X magnifier
		public float[] PixelsPerMicron;

		public void GetPixelsPerMicron(ref float[,] ppm)
		{
			for(int i = 0; i < PixelsPerMicron.Length && i < ppm.Length; i++)
				ppm[i / 2, i % 2] = PixelsPerMicron[i];
		}
	}

	public class turretLens
	{
		public objectiveID objective;
		public int position;
		public float magnification;
	}

	/// <summary>
	/// turretconfig.xml: which objective sits at which turret position.
	/// </summary>
	public class turretSerializer
	{
		public turretLens[] Lenses;

		public void GetLensPosition(objectiveID objective, ref int position, ref float mag)
		{
			foreach(turretLens lens in Lenses)
			{
				if(lens.objective == objective)
				{
					position = lens.position;
					mag = lens.magnification;
				}
			}
		}

		public void GetObjective(int position, ref int objective)
		{
			foreach(turretLens lens in Lenses)
			{
				if(lens.position == position) objective = (int)lens.objective;
			}
		}
	}

	/// <summary>
	/// caprobotconfig.xml: cap robot heights in microns.
	/// </summary>
	public class caprobotSerializer
	{
		public float TopPosition;
		public float ParkPosition;
	}

	/// <summary>
	/// recentsaved.xml: the hardware settings kept from one session to the next.
	/// </summary>
	public class savedSerializer
	{
		public float[] Settings;

		public void GetSavedSettings(ref float[] settings)
		{
			Array.Copy(Settings, settings, Math.Min(Settings.Length, settings.Length));
		}

		public void SetSavedSettings(float[] settings)
		{
			Settings = (float[])settings.Clone();
		}
	}
}
