/*
 * Tests stage moves, region handling, position and speed readouts, member setters and unit
 * conversions on a started manager. The tests check results on the Stage device and through the
 * manager's getters. They also test the conditions that must hold before a move: the cap robot
 * fork up, the stage ready, and a stage loaded at all.
 */
using System;
using CommonTypesParms;
using FileManager;
using Hardware;
using Xunit;

namespace HardwareManager.Tests
{
	public class StageTests
	{
		[Fact]
		public void MovesTheStage()
		{
			hardwareManager hm = Rig.Start();
			Stage stage = Rig.Device<Stage>(hm);
			string errormsg;
			int ends = 0;
			// Both this move and HomeStage below get the counting callback, while MoveStageRel
			// passes null, so ends should reach 2.
			Assert.True(hm.MoveStage(stageMoveType.absolute, 10000, 20000, s => ends++, out errormsg, true, false));
			// A relative move of 500,-500 from 10000,20000 is expected to land at 10500,19500.
			Assert.True(hm.MoveStageRel(stageMoveType.absolute, 500, -500, null, out errormsg));
			Assert.Equal(new[] { 10500f, 19500f }, new[] { stage.x, stage.y });
			Assert.True(hm.MoveStageEx(1000, 2000, out errormsg));
			Assert.Equal(new[] { 1000f, 2000f }, new[] { stage.x, stage.y });
			Assert.True(hm.HomeStage(s => ends++, out errormsg));
			Assert.Equal(new[] { 0f, 0f }, new[] { stage.x, stage.y });
			Assert.Equal(2, ends);
		}

		[Fact]
		public void MoveAcrossSlidesSetsTheRegionAndRestoresFocus()
		{
			hardwareManager hm = Rig.Start();
			string errormsg;
			float z, saved;
			hm.MoveStage(stageMoveType.absolute, 10000, 10000, null, out errormsg, true, false);
			hm.SetFocus(600);
			// The last argument true marks a move across slides; it is expected to set the region
			// bounds checked below while keeping focus at 600.
			Assert.True(hm.MoveStage(stageMoveType.absolute, 40000, 10000, null, out errormsg, true, true));
			Stage stage = Rig.Device<Stage>(hm);
			Assert.Equal(new[] { 56000f, 8000f }, new[] { stage.minStepX, stage.minStepY });
			Assert.Equal(new[] { 96000, 128000 }, new[] { stage.maxStepX, stage.maxStepY });
			hm.GetCurrentFocusPosition(out z);
			Assert.Equal(600f, z);
			// Moving back to the first region returns the saved 600 and sets focus to 400.
			Assert.True(hm.StageCrossRegionFocusMove(10000, 10000, out saved));
			hm.GetCurrentFocusPosition(out z);
			Assert.Equal(new[] { 600f, 400f }, new[] { saved, z });
			// A point in the current region gives false.
			Assert.False(hm.StageCrossRegionFocusMove(45000, 10000, out saved));
		}

		[Fact]
		public void StageMovesNeedTheForkUpAndAReadyStage()
		{
			hardwareManager hm = Rig.Start();
			Stage stage = Rig.Device<Stage>(hm);
			string errormsg;
			// Sending the cap robot to middle leaves the fork down, and stage moves are then
			// refused.
			hm.MoveCapRobotEx((int)crPosition.middle, null, out errormsg);
			Assert.False(hm.CapRobotForkUp());
			hm.MoveStage(stageMoveType.absolute, 9000, 9000, null, out errormsg, true, false);
			hm.StageParcent(0, 1, 9000, 9000, out errormsg, null);
			// The stage stays at 0, so neither MoveStage nor StageParcent moved it while the fork
			// was down.
			Assert.Equal(0f, stage.x);
			hm.HomeCapRobot(null, out errormsg);
			// With the fork homed, a Busy stage still refuses the Ex move.
			stage.CurrentState = hardwareState.Busy;
			Assert.False(hm.MoveStageEx(9000, 9000, out errormsg));
		}

		[Fact]
		public void ParcentricMoveReportsTheRegionBounds()
		{
			hardwareManager hm = Rig.Start();
			string errormsg;
			hardwareType called = hardwareType.HARD_CCU;
			hm.SetStageRegionInfo(2, 35000, 25000, 5000, 75000, out errormsg);
			Assert.True(hm.StageParcent(0, 1, 7000, 8000, out errormsg, (t, s) => called = t));
			Stage stage = Rig.Device<Stage>(hm);
			// The parcentric move is expected to record objective 1 on the stage as well as the
			// target position.
			Assert.Equal(new[] { 7000f, 8000f, 1f }, new[] { stage.x, stage.y, stage.objective });
			Assert.Equal(hardwareType.btStage, called);
		}

		[Fact]
		public void ReportsWhereTheStageIs()
		{
			hardwareManager hm = Rig.Start();
			string errormsg;
			float x, y;
			int sx, sy, swx, swy, min, max;
			hm.MoveStage(stageMoveType.absolute, 0, 3000, null, out errormsg, true, false);
			// Passing false gives a different frame: the 3000 step move reads as y -1500, while
			// the true-flagged readers below report 3000.
			hm.GetCurrentStagePosition(out x, out y, false);
			Assert.Equal(new[] { 0f, -1500f }, new[] { x, y });
			hm.GetCurrentStagePositionEx(out x, out y, true, false);
			Assert.Equal(3000f, y);
			hm.GetCurrentStagePositionFw(out x, out y, true);
			Assert.Equal(3000f, y);
			hm.GetCurrentStagePositionMem(out x, out y, true);
			Assert.Equal(3000f, y);
			hm.GetCurrentStageStatus(out sx, out sy, out swx, out swy);
			// At x 0 the x switch reads 1 and the y switch 0.
			Assert.Equal(new[] { 1, 0 }, new[] { swx, swy });
			Assert.True(hm.GetStageSpeedRange(stageMoveType.absolute, out min, out max));
			Assert.Equal(new[] { 10, 20000 }, new[] { min, max });
			hm.SetStageSpeed(stageMoveType.absolute, 3000);
			Assert.Equal(3000f, hm.GetStageSpeed());
		}

