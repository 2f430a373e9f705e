/*
 * Tests cutting and capturing along point lists, and the UV, enhanced UV and IR laser calls of the
 * hardware manager, against the stub devices. Most tests first move the stage to 10000, 10000 and
 * set focus to 500, then give the manager a list of points in a row along x. Cuts and captures run
 * on a thread, so the tests wait on the end callback, on ManualResetEvent, or with
 * Rig.WaitForThreads before reading results. The stage stub sleeps for the travel time of each
 * leg, so the step and speed chosen decide how long a run takes.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using CommonTypesParms;
using FileManager;
using Hardware;
using Xunit;

namespace HardwareManager.Tests
{
	public class CutLaserTests
	{
		/// <summary>
		/// Makes n points along y = 10000 starting one step past 10000; Points(10, 3) gives x =
		/// 10010, 10020, 10030.
		/// </summary>
		private static ArrayList Points(float step, int n)
		{
			ArrayList points = new ArrayList();
			for(int i = 1; i <= n; i++) points.Add(new PointF(10000 + i * step, 10000));
			return points;
		}

		private static hardwareManager AtCutStart(out Stage stage)
		{
			hardwareManager hm = Rig.Start();
			string errormsg;
			stage = Rig.Device<Stage>(hm);
			// Every cut test starts from 10000, 10000 so that the first leg is exactly one step
			// long.
			hm.MoveStage(stageMoveType.absolute, 10000, 10000, null, out errormsg, true, false);
			hm.SetFocus(500);
			return hm;
		}

		[Fact]
		public void CutsPointsAndRestoresStageAndFocus()
		{
			Stage stage;
			hardwareManager hm = AtCutStart(out stage);
			UVLaser laser = Rig.Device<UVLaser>(hm);
			CutCaptureResult result = new CutCaptureResult();
			ArrayList points = Points(10, 3);
			ManualResetEvent done = new ManualResetEvent(false);
			float z;
			// At 10000 microns per second each 10-micron leg of the stage stub sleeps 1 ms, so the
			// whole cut is quick.
			Assert.True(hm.CutPoints(ref points, 10000, 35, true, ref result, s => done.Set()));
			Assert.True(done.WaitOne(10000));
			hm.GetCurrentFocusPosition(out z);
			// After the cut the stage must be back at its start x of 10000 and focus back at 500,
			// with the laser left at power 35 and on, as the true argument asks.
			Assert.Equal(new object[] { 3, Rig.Msg(msgID.CUTDONE), 10000f, 500f, 35, true },
				new object[] { result.pointsdone, result.errorstr, stage.x, z, laser.power, laser.on });
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void StopOrKillCutsOnlyTheCutInProgressShort(bool kill)
		{
			Stage stage;
			hardwareManager hm = AtCutStart(out stage);
			CutCaptureResult result = new CutCaptureResult();
			// At 1000 microns per second each 400-micron leg sleeps 400 ms, about 1.2 s in all,
			// which leaves time to stop the cut partway.
			ArrayList points = Points(400, 3);
			hm.CutPoints(ref points, 1000, 35, false, ref result, null);
			// The stop is sent only once the laser is on, so the cut is surely running.
			Rig.WaitUntil(() => Rig.Device<UVLaser>(hm).on);
			Assert.True(hm.ThreadRunning());
			// While a cut thread is running the trackball is refused.
			Assert.False(hm.SetTrackball(true, null));
			if(kill) Assert.True(hm.KillCurrentOperation());
			else hm.StageStopOperation();
			Rig.WaitForThreads(hm);
			Assert.True(result.pointsdone < 3);
			// the stop ended that cut only: a capture after it visits all its points
			points = Points(10, 2);
			// The stage stub clears its stop request at the end of each run, so this capture must
			// visit both of its points.
			hm.CapturePoints(ref points, ref result, null);
			Rig.WaitForThreads(hm);
			Assert.Equal(new object[] { 2, Rig.Msg(msgID.CAPDONE) }, new object[] { result.pointsdone, result.errorstr });
		}

		[Theory]
		[InlineData("Stage", true, "stage")]
		[InlineData("UVLaserEnhanced", true, "uv laser")]
		[InlineData("IRLaser", false, "IR laser")]
		public void CutOrCaptureWithoutItsInstrumentEndsAndSaysWhich(string typeName, bool cut, string name)
		{
			// The named device is unloaded before start-up, so the cut (UV laser and stage) or the
			// capture (IR laser and stage) finds one of its instruments missing.
			hardwareManager hm = Rig.Start(f => Rig.Unload(typeName));
			CutCaptureResult result = new CutCaptureResult();
			ArrayList points = Points(10, 2);
			ManualResetEvent done = new ManualResetEvent(false);
			hm.SetTrackball(true, null);
			if(cut) hm.CutPoints(ref points, 10000, 35, false, ref result, s => done.Set());
			else hm.CapturePoints(ref points, ref result, s => done.Set());
			Assert.True(done.WaitOne(10000));
			Rig.WaitForThreads(hm);
			// No point is done, the message names the missing device in the wording the manager
			// uses, and the trackball that was on before stays on.
			Assert.Equal(new object[] { 0, Rig.Msg(msgID.INSTNOTFND, name), true }, new object[] { result.pointsdone, result.errorstr, hm.GetTrackball() });
		}

		[Fact]
		public void NothingIsCutWithTheForkDown()
		{
			Stage stage;
			hardwareManager hm = AtCutStart(out stage);
			string errormsg;
			CutCaptureResult result = new CutCaptureResult();
			ArrayList points = Points(10, 3);
			// With the fork at the bottom, both calls return true but start no thread and do no
			// point.
			hm.MoveCapRobotEx((int)crPosition.bottom, null, out errormsg);
			Assert.True(hm.CutPoints(ref points, 10000, 35, false, ref result, null));
			Assert.True(hm.CapturePoints(ref points, ref result, null));
			Assert.False(hm.ThreadRunning());
			Assert.Equal(0, result.pointsdone);
		}

		[Fact]
		public void CapturesPointsWithTheIRLaser()
		{
			Stage stage;
			hardwareManager hm = AtCutStart(out stage);
			CutCaptureResult result = new CutCaptureResult();
			ArrayList points = Points(10, 4);
			ManualResetEvent done = new ManualResetEvent(false);
			Assert.True(hm.CapturePoints(ref points, ref result, s => done.Set()));
			Assert.True(done.WaitOne(10000));
			Assert.Equal(new object[] { 4, Rig.Msg(msgID.CAPDONE) }, new object[] { result.pointsdone, result.errorstr });
			// One trackball pulse callback must fire the IR laser once.
			hm.hwmanagerCallback(callbackAction.TrackballIRLaserPulse, 30, 5);
			Assert.Equal(1, Rig.Device<IRLaser>(hm).pulses);
		}

		[Fact]
		public void DrivesTheUVLaser()
		{
			hardwareManager hm = Rig.Start();
			UVLaser laser = Rig.Device<UVLaser>(hm);
			bool first, uvOn;
			int power, onoff;
			laserStatus status;
			// Before any cut this callback leaves the UV laser off.
			hm.hwmanagerCallback(callbackAction.TrackballUVLaserOn, 1, 0);
			Assert.False(laser.on);
			Assert.True(hm.ShowUVLaser(true, out first));
			// The UV laser stub reports first only the first time it is turned on, so the second
			// show after an off gives false.
			Assert.True(first);
			hm.ShowUVLaser(false, out first);
			hm.ShowUVLaser(true, out first);
			Assert.False(first);
			Assert.True(hm.SetUVSettings(45));
			Assert.True(hm.GetUVSettings(out power, out onoff, true, out uvOn));
			Assert.Equal(new object[] { 45, 1, true }, new object[] { power, onoff, uvOn });
			// The stage is still at 0, 0, within the stub's 500-micron cap view of 0, 0, so the
			// status says the cap is in view.
			hm.SetStageCapPosition(0, 0);
			Assert.True(hm.SetLaserSoftwareBypass(hardwareType.btLaser, true));
			Assert.True(hm.CheckLaserStatus(hardwareType.btLaser, out status));
			Assert.True(status.goodread && status.capInView && status.swInterlockBypass && status.laserOn);
			Assert.True(hm.PreLaserCutCommanding());
			// The UV laser stub returns true from post-cut only once after a pre-cut, so the
			// second call is false.
			Assert.True(hm.PostLaserCutCommanding());
			Assert.False(hm.PostLaserCutCommanding());
		}

		[Fact]
		public void TrackballCallbacksDriveTheUVLaserOnceACutHasFoundIt()
		{
			Stage stage;
			hardwareManager hm = AtCutStart(out stage);
			UVLaser laser = Rig.Device<UVLaser>(hm);
			CutCaptureResult result = new CutCaptureResult();
			ArrayList points = Points(10, 1);
			// A one-point cut runs first; only then do the trackball callbacks reach the UV laser.
			hm.CutPoints(ref points, 10000, 35, false, ref result, null);
			Rig.WaitForThreads(hm);
			hm.hwmanagerCallback(callbackAction.TrackballUVLaserOn, 0, 0);
			Assert.False(laser.on);
			hm.hwmanagerCallback(callbackAction.TrackballUVLaserSetPower, 60, 0);
			Assert.Equal(60, laser.power);
		}

		[Fact]
		public void DrivesTheEnhancedUVLaser()
		{
			hardwareManager hm = Rig.Start();
			UVLaserEnhanced laser = Rig.Device<UVLaserEnhanced>(hm);
			Assert.True(hm.TurnOnEhancedLaser());
			Assert.True(laser.on);
			Assert.True(hm.TurnOffEhancedLaser());
			Assert.False(laser.on);
			// Locating a cut fires one single shot, which gives shotsFired = 1.
			Assert.True(hm.EnhancedLaserLocateCut());
			hm.EnhancedLaserSetPulseFrequency(250);
			Assert.Equal(new[] { 1, 250 }, new[] { laser.shotsFired, laser.pulseFrequency });
			// The load file is edited so that a plain UVLaser is loaded, and the enhanced calls
			// must then return false.
			hm = Rig.Start(f => Rig.Edit("hardwareload.xml", "UVLaserEnhanced", "UVLaser"));
			Assert.False(hm.TurnOffEhancedLaser() || hm.EnhancedLaserLocateCut());
			// With no enhanced laser this call must still return without throwing.
			hm.EnhancedLaserSetPulseFrequency(250);
		}

		[Fact]
		public void PulsesTheIRLaserOnAPoint()
		{
			hardwareManager hm = Rig.Start();
			Stage stage = Rig.Device<Stage>(hm);
			IRLaser laser = Rig.Device<IRLaser>(hm);
			int diffpos;
			hm.MoveLampDiffuser((int)diffPosition.visable1);
			// A lens offset of 100, 200 is stored in the stage.
			hm.SetStageMembers(hardwareMember.stageLensOffset, 100, 200, true);
			Assert.True(hm.PulseIRLaser(5000f, 6000f, 40, 10));
			hm.GetDiffPosition(out diffpos);
			// The stage stub subtracts the lens offset from the shot point: 5000 - 100 = 4900 and
			// 6000 - 200 = 5800; the diffuser ends back in visable1.
			Assert.Equal(new object[] { 4900f, 5800f, 1, (int)diffPosition.visable1 }, new object[] { stage.x, stage.y, laser.pulses, diffpos });
			Assert.True(hm.PulseIRLaser(40, 10));
			Assert.True(hm.ShowIRLaser(true));
			Assert.Equal(new object[] { 2, true }, new object[] { laser.pulses, laser.on });
		}

		[Fact]
		public void SetsAndReadsIRSettings()
		{
			hardwareManager hm = Rig.Start();
			IRLaserSettings settings = new IRLaserSettings();
			int power, duration, bias;
			Assert.True(hm.SetIRSettings(settings, 70, 20, 3));
			Assert.True(hm.GetIRSettings(settings, out power, out duration, out bias));
			Assert.Equal(new[] { 70, 20, 3 }, new[] { power, duration, bias });
			Assert.True(hm.SetIRSpotParameters(settings, 7.5f, 80, 25, 4));
			Assert.Equal(7.5f, Rig.Device<IRLaser>(hm).spotSize);
			// The IR laser must keep the very settings object passed in, not a copy.
			Assert.Same(settings, Rig.Device<IRLaser>(hm).settings);
		}
	}
}
