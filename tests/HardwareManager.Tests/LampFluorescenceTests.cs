/*
 * Exercises the manager's lamp, diffuser, light path, fluorescence unit, condenser and filter
 * turret calls against the devices it loads. Each test starts its own manager through Rig.Start.
 * Each test drives it through the public methods and then checks the result in one of two ways: by
 * reading the value back through a getter, or by reaching the loaded device object through
 * Rig.Device.
 */
using System;
using CommonTypesParms;
using FileManager;
using Hardware;
using Xunit;

namespace HardwareManager.Tests
{
	public class LampFluorescenceTests
	{
		[Fact]
		public void DrivesTheLampAndDiffuser()
		{
			hardwareManager hm = Rig.Start();
			int power, onoff, diffpos;
			float mult;
			Assert.True(hm.SetLampOn(1));
			Assert.True(hm.SetLampPower(70));
			// The diffuser is moved by casting the enum to int; the readback below expects
			// position 2 for infrared.
			Assert.True(hm.MoveLampDiffuser((int)diffPosition.infrared));
			hm.GetLampPwrOnDiff(out power, out onoff, out diffpos);
			Assert.Equal(new[] { 70, 1, 2 }, new[] { power, onoff, diffpos });
			// Power is read twice: GetLampOnOff fills it first and GetLampPower overwrites it, so
			// the assertion checks the value from GetLampPower.
			hm.GetLampOnOff(out power, out onoff);
			hm.GetLampPower(out power);
			Assert.Equal(new[] { 70, 1 }, new[] { power, onoff });
			// The Ex move hands back the brightness multiplier, and the manager's
			// BrightnessMultiplier property is expected to hold the same value afterwards.
			Assert.True(hm.MoveLampDiffuserEx(diffPosition.visable1, out mult));
			hm.GetDiffPosition(out diffpos);
			Assert.Equal(new object[] { 1, 1f / 0.6f, 1f / 0.6f }, new object[] { diffpos, mult, hm.BrightnessMultiplier });
			Assert.True(hm.GetBrightnessMultiplier(brightnessID._10x, brightnessID._40x, out mult));
			Assert.Equal(2.5f, mult);
		}

		[Fact]
		public void LightPathReadsBackItsSelection()
		{
			hardwareManager hm = Rig.Start();
			LightPathSelection port;
			Assert.True(hm.GetLightPath(out port));
			Assert.Equal(LightPathSelection.top, port);
			Assert.True(hm.SetLightPath(LightPathSelection.side));
			Assert.True(hm.GetLightPath(out port));
			Assert.Equal(LightPathSelection.side, port);
		}

		[Fact]
		public void DrivesTheFluorescenceUnit()
		{
			hardwareManager hm = Rig.Start();
			string errormsg, version;
			fluorUnitStatus status;
			fluorGetValues values;
			// The unit starts uninitialized; only FluorInitDevice flips FluorInitialized.
			Assert.False(hm.FluorInitialized());
			Assert.True(hm.FluorInitDevice(out errormsg));
			Assert.True(hm.FluorInitialized());
			// A timed exposure is refused while the lamp is off, and the reason comes back as the
			// error text.
			Assert.False(hm.FluorRunTimedExp(out errormsg));
			Assert.Equal("lamp is off", errormsg);
			// The four calls short-circuit with &&, so if one fails the later ones are not made
			// and errormsg holds that failure.
			Assert.True(hm.FluorConnect(out errormsg) && hm.FluorTurnLampOn(true, out errormsg) && hm.FluorShutterOpen(true, out errormsg) && hm.FluorLockPanel(true, out errormsg));
			Assert.True(hm.FluorRunTimedExp(out errormsg) && hm.FluorClearAlarm(out errormsg));
			Assert.True(hm.FluorGetStatus(out status));
			Assert.True(status.connected && status.lampOn && status.shutterOpen && status.panelLocked && !status.alarm);
			// One successful timed exposure should leave the device's exposure counter at exactly
			// 1.
			Assert.Equal(1, Rig.Device<Fluorescence>(hm).exposures);
			Assert.True(hm.FluorSetIntensity(40) && hm.FluorSetExposureTime(200));
			hm.FluorSetting(true, true);
			Assert.True(hm.GetFluorOn());
			Assert.True(hm.FluorGetSettings(out values));
			Assert.Equal(new object[] { 40, 200, true }, new object[] { values.intensity, values.exposureTime, values.timedExposure });
			hm.FluorSetTimedExposure(false);
			// The memory read is expected to show timedExposure cleared by the call just before
			// it.
			hm.FluorGetSettingsMem(out values);
			Assert.False(values.timedExposure);
			Assert.True(hm.FluorGetVersion(out version));
			Assert.Equal("FL 1.4", version);
			Assert.True(hm.FluorGetSnapshotPosition());
		}

		[Fact]
		public void MissingFluorescenceUnitIsNamed()
		{
			// The edit lambda ignores its folder argument because Unload edits through Rig.Folder,
			// which Create assigns before running the edit.
			hardwareManager hm = Rig.Start(f => Rig.Unload("Fluorescence"));
			string errormsg;
			hm.FluorConnect(out errormsg);
			Assert.Equal(Rig.Msg(msgID.INSTNOTFND, "fluorescence"), errormsg);
		}

		[Fact]
		public void SelectsCondenserAndFilterOnTheirTurrets()
		{
			hardwareManager hm = Rig.Start();
			int[] types;
			bool ph, dic;
			Assert.True(hm.SelectCondenser(CondenserType.DIC));
			Assert.Equal((int)CondenserType.DIC, Rig.Device<Condenser>(hm).selected);
			// Selecting none is refused on both turrets, here and for the filter below.
			Assert.False(hm.SelectCondenser(CondenserType.none));
			Assert.True(hm.GetCondenserTurretSetup(out types));
			Assert.Equal(Rig.Device<Condenser>(hm).turret, types);
			Assert.True(hm.GetPhDICSetup(out ph, out dic));
			Assert.True(ph && dic);
			Assert.True(hm.SelectFluoFilter(FluorescenceType.FITC));
			Assert.False(hm.SelectFluoFilter(FluorescenceType.none));
			Assert.True(hm.GetFluoTurretSetup(out types));
			Assert.Equal(new[] { 1, 2, 3 }, types);
		}
	}
}
