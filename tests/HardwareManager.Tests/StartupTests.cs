/*
 * Covers startup, shutdown and firmware-level behaviour: the comm session, homing, saved settings
 * and the log, each firmware fault that refuses startup, and simulation mode. It also tests the
 * firmware version, status and memory calls, and the control unit used on its own. The last test
 * checks that the manager's loader flags follow the type names listed in hardwareload.xml.
 */
using System;
using CommonTypesParms;
using FileManager;
using HardwareBase;
using JH.CommBase;
using Xunit;

namespace HardwareManager.Tests
{
	public class StartupTests
	{
		[Fact]
		public void StartsOnTheAnsweringPortHomesAndShutsDown()
		{
			// With the configured port changed from 2 to 7, startup is still expected to open a
			// session.
			hardwareManager hm = Rig.Start(f => Rig.Edit("commport.xml", "<port>2</port>", "<port>7</port>"));
			Assert.True(comPort.SessionOpen);
			Assert.Equal(0.625f, hm.MicronsPerStep);
			Assert.Equal(2f, hm.PixelsPerMicron[2, 0]);
			float x, y, z, crpos;
			crPosition crEx;
			string errormsg;
			int lens;
			hm.GetCurrentStagePosition(out x, out y, true);
			hm.GetCurrentFocusPosition(out z);
			hm.GetCurrentLens(out lens, out errormsg);
			hm.GetCurrentCapRobotPosition(out crpos, out crEx, out errormsg);
			Assert.Equal(new object[] { 0f, 0f, 0f, 1, crPosition.home }, new object[] { x, y, z, lens, crEx });
			Assert.True(hm.Shutdown(out errormsg), errormsg);
			// After shutdown the cap robot is expected parked at 8000.
			hm.GetCurrentCapRobotPosition(out crpos, out crEx, out errormsg);
			Assert.Equal(8000f, crpos);
			Assert.Contains("<float>50</float>", Rig.Read("recentsaved.xml"));
			Assert.Contains("Hardware manager initialized", Rig.Read("hardwaremanager.log"));
			// an unreadable cap robot file gives the default park position, and shutdown goes on
			hm = Rig.Start(f => Rig.Edit("caprobotconfig.xml", "<", "?"));
			Assert.True(hm.Shutdown(out errormsg), errormsg);
		}

		[Theory]
		[InlineData("StageBump", msgID.ST_STAGEBUMP)]
		[InlineData("CapLimit", msgID.HB_CAPLIMIT)]
		[InlineData("FullStop", msgID.HB_FULLSTOP)]
		[InlineData("Silent", msgID.NOINIT)]
		public void FirmwareFaultRefusesStartUp(string flag, msgID expected)
		{
			hardwareManager hm = Rig.Create();
			// The named static comPort fault flag is set by reflection after Create's reset and
			// before Initialize, and each flag maps to the message expected in its row.
			typeof(comPort).GetField(flag).SetValue(null, true);
			string errormsg;
			Assert.False(hm.Initialize(out errormsg));
			Assert.Equal(Rig.Msg(expected), errormsg);
		}

		[Fact]
		public void SimulationStartsWithoutDrivingHardware()
		{
			hardwareManager hm = Rig.Start(f => Rig.Edit("commport.xml", "<simulate>0</simulate>", "<simulate>1</simulate>"));
			string errormsg, version;
			float x, y;
			// In simulation the move reports success, but the stage readout stays 0 and the
			// firmware version is empty.
			Assert.True(hm.MoveStage(stageMoveType.absolute, 9000, 9000, null, out errormsg, false, false));
			Assert.True(hm.GetFirmwareVersion(out version));
			hm.GetCurrentStagePosition(out x, out y, true);
			Assert.Equal(new object[] { "", 0f }, new object[] { version, x });
		}

		[Fact]
		public void ReadsFirmwareVersionAndSystemStatus()
		{
			hardwareManager hm = Rig.Start();
			string version;
			bool bump, limit, stop;
			Assert.True(hm.GetFirmwareVersion(out version));
			Assert.Equal(comPort.Version, version);
			// The flag is raised after startup, so the status read reports the limit without
			// having blocked initialization.
			comPort.CapLimit = true;
			Assert.True(hm.GetFirmwareSystemStatus(out bump, out limit, out stop));
			Assert.Equal(new[] { false, true, false }, new[] { bump, limit, stop });
		}

		[Fact]
		public void StoresAndReadsFirmwareMemoryWithItsSignRules()
		{
			hardwareManager hm = Rig.Start();
			// Fourteen values, negatives included, are expected to round-trip unchanged.
			int[] values = { 1, -2, 3, 4, 5, 6, -700, 800, -350, 10, 11, -12000, -13, -14 };
			int[] read;
			Assert.True(hm.StoreFirmwareMem(values));
			Assert.True(hm.GetFirmwareMem(out read));
			Assert.Equal(values, read);
			// Making element 8 positive is refused, as is an array of 13 values instead of 14.
			values[8] = 350;
			Assert.False(hm.StoreFirmwareMem(values));
			Assert.False(hm.StoreFirmwareMem(new int[13]));
		}

		[Fact]
		public void ControlUnitResetsAndTerminates()
		{
			// Create is called only for its folder and its reset of the comPort flags; no manager
			// is used here.
			Rig.Create();
			comPort port = new comPort(2400, "2", false, "", 50, 10);
			port.log = new fileManager(Rig.Folder).errorLogger;
			port.Init("2", comPort.enmCOMMode.SYNC);
			CCU ccu = new CCU();
			ccu.firmwareComm = port;
			Assert.True(ccu.Initialize());
			Assert.True(comPort.SessionOpen);
			// A full stop raised after the session opens is cleared by the reset command, and the
			// control unit's shutdown closes the session.
			comPort.FullStop = true;
			HardwareParameters parms;
			ccu.Execute(hardwareAction.ACTION_WRITE, hardwareCommands.CMD_CCU_RESET, null, out parms);
			Assert.False(comPort.FullStop);
			Assert.True(ccu.Shutdown());
			Assert.False(comPort.SessionOpen);
		}

		[Fact]
		public void LoaderFlagsFollowTheTypeNames()
		{
			hardwareManager hm = Rig.Start();
			string[] names;
			string errormsg;
			// The default load list gives the enhanced UV laser and no Nikon Ti stand, and the
			// third available lens is Objective1.
			Assert.True(hm.uvEnhancedLaser && !hm.NikonTiBase);
			hm.GetAvailableLenses(out names, out errormsg);
			Assert.Equal("Hardware.Objective1", names[2]);
			// The replacement renames the laser type, closes that element and opens a new one for
			// the stand, so both types are listed.
			hm = Rig.Start(f => Rig.Edit("hardwareload.xml", "Hardware.UVLaserEnhanced", "Hardware.UVLaser</typeName></assemblyTypeName><assemblyTypeName><assemblyName>HardwareManager</assemblyName><typeName>Hardware.NikonTiStand"));
			Assert.True(hm.NikonTiBase && !hm.uvEnhancedLaser);
			// Without the enhanced laser, turning it on is refused.
			Assert.False(hm.TurnOnEhancedLaser());
		}
	}
}
