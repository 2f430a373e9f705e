// STAND-IN for the objective turret (a device on the microscope): one instrument per turret
// position, ID = position, sharing the turret's position (0 = unknown until moved). The
// magnifications come from turretconfig.xml.
using System;
using System.IO;
using System.Xml.Serialization;
using CommonTypesParms;
using FileManager;
using HardwareBase;

namespace Hardware
{
	public class Objective : Device
	{
		public static int turretPosition = 0;
		// depth to which a lens clears the stage
		public float minZDelta = 500f;
		private turretLens[] lenses;

		public Objective(int position) : base(hardwareType.btTurret)
		{
			ID = position;
		}

		public override bool Initialize()
		{
			turretPosition = 0;
			using(FileStream fs = new FileStream(files.GetXMLFilename(XMLFile.turret, false), FileMode.Open, FileAccess.Read))
				lenses = ((turretSerializer)new XmlSerializer(typeof(turretSerializer)).Deserialize(fs)).Lenses;
			return base.Initialize();
		}

		private turretLens Lens(int objective)
		{
			foreach(turretLens lens in lenses)
				if((int)lens.objective == objective) return lens;
			return null;
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			turretLens lens = Lens(p.intValue1);
			if(action == hardwareAction.write && command == hardwareCommands.cutboundaries)
			{
				// Selecting a position here just records it and reports Ready at once; nothing
				// turns.
				turretPosition = ID;
				if(statuscallbackMethod != null) statuscallbackMethod(hardwareType.btTurret, hardwareState.Ready);
				return true;
			}
			if(action != hardwareAction.read) return false;
			switch(command)
			{
				case hardwareCommands.getObjective:
					p.Objective = turretPosition;
					return true;
				case hardwareCommands.getMagIncrease:
					turretLens newLens = Lens(p.intValue2);
					if(lens == null || newLens == null) return false;
					p.singleValue1 = newLens.magnification / lens.magnification;
					return true;
				case hardwareCommands.getNextHighestMag:
					if(lens == null) return false;
					turretLens next = null;
					foreach(turretLens l in lenses)
						if(l.magnification > lens.magnification && (next == null || l.magnification < next.magnification)) next = l;
					if(next == null) return false;
					p.intValue1 = (int)next.objective;
					p.singleValue1 = next.magnification;
					return true;
				case hardwareCommands.getMinZDeltaButKnockStage:
					if(lens == null) return false;
					// a lens knocks the stage when it goes deeper than it clears
					bool knocks = p.singleValue1 > minZDelta;
					p.singleValue1 = minZDelta;
					return knocks;
			}
			return false;
		}
	}

	public class Objective1 : Objective { public Objective1() : base(1) {} }
	public class Objective2 : Objective { public Objective2() : base(2) {} }
	public class Objective3 : Objective { public Objective3() : base(3) {} }
	public class Objective4 : Objective { public Objective4() : base(4) {} }
}
