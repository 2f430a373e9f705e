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
			hm.GetCurrentCapRobotPosition(out crpos, out crEx, out errormsg);
			Assert.Equal(8000f, crpos);
			Assert.Contains("<float>50</float>", Rig.Read("recentsaved.xml"));
			Assert.Contains("Hardware manager initialized", Rig.Read("hardwaremanager.log"));
		}
	}
}
