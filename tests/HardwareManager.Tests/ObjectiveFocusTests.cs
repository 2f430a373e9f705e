/*
 * Covers objective changes, turret homing and lookups, magnifier effects and every kind of focus
 * move and readout on a started manager. Several tests check that one call ripples into other
 * devices: a lens change restores stage and focus and sets brightness, and the magnifier flag is
 * pushed to stage and focus. Private fields are reached by reflection to fake a lens change in
 * progress and to read the wait events.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using CommonTypesParms;
using FileManager;
using Hardware;
using Xunit;

namespace HardwareManager.Tests
{
	public class ObjectiveFocusTests
	{
		[Fact]
		public void ChangesTheObjectiveAndRestoresStageAndFocus()
		{
			hardwareManager hm = Rig.Start();
			Stage stage = Rig.Device<Stage>(hm);
			string errormsg;
			int lens, ready = 0;
			float z;
			hm.MoveStage(stageMoveType.absolute, 10000, 15000, null, out errormsg, true, false);
			// A lens offset of 0,3000 is set before the change, yet the stage is expected back at
			// 10000,15000 afterwards.
			hm.SetStageMembers(hardwareMember.stageLensOffset, 0, 3000, true);
			hm.SetFocus(800);
			// The callback counts completions; after this change to fortyX it should have run
			// once.
			Assert.True(hm.ChangeLens((int)objectiveID.fortyX, out errormsg, s => ready++));
			hm.GetCurrentLens(out lens, out errormsg);
			hm.GetCurrentFocusPosition(out z);
			Assert.Equal(new object[] { 3, objectiveID.fortyX, 2.5f, 800f, 10000f, 15000f, 1 },
				new object[] { lens, hm.CurrentObjective, hm.BrightnessMultiplier, z, stage.x, stage.y, ready });
			Assert.True(hm.GetExeAutofocus());
			// Asking again for the lens already in place leaves ready at 1, so the callback is not
			// run for a no-op change.
			hm.ChangeLens((int)objectiveID.fortyX, out errormsg, s => ready++);
			Assert.Equal(1, ready);
			// Changing to fourX with a null callback is accepted and is expected to clear the
			// autofocus flag that fortyX set.
			hm.ChangeLens((int)objectiveID.fourX, out errormsg, null);
			Assert.False(hm.GetExeAutofocus());
		}

		[Fact]
		public void HomesAndMovesTheTurret()
		{
			hardwareManager hm = Rig.Start();
			string errormsg;
			int lens;
			hardwareType called = hardwareType.HARD_CCU;
			// The turret callback receives the hardware type, which should be btTurret.
			Assert.True(hm.MoveTurret(3, (t, s) => called = t, null));
			hm.GetCurrentLens(out lens, out errormsg);
			Assert.Equal(3, lens);
			Assert.Equal(hardwareType.btTurret, called);
			hm.HomeLens();
			// HomeLens returns before the turret finishes, so the test waits for the manager's
			// threads before reading the lens.
			Rig.WaitForThreads(hm);
			hm.GetCurrentLens(out lens, out errormsg);
			Assert.Equal(1, lens);
			// Marking the turret device Busy makes GetCurrentLens refuse with the
			// lens-change-in-progress message.
			Rig.Device<Objective2>(hm).CurrentState = hardwareState.Busy;
			Assert.False(hm.GetCurrentLens(out lens, out errormsg));
			Assert.Equal(Rig.Msg(msgID.CHGLENSINPROG, "Turret"), errormsg);
			// Setting the state for fortyX is expected to land on the Objective3 device.
			hm.SetLensPositionState((int)objectiveID.fortyX, hardwareState.Faulted);
			Assert.Equal(hardwareState.Faulted, Rig.Device<Objective3>(hm).CurrentState);
		}

		[Fact]
		public void MapsObjectivesAndTurretPositionsThroughTheTurretFile()
		{
			hardwareManager hm = Rig.Start();
			int position, objective;
			float mag;
			hm.GetLensPosition((int)objectiveID.fourX, out position, out mag);
			hm.GetObjective(2, out objective);
			Assert.Equal(new object[] { 4, 4f, (int)objectiveID.twentyX }, new object[] { position, mag, objective });
			// Corrupting turretconfig.xml after startup still breaks the next lookup, so
			// GetObjective reads the file on each call.
			File.WriteAllText(Path.Combine(Rig.Folder, "turretconfig.xml"), "<broken");
			// The failure is a plain Exception whose message names the calling method and the
			// file.
			Exception e = Assert.Throws<Exception>(() => hm.GetObjective(2, out objective));
			Assert.Equal(Rig.Msg(msgID.XMLFILE, "HM:GetObjective", "turretconfig.xml"), e.Message);
		}

		[Fact]
		public void ReportsLensInformation()
		{
			hardwareManager hm = Rig.Start();
			string errormsg;
			int next;
			float ratio;
			Assert.True(hm.CheckObjKnockStage(600f, out errormsg));
			// The overload with an explicit objective refuses 100 for fortyX, while 600 passes for
			// the current lens.
			Assert.False(hm.CheckObjKnockStage(100f, (int)objectiveID.fortyX, out errormsg));
			Assert.True(hm.GetNextHighestMag(0f, out next, out errormsg));
			Assert.Equal((int)objectiveID.twentyX, next);
			// getMagIncrease from the current lens to fourX is expected to give a ratio of 0.4.
			Assert.True(hm.GetLensInfo(hardwareCommands.getMagIncrease, 0, (int)objectiveID.fourX, 0, out next, out ratio, out errormsg));
			Assert.Equal(0.4f, ratio);
		}

		[Fact]
		public void MagnifierTellsStageAndFocusAndSetsBrightness()
		{
			hardwareManager hm = Rig.Start();
			hm.LensMagnifier = true;
			Assert.True(Rig.Device<Stage>(hm).magnifier && Rig.Device<Focus>(hm).magnifier);
			Assert.Equal(1.25f, hm.BrightnessMultiplier);
			hm.LensMagnifier = false;
			Assert.False(Rig.Device<Focus>(hm).magnifier);
			// 0.8 is the reciprocal of 1.25, so turning the magnifier off undoes the brightness
			// factor it applied.
			Assert.Equal(0.8f, hm.BrightnessMultiplier);
		}

		[Fact]
		public void MovesFocus()
		{
			hardwareManager hm = Rig.Start();
			Focus focus = Rig.Device<Focus>(hm);
			string errormsg;
			float z;
			hardwareType called = hardwareType.HARD_CCU;
			Assert.True(hm.SetFocusEx(1000, true, true));
			// From 1000, two delta steps are expected to reach 600, which matches two steps of the
			// 200 that GetFocusDeltaZ reports in ReadsFocus.
			Assert.True(hm.MoveFocusDelta(0, 1, 2));
			Assert.Equal(600f, focus.z);
			Assert.True(hm.FocusParZUV(1, out errormsg));
			// The test expects 715 after asking for 600 + 100, 15 more than requested, following
			// FocusParZUV.
			Assert.True(hm.MoveFocusEx(focus.z + 100, 5));
			Assert.Equal(715f, focus.z);
			// A turret offset change of -15 moves focus by that amount: 715 - 15 = 700.
			hm.turretCallback(callbackAction.TurretObjOffsetChange, -15, 0);
			Assert.Equal(700f, focus.z);
			Assert.True(hm.FocusParfocal(0, 1, 0, 450, out errormsg, (t, s) => called = t));
			Assert.Equal(new object[] { 450f, hardwareType.btFocus }, new object[] { focus.z, called });
			// A depth-of-focus move with a null argument leaves the position at the parfocal 450.
			Assert.True(hm.MoveFocusDoF(null, 2f, out z, false));
			Assert.Equal(450f, z);
			Assert.True(hm.MoveFocusAFStart(out z));
			Assert.Equal(400f, z);
			Assert.True(hm.HomeFocus(null, out errormsg));
			Assert.Equal(0f, focus.z);
		}

		[Fact]
		public void FocusIsRefusedWhenBusyElsewhereOrFaulted()
		{
			hardwareManager hm = Rig.Start();
			string errormsg;
			// Putting an unstarted Thread in the private chgLensThread field makes the manager
			// treat a lens change as under way, and SetFocus is refused.
			typeof(hardwareManager).GetField("chgLensThread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(hm, new Thread(() => { }));
			Assert.False(hm.SetFocus(100));
			// The field is cleared again so that the next refusal comes from the grabby flag
			// alone.
			typeof(hardwareManager).GetField("chgLensThread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(hm, null);
			hm.SetGrabbyInUse(true);
			Assert.False(hm.SetFocusEx(100, false, false));
			hm.SetGrabbyInUse(false);
			// With Focus faulted, every move is refused, and HomeFocus reports the
			// instrument-faulted message.
			Rig.Device<Focus>(hm).CurrentState = hardwareState.Faulted;
			Assert.False(hm.SetFocus(100));
			Assert.False(hm.MoveFocusEx(100, 5));
			Assert.False(hm.HomeFocus(null, out errormsg));
			Assert.Equal(Rig.Msg(msgID.INSTFAULTED, "Focus"), errormsg);
		}

		[Fact]
		public void StatusCallbackSetsTheWaitEventOfItsInstrument()
		{
			hardwareManager hm = Rig.Start();
			ManualResetEvent[] events = (ManualResetEvent[])typeof(hardwareManager).GetField("manualEvents", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hm);
			// All events are reset first, so any event found set afterwards was set by the
			// callbacks below.
			foreach(ManualResetEvent e in events) e.Reset();
			hm.hwstatusCallback(hardwareType.btFocus, hardwareState.Ready);
			hm.hwstatusCallback(hardwareType.btLaser, hardwareState.Ready);
			// Only the event at index 2 is expected to be set; the laser Ready leaves indexes 0
			// and 1 unset.
			Assert.Equal(new[] { false, false, true }, new[] { events[0].WaitOne(0), events[1].WaitOne(0), events[2].WaitOne(0) });
		}

		[Fact]
		public void ReadsFocus()
		{
			hardwareManager hm = Rig.Start();
			Focus focus = Rig.Device<Focus>(hm);
			float z, min, max;
			float[] values;
			bool tripped;
			// The display offset is set on the device and reported through ZDisplayOffset, while
			// the position read stays 350.
			focus.displayOffset = 12f;
			hm.SetFocus(350);
			Assert.True(hm.GetCurrentFocusPositionEx(out z, true));
			Assert.Equal(new[] { 350f, 12f }, new[] { z, hm.ZDisplayOffset });
			Assert.True(hm.GetCurrentFocusPositionMem(out z, false));
			Assert.Equal(350f, z);
			hm.GetFocusRanges(out min, out max);
			Assert.Equal(new[] { 0f, 10000f, 200f }, new[] { min, max, hm.GetFocusDeltaZ() });
			hm.GetFocusDoF(out values);
			Assert.Equal(focus.depthOfFocus, values);
			hm.GetAutofocusParam(out values);
			Assert.Equal(focus.afParams, values);
			Assert.True(hm.GetFocusLimitStatus(out tripped));
			Assert.False(tripped);
			// 10500 lies beyond the reported 10000 maximum, and the limit status is then expected
			// to report tripped.
			hm.SetFocus(10500);
			hm.GetFocusLimitStatus(out tripped);
			Assert.True(tripped);
		}

		[Fact]
		public void KeepsSavedFocusPositions()
		{
			hardwareManager hm = Rig.Start();
			float z;
			hm.SetFocus(400);
			// SetFocusPosition redefines the current position: after it the readout is 1000
			// although the focus was at 400.
			Assert.True(hm.SetFocusPosition(1000));
			hm.GetCurrentFocusPosition(out z);
			Assert.Equal(1000f, z);
			// The current 1000 is stored in slot 2, and after moving to 0 both the read and the
			// move use that slot.
			Assert.True(hm.FocusSetSavedIndex(2));
			hm.SetFocus(0);
			Assert.True(hm.FocusGetSavedPosition(2, out z));
			Assert.Equal(1000f, z);
			Assert.True(hm.MoveFocusSaved(2, out z));
			Assert.Equal(1000f, Rig.Device<Focus>(hm).z);
		}

		[Fact]
		public void SavesAndRestoresHardwareSettings()
		{
			hardwareManager hm = Rig.Start();
			string errormsg;
			float brightness, z;
			int power;
			hm.SetFocus(300);
			hm.FocusSetSavedIndex(1);
			hm.SetFocus(700);
			// Slot 1 holds 300 and slot 0 holds 700 when the settings are saved.
			hm.FocusSetSavedIndex(0);
			hm.SetLampPower(70);
			hm.SetCurrentBrightness(90);
			hm.ChangeLens((int)objectiveID.twentyX, out errormsg, null);
			// 135 is one and a half times the 90 brightness set before changing to twentyX.
			Assert.Equal(135f, hm.GetNewBrightness());
			Assert.True(hm.Shutdown(out errormsg), errormsg);
			string saved = Rig.Read("recentsaved.xml");
			// A new rig gets the saved file copied in before startup, so the restore reads what
			// the earlier shutdown wrote.
			hm = Rig.Start(f => File.WriteAllText(Path.Combine(f, "recentsaved.xml"), saved));
			hm.RestoreHardwareSettings(out brightness);
			hm.GetCurrentFocusPosition(out z);
			hm.GetLampPower(out power);
			// The restored focus is 300, the value in slot 1, not the 700 last set, and slot 0
			// still holds 700.
			Assert.Equal(new object[] { 60f, 300f, 70 }, new object[] { brightness, z, power });
			hm.FocusGetSavedPosition(0, out z);
			Assert.Equal(700f, z);
		}
	}
}
