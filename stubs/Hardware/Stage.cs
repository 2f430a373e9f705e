// STAND-IN for the XY stage (a device on the microscope). Positions in microns; moves are done
// at once; a cut or capture takes the travel time at the given speed and can be stopped.
using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using CommonTypesParms;
using HardwareBase;

namespace Hardware
{
	public class Stage : Device
	{
		// the stage the trackball reports
		public static Stage Current;
		public float x, y;
		public float micronsPerStep = 0.625f;
		public int[] maxSpeed = { 20000, 5000 };
		public int[] minSpeed = { 10, 10 };
		public int[] speed = { 10000, 2000 };
		public float capX, capY;
		public float capViewSize = 500f;
		public float offsetX, offsetY;
		public float lensOffsetX, lensOffsetY;
		public float keyStep = 100f;
		public float[,] parXY = new float[7, 2];
		public int objective;
		public bool magnifier;
		public int cutPower;
		public int maxStepX, maxStepY;
		public float minStepX, minStepY;
		private volatile bool stopRequested;

		public Stage() : base(hardwareType.btStage)
		{
		}

		public override bool Initialize()
		{
			Current = this;
			return base.Initialize();
		}

		// stops a running cut or capture
		public override void KillCommandThread()
		{
			stopRequested = true;
			base.KillCommandThread();
		}

		public override void ResetSpecialFlags()
		{
			stopRequested = false;
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			if(action == hardwareAction.write)
			{
				objective = p.Objective;
				switch(command)
				{
					case hardwareCommands.bkmoveto:
					case hardwareCommands.stagerunexpressmoveto:
						x = p.PositionX; y = p.PositionY;
						return Done();
					case hardwareCommands.relmove:
						x += p.PositionX; y += p.PositionY;
						return Done();
					case hardwareCommands.stageMoveHome:
						x = y = 0;
						return Done();
					case hardwareCommands.cutboundaries:
						objective = p.intValue1;
						x = p.PositionX; y = p.PositionY;
						RegionBounds(p);
						if(statuscallbackMethod != null) statuscallbackMethod(hardwareType.btStage, hardwareState.Ready);
						return true;
					case hardwareCommands.stagecutpoints:
						p.intValue1 = RunPoints((ArrayList)p.O, p.intValue1);
						return true;
					case hardwareCommands.stagecapturepoints:
						p.intValue1 = RunPoints((ArrayList)p.O, speed[0]);
						return true;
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
					case hardwareCommands.stagegetpositionex:
						p.PositionX = x; p.PositionY = y;
						return true;
					case hardwareCommands.stagestatus:
						p.StatusX = p.StatusY = 0;
						p.intValue1 = (x == 0 ? 1 : 0);
						p.intValue2 = (y == 0 ? 1 : 0);
						return true;
					case hardwareCommands.stagemovetypelimits:
						p.PositionX = maxSpeed[(int)p.typeMove];
						p.PositionY = minSpeed[(int)p.typeMove];
						return true;
					case hardwareCommands.stagegetcapCoordinates:
						p.PositionX = capX; p.PositionY = capY;
						return Math.Abs(x - capX) <= capViewSize && Math.Abs(y - capY) <= capViewSize;
					case hardwareCommands.stageMicronOffset:
						p.PositionX = offsetX; p.PositionY = offsetY;
						return true;
					case hardwareCommands.stageGetParXY:
						p.PositionX = parXY[objective, 0]; p.PositionY = parXY[objective, 1];
						return true;
					case hardwareCommands.stageMicronsPerStep:
						p.PositionX = p.PositionY = micronsPerStep;
						return true;
					case hardwareCommands.stagespeed:
						p.PositionX = p.PositionY = speed[(int)p.typeMove];
						return true;
					case hardwareCommands.movebykey:
						p.PositionX = p.PositionY = keyStep;
						return true;
					case hardwareCommands.stageLensOffset:
					case hardwareCommands.getMinZDeltaButKnockStage:
						p.PositionX = lensOffsetX; p.PositionY = lensOffsetY;
						return true;
				}
			}
			else
			{
				switch(command)
				{
					case hardwareCommands.stagesetmicrospermovetype:
						speed[(int)p.typeMove] = p.intValue1;
						return true;
					case hardwareCommands.setlaserpower:
						cutPower = p.Power;
						return true;
					case hardwareCommands.stagesetcapCoordinates:
						capX = p.PositionX; capY = p.PositionY;
						return true;
					case hardwareCommands.stageMicronOffset:
						offsetX = p.PositionX; offsetY = p.PositionY;
						return true;
					case hardwareCommands.stagemoveto:
						x = p.PositionX = p.PositionX * micronsPerStep;
						y = p.PositionY = p.PositionY * micronsPerStep;
						return true;
					case hardwareCommands.stopOperation:
						stopRequested = true;
						return true;
					case hardwareCommands.stageLensOffset:
						if(p.intValue1 == 0)
						{
							lensOffsetX = p.PositionX; lensOffsetY = p.PositionY;
							return true;
						}
						// IR shot (1) or IR top locate (2): bring the offset onto the point
						x = p.PositionX = p.PositionX - lensOffsetX;
						y = p.PositionY = p.PositionY - lensOffsetY;
						return true;
					case hardwareCommands.stagesetregioninfo:
						objective = p.Objective;
						minStepX = p.PositionX / micronsPerStep;
						minStepY = p.PositionY / micronsPerStep;
						maxStepX = (int)((p.PositionX + p.singleValue1) / micronsPerStep);
						maxStepY = (int)((p.PositionY + p.singleValue2) / micronsPerStep);
						RegionBounds(p);
						return true;
					case hardwareCommands.StageOverrideParXY:
						parXY = (float[,])p.O;
						return true;
				}
			}
			return false;
		}

		private void RegionBounds(HardwareParameters p)
		{
			p.intValue1 = maxStepX; p.intValue2 = maxStepY;
			p.singleValue1 = minStepX; p.singleValue2 = minStepY;
		}

		// visits the points at the given speed; a stop request ends this run early, and only this one
		private int RunPoints(ArrayList points, int micronsPerSecond)
		{
			int done = 0;
			foreach(PointF pt in points)
			{
				double distance = Math.Sqrt((pt.X - x) * (pt.X - x) + (pt.Y - y) * (pt.Y - y));
				Thread.Sleep((int)(1000 * distance / Math.Max(micronsPerSecond, 1)));
				if(stopRequested) break;
				x = pt.X; y = pt.Y;
				done++;
			}
			stopRequested = false;
			return done;
		}
	}
}
