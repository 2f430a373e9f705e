// STAND-IN for the condenser turret and the fluorescence filter changer (devices on the
// microscope): a turret of types, of which one is selected.
using System;
using CommonTypesParms;
using FileManager;
using HardwareBase;

namespace Hardware
{
	public class Condenser : Device
	{
		public int[] turret = { (int)CondenserType.brightField, (int)CondenserType.phaseContrast, (int)CondenserType.DIC };
		public int selected;

		public Condenser() : base(hardwareType.btCondenser)
		{
		}

		protected Condenser(hardwareType type, int[] types) : base(type)
		{
			turret = types;
		}

		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters p, out HardwareParameters parms)
		{
			parms = p;
			if(action == hardwareAction.write && command == hardwareCommands.focusparfocal)
			{
				// only a type on the turret can be selected
				if(Array.IndexOf(turret, p.intValue1) < 0) return false;
				selected = p.intValue1;
				return Done();
			}
			if(action == hardwareAction.read && command == hardwareCommands.initialize)
			{
				p.O = turret.Clone();
				p.intValue1 = (Array.IndexOf(turret, (int)CondenserType.DIC) >= 0 ? 1 : 0);
				p.intValue2 = (Array.IndexOf(turret, (int)CondenserType.phaseContrast) >= 0 ? 1 : 0);
				return true;
			}
			return false;
		}
	}

	public class FluoFilterChanger : Condenser
	{
		public FluoFilterChanger() : base(hardwareType.btFluoFltChgr, new int[] { (int)FluorescenceType.DAPI, (int)FluorescenceType.FITC, (int)FluorescenceType.TRITC })
		{
		}
	}
}
