/*
 * Tests the hardware manager's cap robot, trackball, stop and state calls against the stub
 * devices. Each test starts its own rig with Rig.Start and reads or sets the stubs' public fields
 * through Rig.Device to check what the manager did. Calls that run on a worker thread are awaited
 * with Rig.WaitForThreads before any position is checked.
 */
using System;
using CommonTypesParms;
using FileManager;
using Hardware;
using Xunit;

namespace HardwareManager.Tests
{
	public class CapRobotTrackballTests
	{
		[Fact]
		public void PicksUpAndDropsContainers()
		{
			hardwareManager hm = Rig.Start();
			Stage stage = Rig.Device<Stage>(hm);
			CapRobot robot = Rig.Device<CapRobot>(hm);
			string errormsg;
			int ends = 0;
			// The pick-up runs on a thread and reports each end through the lambda, so the stage
			// and robot are read only after the wait.
			Assert.True(hm.PickupContainer(10000f, 10000f, true, true, s => ends++, out errormsg));
			Rig.WaitForThreads(hm);
			// The expected stage position equals the pick-up point plus the fork offsets and
			// length that MovesAndReportsTheCapRobot reads: 10000 + 20000 + 8000 = 38000 and 10000
			// + 1500 = 11500.
			Assert.Equal(new[] { 38000f, 11500f }, new[] { stage.x, stage.y });
			Assert.True(robot.holding && robot.weightOn);
			Assert.Equal(1, robot.capWeight);
			Assert.True(hm.DropContainer(40000f, 20000f, false, true, s => ends++, out errormsg));
			Rig.WaitForThreads(hm);
			Assert.False(robot.holding);
			Assert.Equal(new[] { 40000f, 20000f }, new[] { stage.x, stage.y });
			// 96000 steps is 60000 microns at the stage stub's 0.625 microns per step (60000 /
			// 0.625).
			Assert.Equal(96000, stage.maxStepX);
			// Five end reports are counted across the pick-up and the drop together.
			Assert.Equal(5, ends);
			// These overloads take a slot number instead of coordinates and are given no end
			// callback.
			Assert.True(hm.PickupContainer(0, true, true, null, out errormsg));
			Assert.False(robot.weightOn);
			Assert.True(hm.DropContainer(1, false, true, null, out errormsg));
			Assert.True(robot.weightOn && !robot.holding);
		}

		[Fact]
		public void MovesAndReportsTheCapRobot()
		{
			hardwareManager hm = Rig.Start();
			string errormsg;
			float z, ox, oy, len;
			crPosition pos;
			int status, still;
			Assert.True(hm.MoveCapRobotEx((int)crPosition.bottom, null, out errormsg));
			hm.GetCurrentCapRobotPosition(out z, out pos, out errormsg);
			// Moving to crPosition.bottom reads back as 1000 with that same named position.
			Assert.Equal(new object[] { 1000f, crPosition.bottom }, new object[] { z, pos });
			Assert.True(hm.MoveCapRobot(10000f, null, out errormsg));
			Assert.True(hm.CapRobotForkUp());
			hm.MoveCapRobot(7000f, null, out errormsg);
			hm.GetCurrentCapRobotPosition(out z, out pos, out errormsg);
			// 7000 matches no named position, so the robot reports crPosition.unknown.
			Assert.Equal(new object[] { 7000f, crPosition.unknown }, new object[] { z, pos });
			Assert.True(hm.GetCurrentCapRobotStatus(out status, out still));
			Assert.Equal(new[] { 0, 1 }, new[] { status, still });
			hm.GetCapRobotForkOffsets(out ox, out oy, out len);
			Assert.Equal(new[] { 20000f, 1500f, 8000f }, new[] { ox, oy, len });
			// A faulted robot must make HomeCapRobot fail and name the robot in the INSTFAULTED
			// message.
			Rig.Device<CapRobot>(hm).CurrentState = hardwareState.Faulted;
			Assert.False(hm.HomeCapRobot(null, out errormsg));
			Assert.Equal(Rig.Msg(msgID.INSTFAULTED, "CapRobot"), errormsg);
		}

		[Fact]
		public void TrackballDrivesTheStage()
		{
			hardwareManager hm = Rig.Start();
			Trackball ball = Rig.Device<Trackball>(hm);
			string errormsg;
			float x, y;
			bool was;
			// With the stage stub's 0.625 microns per step, the expected numbers come out as 35000
			// / 0.625 = 56000 for minStepX and (35000 + 25000) / 0.625 = 96000 for maxStepX.
			hm.SetStageRegionInfo(2, 35000, 25000, 5000, 75000, out errormsg);
			hm.MoveStage(stageMoveType.absolute, 40000, 6000, null, out errormsg, true, false);
			Assert.True(hm.SetTrackball(true, null));
			Assert.True(hm.GetTrackball() && ball.on);
			Assert.Equal(new[] { 96000f, 56000f, 0.625f }, new[] { ball.maxStepX, ball.minStepX, ball.micronsPerStep });
			// A trackball move of 100, 200 from the stage at 40000, 6000 must leave it at 40100,
			// 6200.
			hm.hwmanagerCallback(callbackAction.TrackballMovePosition, 100, 200);
			Assert.True(hm.GetTrackball());
			hm.GetCurrentStagePosition(out x, out y, true);
			Assert.Equal(new[] { 40100f, 6200f }, new[] { x, y });
			hm.GetTrackballStagePosition(out x, out y, false, true);
			Assert.Equal(-20050f, x);
			// This overload reports through was whether the trackball was on before the call.
			Assert.True(hm.SetTrackball(false, out was));
			Assert.True(was && !ball.on && !hm.GetTrackball());
		}

		[Fact]
		public void TrackballIsRefusedWhileGrabbyOrFocusInUse()
		{
			hardwareManager hm = Rig.Start();
			// While grabby is in use the trackball is refused, and the same holds for focus; only
			// with both cleared is it allowed.
			hm.SetGrabbyInUse(true);
			Assert.False(hm.SetTrackball(true, null));
			hm.SetGrabbyInUse(false);
			hm.SetFocusInUse(true);
			Assert.False(hm.SetTrackball(true, null));
			hm.SetFocusInUse(false);
			Assert.True(hm.SetTrackball(true, null));
		}

		[Fact]
		public void StopsAndKeepsState()
		{
			hardwareManager hm = Rig.Start();
			Stage stage = Rig.Device<Stage>(hm);
			Assert.False(hm.ThreadRunning());
			// KillCurrentOperation returns true even when no thread is running.
			Assert.True(hm.KillCurrentOperation());
			stage.CurrentState = hardwareState.Busy;
			// Halting a busy stage must put it back to Ready.
			Assert.True(hm.HaltInstrument(hardwareType.btStage));
			Assert.Equal(hardwareState.Ready, stage.CurrentState);
			Assert.True(hm.GetConfigParameters(hardwareType.btStage));
			Assert.False(hm.GetMovingContainer(false));
			hm.SetMovingContainer(true);
			Assert.True(hm.GetMovingContainer(false));
			hm.SetMovingContainer(false);
			// The test pins this exact sequence: after clearing, a read with true gives false and
			// the next read with false gives true.
			Assert.False(hm.GetMovingContainer(true));
			Assert.True(hm.GetMovingContainer(false));
		}
	}
}
