/*
 * Tests the CCU heartbeat of the hardware manager against the serial-port stub's firmware and the
 * laser stub's static flags. Beating starts the heartbeat with a callback that records every
 * reported action, then stops the timer, so most tests drive single beats by hand with
 * DoCCUHeartBeat and compare the recorded actions. Tests turn faults on through static fields of
 * comPort and UVLaser, which every test shares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using CommonTypesParms;
using FileManager;
using Hardware;
using JH.CommBase;
using Xunit;

namespace HardwareManager.Tests
{
	public class HeartbeatTests
	{
		/// <summary>
		/// Filled by the heartbeat callback, which may run on a timer thread, so adds and
		/// timer-side reads lock it.
		/// </summary>
		private List<callbackAction> seen = new List<callbackAction>();

		private hardwareManager Beating()
		{
			hardwareManager hm = Rig.Start();
			hm.StartCCUHeartBeat((a, s) => { lock(seen) seen.Add(a); });
			// The timer is stopped at once so that only hand-driven beats add to seen.
			hm.StopCCUHeartBeat();
			return hm;
		}

		[Fact]
		public void TimerBeatsUntilStoppedAndAfterARestart()
		{
			hardwareManager hm = Beating();
			hm.RestartCCUHeartBeat();
			// The restarted timer must report startedCCU within Rig.WaitUntil's wait.
			Rig.WaitUntil(() => { lock(seen) return seen.Contains(callbackAction.startedCCU); });
			hm.StopCCUHeartBeat();
			Assert.Contains("CCU heartbeat restarted", Rig.Read("hardwaremanager.log"));
		}

		[Fact]
		public void BeatReportsChanges()
		{
			hardwareManager hm = Beating();
			string errormsg;
			hm.MoveStage(stageMoveType.absolute, 10000, 10000, null, out errormsg, true, false);
			hm.DoCCUHeartBeat();
			// After the stage move the first beat reports the CCU start and the bypass interlock
			// status, in that order.
			Assert.Equal(new[] { callbackAction.startedCCU, callbackAction.bypassInterlockStatus }, seen.ToArray());
			seen.Clear();
			hm.SetStageCapPosition(10000, 10000);
			hm.SetFocus(100);
			hm.DoCCUHeartBeat();
			// A new cap position and a focus change are each reported once on the next beat, after
			// startedCCU.
			Assert.Equal(new[] { callbackAction.startedCCU, callbackAction.pickupPosition, callbackAction.FocusPositionChange }, seen.ToArray());
			seen.Clear();
			UVLaser.capweightFound = true;
			// A cap weight on the laser and an INSTNOTFND log entry lead the next beat to report
			// only the bypass interlock status.
			hm.fileMgr.errorLogger.WriteToLog(msgID.INSTNOTFND);
			hm.DoCCUHeartBeat();
			Assert.Equal(new[] { callbackAction.bypassInterlockStatus }, seen.ToArray());
			Assert.True(hm.CapWeightPresent);
		}

		[Fact]
		public void TiltedTowerStopsACut()
		{
			hardwareManager hm = Beating();
			CutCaptureResult result = new CutCaptureResult();
			// From the stage at 0, 0 each 400-micron leg at 1000 microns per second sleeps 400 ms,
			// so the tilt arrives while the cut is running.
			ArrayList points = new ArrayList(new[] { new PointF(400, 0), new PointF(800, 0), new PointF(1200, 0) });
			hm.CutPoints(ref points, 1000, 35, false, ref result, null);
			Rig.WaitUntil(() => Rig.Device<UVLaser>(hm).on);
			UVLaser.towerTilted = true;
			hm.DoCCUHeartBeat();
			Rig.WaitForThreads(hm);
			Assert.Contains(callbackAction.reportTiltAlarm, seen);
			Assert.True(result.pointsdone < 3);
		}

		[Fact]
		public void ThreeMissedBeatsSetTheCriticalState()
		{
			hardwareManager hm = Beating();
			comPort.Silent = true;
			// Silent makes the firmware answer with an empty string, so each beat is missed; two
			// misses leave the state Normal.
			hm.DoCCUHeartBeat();
			hm.DoCCUHeartBeat();
			Assert.Equal(hardwareCriticalState.Normal, hm.CriticalState);
			hm.DoCCUHeartBeat();
			Assert.Equal(hardwareCriticalState.MissedHeartbeats, hm.CriticalState);
			// The critical state is set on the devices too, shown here on Focus.
			Assert.Equal(hardwareCriticalState.MissedHeartbeats, Rig.Device<Focus>(hm).CriticalState);
			Assert.Contains(callbackAction.reportFailureCCU, seen);
			seen.Clear();
			// Silent is a static field shared by every test, and this line turns the firmware back
			// on; the next beat then reports nothing.
			comPort.Silent = false;
			hm.DoCCUHeartBeat();
			Assert.Empty(seen);
		}

		[Theory]
		[InlineData("StageBump", hardwareCriticalState.StageBump, callbackAction.reportFailureStage)]
		[InlineData("CapLimit", hardwareCriticalState.CapLimit, callbackAction.reportFailureCapLine)]
		[InlineData("FullStop", hardwareCriticalState.FullStop, callbackAction.reportFailureFullStop)]
		public void FirmwareFaultReportsItsFailure(string flag, hardwareCriticalState state, callbackAction report)
		{
			hardwareManager hm = Beating();
			// Sets the comPort static flag named flag; the firmware's SS reply then carries its
			// letter B, L or F.
			typeof(comPort).GetField(flag).SetValue(null, true);
			hm.DoCCUHeartBeat();
			Assert.Equal(new[] { callbackAction.startedCCU, report }, seen.ToArray());
			// The failure is reported after startedCCU and the matching critical state is set on
			// the stage.
			Assert.Equal(state, Rig.Device<Stage>(hm).CriticalState);
		}
	}
}