		[Fact]
		public void SetsAndReadsStageMembers()
		{
			hardwareManager hm = Rig.Start();
			Stage stage = Rig.Device<Stage>(hm);
			float x, y;
			string errormsg;
			hm.SetStageMembers(hardwareMember.stagePixelOffset, 5, 6, true);
			hm.GetStageMembers(hardwareMember.stagePixelOffset, out x, out y, out errormsg);
			Assert.Equal(new[] { 5f, 6f }, new[] { x, y });
			hm.SetStageMembers(hardwareMember.stageLensOffset, 100, 300, true);
			// The lens offset set just before is expected to read back under stageIROffset.
			hm.GetStageMembers(hardwareMember.stageIROffset, out x, out y, out errormsg);
			Assert.Equal(new[] { 100f, 300f }, new[] { x, y });
			// The IR shot position 1000,1000 minus the 100,300 offset gives 900,700, and the stage
			// is moved there too.
			hm.SetStageMembers(hardwareMember.stageIRShotPosition, 1000, 1000, out x, out y, true);
			Assert.Equal(new[] { 900f, 700f, 900f, 700f }, new[] { x, y, stage.x, stage.y });
			hm.GetStageMembers(hardwareMember.stageMicronPerStep, out x, out y, out errormsg);
			Assert.Equal(0.625f, x);
			float[,] par = new float[7, 2];
			par[0, 0] = 3; par[0, 1] = 4;
			Assert.True(hm.SetStageParcentricity(par));
			hm.GetStageMembers(hardwareMember.stageParXY, out x, out y, out errormsg);
			Assert.Equal(new[] { 3f, 4f }, new[] { x, y });
			// The returned values are the inputs times 0.625 microns per step: 1000 to 625 and
			// 2000 to 1250. The stage y is expected at 1250.
			Assert.True(hm.SetStagePosition(1000, 2000, out x, out y));
			Assert.Equal(new[] { 625f, 1250f, 1250f }, new[] { x, y, stage.y });
			// A cap at 800,1000 is expected in view and one at 5000,1000 out of view.
			hm.SetStageCapPosition(800, 1000);
			Assert.True(hm.GetStageCapInView());
			hm.SetStageCapPosition(5000, 1000);
			Assert.False(hm.GetStageCapInView());
			Assert.Equal(-200f, hm.GetStageMoveByKey());
			hm.SetStageCutItemPower(40);
			Assert.Equal(40, stage.cutPower);
		}

		[Fact]
		public void RegionsComeFromTheSlideUnderThePoint()
		{
			hardwareManager hm = Rig.Start();
			Stage stage = Rig.Device<Stage>(hm);
			string errormsg;
			Assert.True(hm.SetStageRegionInfo(12000f, 70000f, out errormsg));
			// The region depends on which slide holds the point, and each call replaces the bounds
			// from the one before.
			Assert.Equal(new[] { 8000f, 8000f }, new[] { stage.minStepX, stage.minStepY });
			hm.SetStageRegionInfo(90000f, 1000f, out errormsg);
			Assert.Equal(new[] { 144000f, 1600f }, new[] { stage.minStepX, stage.minStepY });
			hm.MoveStage(stageMoveType.absolute, 40000, 6000, null, out errormsg, true, false);
			// After moving to 40000,6000, FindCurrentStageRegion should set the maximum bounds the
			// slide-crossing test also expects.
			hm.FindCurrentStageRegion();
			Assert.Equal(new[] { 96000, 128000 }, new[] { stage.maxStepX, stage.maxStepY });
		}

		[Fact]
		public void ConvertsPixelsAndMicronsPerObjective()
		{
			hardwareManager hm = Rig.Start();
			Assert.Equal(-50f, hm.PixelToMicron(25));
			Assert.Equal(132f, hm.GetCurrentObjMagnification());
			Assert.Equal(0.625f, hm.GetMicronsPerStep());
			float[,] ppm = new float[7, 2];
			ppm[1, 0] = 4;
			// Row 1 of the table is set to 4 and twentyX is selected, and the conversions then
			// expect that factor: 100 pixels give -25 microns and 100 microns give -400 pixels.
			hm.SetStagePixelPerMicron(ppm);
			hm.CurrentObjective = objectiveID.twentyX;
			Assert.Equal(-25f, hm.PixelToMicron(100));
			Assert.Equal(-400f, hm.MicronToPixel(100));
		}

		[Fact]
		public void MissingInstrumentIsNamed()
		{
			hardwareManager hm = Rig.Start(f => Rig.Unload("CapRobot"));
			string errormsg;
			Assert.False(hm.MoveCapRobot(100, null, out errormsg));
			Assert.Equal(Rig.Msg(msgID.INSTNOTFND, "cap robot"), errormsg);
		}

		[Fact]
		public void ExpressMoveWithNoStageMovesNothing()
		{
			hardwareManager hm = Rig.Start(f => Rig.Unload("Stage"));
			string errormsg;
			float z;
			hm.SetFocus(640);
			// With no stage loaded, the Ex move reports the stage as not found and focus is
			// expected to stay at 640.
			Assert.False(hm.MoveStageEx(1000, 2000, out errormsg));
			hm.GetCurrentFocusPosition(out z);
			Assert.Equal(new object[] { Rig.Msg(msgID.INSTNOTFND, "stage"), 640f }, new object[] { errormsg, z });
		}
	}
}
