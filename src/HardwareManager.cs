/*
 * Coordinates instrument objects loaded by type name (stage, focus, objective turret, lasers, cap
 * robot, lamp, fluorescence, trackball) that share one controller serial port. Initialize runs
 * first and needs fileMgr and container set: it picks a port, loads, initializes and homes the
 * instruments and reads stage calibration. Most public methods find the first instrument of a type
 * in the instruments array, send it one command through Execute with a HardwareParameters bag and
 * copy results to out parameters. Cutting, capturing, lens changes and container moves run on
 * background threads held in fields, with trackball mode switched off around motion. A timer
 * heartbeat polls status, reports changes through a delegate and flags critical failures to every
 * instrument.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Collections;
using JH.CommBase;
using CommonTypesParms;
using Hardware;
using HardwareBase;
using LicenseOptions;
using ContainerManager;
using FileManager;
namespace HardwareManager
{
	[Guid("16fe2bfc-7ebc-4d22-a6bf-691abe2d6862"), 
	ProgIdAttribute("HardwareManager.hardwareManager")]
	public class hardwareManager
	{
		/// <summary>
		/// Completion callback shared by every background operation: CutPoints, CapturePoints,
		/// ChangeLens, PickupContainer and DropContainer all store their delegate here. Starting a
		/// second operation before the first ends overwrites it. The cut, capture and lens change
		/// threads invoke it with Ready and then clear it.
		/// </summary>
		private instrumentDelegate thrDelegate;
		/// <summary>
		/// Non-null while a lens change or lens homing thread runs; each thread sets it back to
		/// null itself. Initialize polls it to wait for homing, SetFocus refuses to move while it
		/// is set, ChangeLens starts nothing while it is set, and ThreadRunning counts it.
		/// </summary>
		private Thread chgLensThread;
		private int thrnewLens;
		/// <summary>
		/// Non-null while a cut or capture thread runs. KillCurrentOperation uses it to decide
		/// whether to turn the trackball back on, StageStopOperation only acts while it is set, and
		/// CheckLaserStatus and the heartbeat change their behaviour while it is set.
		/// </summary>
		private Thread capcutThread;
		/// <summary>
		/// Hands the caller's point list to the cut or capture thread; after the stage command it
		/// holds the list the stage returned, and it is set to null when the thread ends.
		/// </summary>
		private ArrayList points;
		/// <summary>
		/// Caller's result object; the worker thread writes errorstr and pointsdone into it at the
		/// end, so CutPoints and CapturePoints need a non-null ccResult.
		/// </summary>
		private CutCaptureResult thrResult;
		private Thread caprobotThread;
		/// <summary>
		/// When false, Initialize skips homing the stage, turret and focus and its result then
		/// comes from homing the cap robot.
		/// </summary>
		public bool bDoHome = true;
		/// <summary>
		/// Type name of each loaded instrument at the same index as its slot in instruments, null
		/// where creation failed; filled by LoadOptions and copied out by GetAvailableLenses.
		/// </summary>
		private string[] instrumentTypeNames = null;
		public int maxObjectives = 6;
		/// <summary>
		/// Calibration table indexed by objective (the CurrentObjective value cast to int) and by
		/// magnifier state (column 0 without the 15X magnifier, column 1 with it). Filled from the
		/// stage XML in Initialize or by SetStagePixelPerMicron, and read by every pixel and micron
		/// conversion.
		/// </summary>
		public float[,] PixelsPerMicron = new float[7, 2];
		/// <summary>
		/// Multiplied by the current PixelsPerMicron entry to give GetCurrentObjMagnification;
		/// replaced from the stage XML during Initialize.
		/// </summary>
		private float DisplayMicronPerPixel = 264f;
		/// <summary>
		/// Shared controller port chosen by GetCCUPort. Its log object supplies the not-found and
		/// kill messages used across the class, so most methods expect Initialize to have set it.
		/// </summary>
		private comPort firmwareComm = null;
		public ContainerManager.containerManager container = null;
		private FileManager.fileManager _fileMgr = null;
		protected objectiveID _CurrentObjective = objectiveID.tenX;
		protected objectiveID _SavedObjective = objectiveID.unknown;
		/// <summary>
		/// Recomputed in Initialize from the stage XML; see the formula there.
		/// </summary>
		protected float _MicronsPerStep = 1000f;
		/// <summary>
		/// Updated as a side effect of every GetCurrentFocusPositionEx call from the focus reply.
		/// </summary>
		private float _ZDisplayOffset = 0f;
		protected bool _LensMagnifier = false;
		protected float _BrightnessMultiplier = 1f;
		private bool _hwInterlockBypass = false;
		public bool swInterlockBypass = false;
		public bool uvirLaserOn = false;
		/// <summary>
		/// Last reported interlock bit mask from the heartbeat. Starting at -1, which no mask in
		/// the range 0 to 15 can equal, makes the first good laser status read always report.
		/// </summary>
		private int CurrentLaserBypassState = -1;
		private bool _capWeightPresent = false;
		private bool _trackballChecked = false;
		/// <summary>
		/// Anything other than Normal stops the heartbeat from doing further work; set only through
		/// SetHardwareFailureState.
		/// </summary>
		protected hardwareCriticalState _CriticalState = hardwareCriticalState.Normal;
		/// <summary>
		/// Set by LoadOptions when any configured type name starts with the prefix held in the next
		/// field.
		/// </summary>
		protected bool _NikonTiBase = false;
		private string NikonTiNameBegins = "Hardware.NikonTi";
		/// <summary>
		/// Set by LoadOptions when a configured type name equals the string in the next field; that
		/// instrument is also kept in enhancedLaserInstrument for the enhanced laser methods at the
		/// end of the class.
		/// </summary>
		protected bool _uvEnhancedLaser = false;
		private string _uvEnhancedLaserStr = "Hardware.UVLaserEnhanced";
		private Instrument enhancedLaserInstrument = null;
		/// <summary>
		/// Read from the commport XML in Initialize. When true, most methods return success at once
		/// without touching any instrument, and GetCCUPort starts its port scan at 1.
		/// </summary>
		private bool simulate = false;
		/// <summary>
		/// Fixed table of instrument slots, searched linearly by type. LoadOptions resets
		/// maxInstruments to the number of configured entries, so every loop in the class stops at
		/// that count rather than at the array length.
		/// </summary>
		private Instrument[] instruments = new Instrument[40];
		private int maxInstruments = 40;
		/// <summary>
		/// Controller instrument kept outside the instruments array; it answers firmware version,
		/// system status and memory requests and is initialized once per candidate port and again
		/// in Initialize.
		/// </summary>
		private CCU insCCU = new CCU();
		/// <summary>
		/// Cached slot of the UV laser, set by CutPointsThr; hwmanagerCallback returns without
		/// acting while it is still -1.
		/// </summary>
		private int iuvlaser = -1;
		/// <summary>
		/// Cached slot of the IR laser, set by CapturePointsThr; hwmanagerCallback returns without
		/// acting while it is still -1.
		/// </summary>
		private int iirlaser = -1;
		/// <summary>
		/// Cached stage slot, set by MoveStageEx and MoveStageRel, so later express moves skip the
		/// search.
		/// </summary>
		private int istage = -1;
		/// <summary>
		/// Signalled by hwstatusCallback: index 0 for the turret, 1 for the stage, 2 for the focus.
		/// </summary>
		private ManualResetEvent[] manualEvents = new ManualResetEvent[] { new ManualResetEvent(false), new ManualResetEvent(false), new ManualResetEvent(false) };
		private bool TrackballOn = false;
		/// <summary>
		/// Current region number and stage step limits. SetStageRegionInfo and StageParcent fill
		/// them from the stage reply, and SetTrackball hands them to the trackball so its motion
		/// stays inside the region; the defaults apply until a region is set.
		/// </summary>
		private int curRegion = 0;
		private float minRegStepX = 100000f;
		private float maxRegStepX = 250000f;
		private float minRegStepY = 100000f;
		private float maxRegStepY = 250000f;
		/// <summary>
		/// Set by callers while they use the focus. GrabbyInUse makes SetFocusEx refuse; FocusInUse
		/// makes MoveStageEx skip; either one blocks turning the trackball on and makes the
		/// heartbeat skip its controller poll.
		/// </summary>
		private bool GrabbyInUse = false;
		private bool FocusInUse = false;
		private bool MovingContainer = false;
		/// <summary>
		/// Set during each lens change by GetMagIncreased and read back through GetExeAutofocus.
		/// </summary>
		private bool ObjMagIncreased = false;
		private bool FluorOn = false;
		private bool FluorTimedExposure = false;
		private float FluorSnapX = 0f;
		private float FluorSnapY = 0f;
		/// <summary>
		/// Positions saved before a lens change or a cut so they can be restored afterwards.
		/// lastknownObj at -1 means nothing is saved; ChangeLensThread saves only then and resets
		/// it to -1 at its end, so if a change ends early the old values stay and the next change
		/// restores to them.
		/// </summary>
		private int lastknownObj = -1;
		private int lastknownPos = 0;
		private float lastknownX = 0f;
		private float lastknownY = 0f;
		private float lastknownZ = 0f;
		/// <summary>
		/// Stage Y offset computed by KnockStage during a lens change; 0 means no offset is in
		/// effect, and ChangeLensThread resets it to 0 after each change.
		/// </summary>
		private float safeY = 0f;
		private bool thrTrackballOn = false;
		private int stageMicronsPerSecond = 0;
		private int UVPower = 0;
		private bool thrMoveZUVOffset = true;
		private float thrmicronX = 0f;
		private float thrmicronY = 0f;
		private bool thrCapweight = false;
		private bool thrWeightOn = true;
		/// <summary>
		/// Persisted settings: [0] is focus saved position 1, [1] is focus saved position 0, [2] is
		/// lamp power and [3] is base brightness. SaveHardwareSettings fills and writes them;
		/// RestoreHardwareSettings reads and applies them.
		/// </summary>
		private float[] savedSettings = new float[4];

		public hardwareManager() {}

		public FileManager.fileManager fileMgr
		{
			get { return _fileMgr; }
			set { _fileMgr = value; }
		}
		public objectiveID CurrentObjective
		{
			get { return _CurrentObjective; }
			set { _CurrentObjective = value; }
		}
		public objectiveID SavedObjective
		{
			get { return _SavedObjective; }
			set { _SavedObjective = value; }
		}
		public float MicronsPerStep
		{
			get { return _MicronsPerStep; }
			set { _MicronsPerStep = value; }
		}
		public float ZDisplayOffset
		{
			get { return _ZDisplayOffset; }
		}
		/// <summary>
		/// Setting this stores the flag first, so later conversions pick column 1 of
		/// PixelsPerMicron, and then tells the stage and focus about the magnifier and recomputes
		/// the brightness multiplier; exceptions from the instruments propagate to the caller.
		/// </summary>
		public bool LensMagnifier
		{
			get { return _LensMagnifier; }
			set
			{
				_LensMagnifier = value;
				Set15XMagnifierParXYZ(_LensMagnifier);
			}
		}
		public float BrightnessMultiplier
		{
			get { return _BrightnessMultiplier; }
			set { _BrightnessMultiplier = value; }
		}
		public bool InterlockBypass
		{
			get { return _hwInterlockBypass; }
			set { _hwInterlockBypass = value; }
		}
		public bool CapWeightPresent
		{
			get { return _capWeightPresent; }
		}
		public bool TrackballChecked
		{
			get { return _trackballChecked; }
			set { _trackballChecked = value; }
		}
		public hardwareCriticalState CriticalState
		{
			get { return _CriticalState; }
		}
		public bool NikonTiBase
		{
			get { return _NikonTiBase; }
		}
		public bool uvEnhancedLaser
		{
			get { return _uvEnhancedLaser; }
		}

		/// <summary>
		/// Brings the hardware up in a fixed order: port settings from XML, a working controller
		/// port, the instrument list, controller and firmware status checks, each instrument's
		/// Initialize, light path, cap robot home, optional stage, turret and focus homing, then
		/// stage calibration from XML. Any failure closes the ports and returns false with errormsg
		/// set; success returns the result of the last homing step.
		/// </summary>
		public bool Initialize(out string errormsg)
		{
			errormsg = "";
			bool bret = false;
			if(fileMgr != null) fileMgr.errorLogger.WriteToLog(msgID.HWMINIT);
			string xmlname = fileMgr.GetXMLFilename(XMLFile.commport, false);
			// OpenOrCreate creates an empty file when none exists, so Deserialize then throws and
			// the defaults below stay in use.
			FileStream reader = new FileStream(xmlname, FileMode.OpenOrCreate);
			string port  = "2" ;
			string checksum = "";
			int baudRate = 2400;
			int s364     = 50;
			int sCCU     = 10;
			int maxports = 20;
			try
			{
				XmlSerializer xmlreader = new XmlSerializer(typeof(commPortSerializer));
				commPortSerializer s = (commPortSerializer)xmlreader.Deserialize(reader);
				reader.Close();
				simulate = (s.simulate == 0 ? false : true);
				port     = s.port;
				baudRate = s.baudRate;
				checksum = s.checksum;
				s364     = s.StepperDelay;
				sCCU     = s.CCUDelay;
			}
			catch(System.Exception exc)
			{
				errormsg = exc.Message;
				reader.Close();
			}
			// GetCCUPort scans candidate ports until the controller answers and hands the open
			// port back through firmwareComm.
			if(!GetCCUPort(baudRate, port, simulate, checksum, s364, sCCU, maxports, out firmwareComm, out errormsg))
			{
				return bret;
			}
			//Load instruments into instrument array
			LoadOptions();

			try
			{
				//Intialize instruments
				insCCU.firmwareComm = firmwareComm;
				if(!insCCU.Initialize())
				{
					errormsg = fileMgr.errorLogger.GetMessage(msgID.INITCCU);
					if(fileMgr != null) fileMgr.errorLogger.WriteToLog(errormsg);
				}
				else
				{
					bool fwStageBump   = false;
					bool fwCapLimit    = false;
					bool fwFullStop    = false;

					// bret becomes true only when the status read succeeds and no fault flag is
					// set; a failed read leaves bret false with an empty errormsg. Only the first
					// set flag is reported, in the order stage bump, cap limit, full stop.
					if(GetFirmwareSystemStatus(out fwStageBump, out fwCapLimit, out fwFullStop))
					{
						if(fwStageBump  || fwCapLimit  || fwFullStop)
						{
							if(fwStageBump)
							{
								errormsg = fileMgr.errorLogger.GetMessage(msgID.ST_STAGEBUMP);
								fileMgr.errorLogger.WriteToLog(msgID.ST_STAGEBUMP);
							}
							else if(fwCapLimit)
							{
								errormsg = fileMgr.errorLogger.GetMessage(msgID.HB_CAPLIMIT);
								fileMgr.errorLogger.WriteToLog(msgID.HB_CAPLIMIT);
							}
							else if(fwFullStop)
							{
								errormsg = fileMgr.errorLogger.GetMessage(msgID.HB_FULLSTOP);
								fileMgr.errorLogger.WriteToLog(msgID.HB_FULLSTOP);
							}
						}
						else bret = true;
					}
				}
				if(!bret)
				{
					CloseCommPorts();
					return bret;
				}
				int insid;
				// Instruments without a port of their own get the shared one; ones that already
				// have a port just get the logger. The first instrument that fails to initialize
				// stops the loop and its LastMessageString becomes errormsg.
				for(insid = 0; insid < maxInstruments; insid++)
				{
					if(instruments[insid] != null)
					{
						if(instruments[insid].firmwareComm == null)
						{
							instruments[insid].firmwareComm = firmwareComm;
						}
						else instruments[insid].firmwareComm.log = fileMgr.errorLogger;
						instruments[insid].files = fileMgr;
						bret = instruments[insid].Initialize();
						if(!bret) 
						{
							errormsg = instruments[insid].LastMessageString;
							break;
						}
					}
				}
				if(!bret)
				{
					CloseCommPorts();
					return bret;
				}
				//must initially set light path to top
				SetLightPath(LightPathSelection.top);
				// Cap robot homing comes before any stage or focus motion; its result is what
				// Initialize returns when bDoHome is false.
				bret = HomeCapRobot(null, out errormsg);

				if(bDoHome)
				{
					bret = HomeStage(null, out errormsg);
					// HomeLens only starts a thread; the poll below waits in 100 ms steps until
					// that thread clears chgLensThread, so focus homing starts after the turret is
					// home. In simulate no thread is started and the loop ends at once.
					HomeLens();
					while(chgLensThread != null)
						Thread.Sleep(100);
					bret = HomeFocus(null, out errormsg);
				}
				xmlname = fileMgr.GetXMLFilename(XMLFile.stage, false);
				FileStream reader1;
				// A failed read of the stage XML is rethrown here and lands in the outer catch,
				// which closes the ports and returns false.
				reader1 = new FileStream(xmlname, FileMode.OpenOrCreate, FileAccess.Read);
				XmlSerializer xmlreader;
				stageSerializer s;
				try
				{
					xmlreader = new XmlSerializer(typeof(stageSerializer));
					s = (stageSerializer)xmlreader.Deserialize(reader1);
					reader1.Close();
				}
				catch(System.Exception exc)
				{
					reader1.Close();
					throw exc;
				}
				s.GetPixelsPerMicron(ref PixelsPerMicron);
				DisplayMicronPerPixel = s.DisplayMicronPerPixel;
				// Microns per motor step is microns per revolution divided by full steps per
				// revolution times two to the power of the step resolution. Example: 1000 microns
				// per revolution, 200 full steps and resolution 3 give 1000 / (200 * 8) = 0.625.
				MicronsPerStep        = s.MicronPerRound / (float)(s.FullStepsPerRound * Math.Pow(2,s.StepResolution));
				// Sends the slide or point region under the current stage position to the stage,
				// which also sets the trackball limits.
				FindCurrentStageRegion();
				if(fileMgr != null) fileMgr.errorLogger.WriteToLog(msgID.HWMDONE);
			}
			catch(System.Exception exc)
			{
				CloseCommPorts();
				errormsg = exc.Message;
				bret = false;
				return bret;
			}

			return bret;
		}

		/// <summary>
		/// Closes the private ports of instruments that own one, then the shared controller port if
		/// it is open; firmwareComm must already be set.
		/// </summary>
		private void CloseCommPorts()
		{
			//Close comm ports
			for(int i = 0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].OwnComPort)
				{
					instruments[i].firmwareComm.Close();
				}
			}
			if(firmwareComm.IsOpen)	firmwareComm.Close();
		}

		/// <summary>
		/// Parks the cap robot, stops the heartbeat and disposes its timer, turns the trackball
		/// off, saves focus, lamp and brightness settings, parks the cap robot again, shuts down
		/// every instrument and closes the ports. An exception in either block makes the result
		/// false; errormsg keeps the last message set. After this the heartbeat timer cannot be
		/// started again.
		/// </summary>
		public bool Shutdown(out string errormsg)
		{
			bool bret = true;
			errormsg = "";

			// Move caprobot out of view
			MoveCapRobot(GetCapRobotParkPos(),null, out errormsg);

			// In simulate the park call above has already returned without acting, so nothing else
			// needs doing.
			if(simulate) return true;

			try
			{
				StopCCUHeartBeat();
				ccuHeartbeatTimer.Dispose();
				SetTrackball(false, null);
			}
			catch(System.Exception exc)
			{
				errormsg = exc.Message;
				bret = false;
			}

			try
			{
				// Save settings: Objective, Focus position, stage position, Lamp power/diffuser position
				SaveHardwareSettings();

				// Move caprobot out of view
				MoveCapRobot(GetCapRobotParkPos(),null, out errormsg);
				// Shut down instruments
				int insid;
				for(insid = 0; insid < maxInstruments; insid++)
				{
					if(instruments[insid] != null)
					{
						instruments[insid].Shutdown();
					}
				}

				CloseCommPorts();
			}
			catch(System.Exception exc)
			{
				errormsg = exc.Message;
				bret = false;
			}
			return bret;
		}

		/// <summary>
		/// Reads the stage position in microns without parfocal adjustment. Inside a slide it sends
		/// that slide's corner and size to the stage; otherwise it sends a zero-size region at the
		/// point itself, region 0.
		/// </summary>
		public void FindCurrentStageRegion()
		{
			float x, y;
			string errormsg;
			int slide=0;
			float width = 0f, height = 0f, slidex = 0f, slidey = 0f;

			if(GetCurrentStagePositionEx(out x, out y, true, false))
			{

				container.GetSlideIDAtPosition(x, y, ref slide);
				if(slide > 0)
				{
					container.GetSlideInfo(slide, ref slidex, ref slidey, ref width, ref height);
					SetStageRegionInfo(slide, slidex, width, slidey, height, out errormsg);
				}
				else 
					SetStageRegionInfo(0, x, 0, y, 0, out errormsg);
			}
		}

		/// <summary>
		/// Does nothing unless a background thread is running. It turns the trackball off, aborts
		/// the lens change and cap robot threads and halts their instruments, and always halts
		/// stage and focus, which ends the stage command of a running cut or capture. The trackball
		/// is turned back on only when no cut or capture thread is set, because that thread
		/// restores the trackball itself when it ends.
		/// </summary>
		public bool KillCurrentOperation()
		{
			if(simulate || !ThreadRunning()) return true;

			bool tbstate = TrackballOn;
			if(tbstate) SetTrackball(false, null);
			fileMgr.errorLogger.WriteToLog(msgID.HWMKILLOP);
			if(chgLensThread != null)
			{
				chgLensThread.Abort();
				chgLensThread = null;
				HaltInstrument(hardwareType.btTurret);
			}
			if(caprobotThread != null)
			{
				caprobotThread.Abort();
				caprobotThread = null;
				HaltInstrument(hardwareType.btCapRobot);
			}
			HaltInstrument(hardwareType.btStage);
			HaltInstrument(hardwareType.btFocus);
			fileMgr.errorLogger.WriteToLog(msgID.HWMKILLDONE);
			if(tbstate && capcutThread == null)
				SetTrackball(true, null);
			return true;
		}
		/// <summary>
		/// Kills the command thread of the first instrument of the given type only and logs the
		/// kill; returns true in every case.
		/// </summary>
		public bool HaltInstrument(hardwareType hwtype)
		{
			if(simulate) return true;
			//Shut down instruments
			for(int i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == hwtype)
				{
					string verify = firmwareComm.log.GetLogMessage(msgID.HLTASK);
					firmwareComm.log.WriteToLog(String.Format(verify, hwtype));
					instruments[i].KillCommandThread();
					break;
				}
			}
			return true;
		}
		/// <summary>
		/// Asks every instrument of the type to reload its configuration and returns the last
		/// result, or true when none is loaded.
		/// </summary>
		public bool GetConfigParameters(hardwareType hwtype)
		{
			bool bret = true;
			//Get config parameters for Instruments
			for(int i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == hwtype)
				{
					bret = instruments[i].GetConfigParameters();
				}
			}
			return bret;
		}

		/// <summary>
		/// Uses the non-short-circuit OR, so all three thread fields are read on every call.
		/// </summary>
		public bool ThreadRunning()
		{
			return (chgLensThread != null) | (capcutThread != null) | (caprobotThread != null);
		}
		public void SetGrabbyInUse(bool bstatus)
		{
			GrabbyInUse = bstatus;
		}
		public void SetFocusInUse(bool bstatus)
		{
			FocusInUse = bstatus;
		}
		public void SetMovingContainer(bool bmoving)
		{
			MovingContainer = bmoving;
		}
		/// <summary>
		/// Test-and-set: returns the previous flag and sets it when bmoving is true; passing false
		/// reads the flag and leaves it unchanged.
		/// </summary>
		public bool GetMovingContainer(bool bmoving)
		{
			bool oldSetting = MovingContainer;
			if(bmoving) MovingContainer = bmoving;
			return oldSetting;
		}
		public bool FindInstrument(hardwareType insType)
		{
			bool retBool = false;
			int i;
			//Ensure the instrument exists - latescript may not have the object
			for(i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == insType)
				{
					retBool = true;
					break;
				}
			}

			return retBool;
		}
		
		/// <summary>
		/// Negates and divides by the calibration for the current objective and magnifier. Example:
		/// 2.0 pixels per micron and pixel 100 give -50 microns; MicronToPixel maps -50 back to
		/// 100.
		/// </summary>
		public float PixelToMicron(int pixel)
		{
			return (-(float)pixel)/(this.PixelsPerMicron[(int)CurrentObjective, (_LensMagnifier ? 1 : 0)]);
		}

		public float MicronToPixel(float pMicron)
		{
			return (-pMicron * this.PixelsPerMicron[(int)CurrentObjective, (_LensMagnifier ? 1 : 0)]);
		}

		public float GetMicronsPerStep()
		{
			return MicronsPerStep;
		}
		/// <summary>
		/// Example: the default 264 display microns per pixel and 0.5 pixels per micron give a
		/// reported magnification of 132.
		/// </summary>
		public float GetCurrentObjMagnification()
		{
			return this.DisplayMicronPerPixel * this.PixelsPerMicron[(int)CurrentObjective, (_LensMagnifier ? 1 : 0)];
		}
		// Respond to hardware status messages
		public void hwstatusCallback(hardwareType hwType, hardwareState state)
		{
			switch(hwType)
			{
				case CommonTypesParms.hardwareType.btTurret:
					manualEvents[0].Set();
					break;
				case CommonTypesParms.hardwareType.btStage:
					manualEvents[1].Set();
					break;
				case CommonTypesParms.hardwareType.btFocus:
					manualEvents[2].Set();
					break;
				default:
					break;
			}
		}
		// Respond to action messages from turret
		public void turretCallback(callbackAction action, float param1, float param2)
		{
			if(action == callbackAction.TurretObjOffsetChange) 
			{ 
				// Change focus
				float zPos = 0f;
				if(GetCurrentFocusPositionEx(out zPos, false))
					SetFocusEx(zPos + param1, false, false);
			}
		}
		/// <summary>
		/// Action callback handed to the stage during cut and capture and to the cap robot during
		/// pickup and drop. Laser cases act only after CutPointsThr or CapturePointsThr has cached
		/// the laser slot. Each laser command passes whether the cap is in view as read at that
		/// moment; exceptions are caught and dropped.
		/// </summary>
		public void hwmanagerCallback(callbackAction action, float param1, float param2)
		{
			string errormsg = "";
			switch(action)
			{
				case callbackAction.TrackballUVLaserOn:
					HardwareParameters newUVParams = new HardwareParameters();
					try
					{
						if (iuvlaser < 0) return;
						// Pauses of 10 ms before and 300 ms after the UV on command keep the
						// firmware exchange paced during a cut; the existing note says the longer
						// wait serves the first pulse.
						Thread.Sleep(10);
						newUVParams.OnOff = (int)param1;
						newUVParams.boolValue = GetStageCapInView();
						instruments[iuvlaser].Execute(hardwareAction.write, hardwareCommands.trackballUVOn, newUVParams, out newUVParams);
						// set only for 1st time pulse
						Thread.Sleep(300);
					}
					catch(System.Exception exc)
					{
						errormsg = exc.Message;
					}
					break;
				case callbackAction.TrackballUVLaserSetPower:
					newUVParams = new HardwareParameters();
					try
					{
						if (iuvlaser < 0) return;
						newUVParams.Power = (int)param1;
						newUVParams.boolValue = GetStageCapInView();
						instruments[iuvlaser].Execute(hardwareAction.write, hardwareCommands.setlaserpower, newUVParams, out newUVParams);
					}
					catch(System.Exception exc)
					{
						errormsg = exc.Message;
					}
					break;
				case callbackAction.TrackballIRLaserPulse:
					HardwareParameters newIRParams = new HardwareParameters();
					try
					{
						if (iirlaser < 0) return;
						newIRParams.Power     = (int)param1;
						newIRParams.intValue2 = (int)param2;
						newIRParams.boolValue = true;
						instruments[iirlaser].Execute(hardwareAction.write, hardwareCommands.irlaserpulse, newIRParams, out newIRParams);
					}
					catch(System.Exception exc)
					{
						errormsg = exc.Message;
					}
					break;
				// Trackball motion arrives as an absolute relative-move of the stage.
				case callbackAction.TrackballMovePosition:
					MoveStageRel(stageMoveType.absolute, param1, param2, null, out errormsg);
					break;
				case callbackAction.continuousTopCalibrationStatus:
				case callbackAction.objLensStatus:
				case callbackAction.laserShowStatus:
				case callbackAction.laserDiodeRecalStatus:
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// Returns true without starting anything in simulate or when the cap robot fork is not up,
		/// so true does not prove a cut ran. Otherwise it stores the arguments in fields and starts
		/// CutPointsThr at highest priority. The caller's ccResult must be non-null, and completion
		/// is signalled through iDelegate.
		/// </summary>
		public bool CutPoints(ref ArrayList inpoints, int instageMicronsPerSecond, int inUVPower, bool moveZUV, ref CutCaptureResult ccResult, instrumentDelegate iDelegate)
		{
			if(simulate || !CapRobotForkUp()) return true;

			// Make call async because 'points' is a large data structure
			// Caution: Copy structure so that calling method may free the original structure, if needed
			thrDelegate = iDelegate;
			points  = inpoints;
			thrResult = ccResult;
			stageMicronsPerSecond = instageMicronsPerSecond;
			UVPower = inUVPower;
			thrMoveZUVOffset = moveZUV;
			capcutThread = new Thread(new ThreadStart(CutPointsThr));
			capcutThread.Priority = System.Threading.ThreadPriority.Highest;
			capcutThread.Start();
			return true;
		}
		/// <summary>
		/// Finds the stage and the first UV laser, sets laser power and turns it on, records the
		/// stage XY (and Z when the UV offset is requested), applies the UV focus offset, and runs
		/// the stagecutpoints command, during which the stage calls hwmanagerCallback. It then
		/// moves back to the recorded XY and Z, fills the caller's result, invokes and clears the
		/// delegate, clears capcutThread and restores the trackball.
		/// </summary>
		public void CutPointsThr()
		{
			int instance = 0;
			string dummy, errstr = "";
			int pointsdone = 0;
			bool tbstate = TrackballOn;
			// The trackball is switched off for the whole cut; tbstate brings it back at the end.
			if(tbstate) SetTrackball(false, null);
			int insid;
			// Find stage instrument
			for(insid = 0; insid < maxInstruments; insid++)
				if(instruments[insid] != null && instruments[insid].Type == CommonTypesParms.hardwareType.btStage) break;
			// When the stage or laser is missing, the thread ends with the not-found text.
			if(insid == maxInstruments)
			{
				dummy = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errstr = String.Format(dummy, "stage");
				goto ended;
			}
			instance = insid;
			// Clears stage flags left over from an earlier cut, such as a stop request.
			instruments[instance].ResetSpecialFlags();
			// Find laser instrument
			for(insid = 0; insid < maxInstruments; insid++)
			{
				if(instruments[insid] != null && instruments[insid].Type == CommonTypesParms.hardwareType.btLaser)
				{
					try
					{
						HardwareParameters UVparams = new HardwareParameters();
						UVparams.Power = UVPower;
						UVparams.boolValue = GetStageCapInView();
						instruments[insid].Execute(hardwareAction.write, hardwareCommands.setlaserpower, UVparams, out UVparams);
						UVparams.OnOff = 1;
						UVparams.boolValue = GetStageCapInView();
						instruments[insid].Execute(hardwareAction.write, hardwareCommands.laserON, UVparams, out UVparams);

					}
					catch(System.Exception exc)
					{
						throw exc;
					}
					break;
				}
			}
			if(insid == maxInstruments)
			{
				dummy = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errstr = String.Format(dummy, "uv laser");
				goto ended;
			}
			iuvlaser = insid;
			// Recorded with microns and parfocal adjustment so MoveStage below can return to the
			// same spot.
			GetCurrentStagePositionEx(out lastknownX, out lastknownY, true, true);
			if(thrMoveZUVOffset)
			{
				GetCurrentFocusPositionEx(out lastknownZ, true);
				// A multiplier of 1 applies the UV focus offset for the current objective; the
				// saved Z is restored afterwards instead of removing the offset.
				FocusParZUV(1, out errstr);
			}
			//Perform the cutting
			errstr = firmwareComm.log.GetMessage(msgID.CUTTING);
			try
			{
				instruments[instance].actioncallbackMethod = new actionDelegate(hwmanagerCallback);
				HardwareParameters newParams = new HardwareParameters();
				newParams.O = points;
				newParams.intValue1 = stageMicronsPerSecond;
				newParams.Objective = (int)_CurrentObjective;
				// The stage returns the remaining points in O and the number of points done in
				// intValue1.
				instruments[instance].Execute(hardwareAction.write, hardwareCommands.stagecutpoints, newParams, out newParams);
				points = (ArrayList)newParams.O; pointsdone = newParams.intValue1;
			}
			catch(System.Exception exc)
			{
				errstr = exc.Message;
			}
			// Bring stage position back
			MoveStage(stageMoveType.absolute, lastknownX, lastknownY, null, out errstr, true, true);
			if(thrMoveZUVOffset) SetFocusEx(lastknownZ, true, false);

			// On this path the reported text is the cut-done message, replacing any message set
			// above.
			errstr = firmwareComm.log.GetMessage(msgID.CUTDONE);
		// Both missing-instrument cases jump here with pointsdone 0; the trackball is still
		// restored and the delegate still invoked.
		ended:
			thrResult.errorstr = errstr; thrResult.pointsdone = pointsdone;
			thrResult = null ; points = null;
			if(thrDelegate != null)
			{
				thrDelegate.Invoke(hardwareState.Ready);
				thrDelegate = null;
			}
			capcutThread = null;
			if(tbstate) SetTrackball(true, null);
		}
		/// <summary>
		/// Same start rules as CutPoints: returns true without starting in simulate or when the
		/// fork is not up, stores the arguments and starts CapturePointsThr at highest priority;
		/// ccResult must be non-null.
		/// </summary>
		public bool CapturePoints(ref ArrayList inpoints, ref CutCaptureResult ccResult, instrumentDelegate iDelegate)
		{
			if(simulate || !CapRobotForkUp()) return true;

			// Make call async because 'points' is a large data structure
			// Caution: Copy structure so that calling method may free the original structure, if needed

			thrDelegate = iDelegate;
			points  = inpoints;
			thrResult = ccResult;
			capcutThread = new Thread(new ThreadStart(CapturePointsThr));
			capcutThread.Priority = System.Threading.ThreadPriority.Highest;
			capcutThread.Start();
			return true;
		}
		/// <summary>
		/// Finds the stage and the IR laser, caches the IR slot for hwmanagerCallback, records
		/// stage XY and focus Z, then runs stagecapturepoints with the point list and current
		/// objective. The stage fires IR pulses through hwmanagerCallback; the thread then reports
		/// to the caller's result and delegate, clears capcutThread and restores the trackball.
		/// </summary>
		public void CapturePointsThr()
		{
			int instance = 0;
			string dummy, errstr = "";
			int pointsdone = 0;
			bool tbstate = TrackballOn;
			if(tbstate) SetTrackball(false, null);
			int insid;
			// Find stage instrument
			for(insid = 0; insid < maxInstruments; insid++)
				if(instruments[insid] != null && instruments[insid].Type == CommonTypesParms.hardwareType.btStage) break;
			if(insid == maxInstruments)
			{
				dummy = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errstr = String.Format(dummy, "stage");
				goto ended;
			}
			instance = insid;
			// Find instrument
			for(insid = 0; insid < maxInstruments; insid++)
				if(instruments[insid] != null && instruments[insid].Type == CommonTypesParms.hardwareType.btIRlaser) break;
			if(insid == maxInstruments)
			{
				dummy = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errstr = String.Format(dummy, "IR laser");
				goto ended;
			}
			iirlaser = insid;
			GetCurrentStagePositionEx(out lastknownX, out lastknownY, true, true);
			GetCurrentFocusPositionEx(out lastknownZ, true);

			//Perform the capturing
			try
			{
				instruments[instance].actioncallbackMethod = new actionDelegate(hwmanagerCallback);
				HardwareParameters newParams = new HardwareParameters();
				newParams.O = points;
				newParams.Objective = (int)_CurrentObjective;
				instruments[instance].Execute(hardwareAction.write, hardwareCommands.stagecapturepoints, newParams, out newParams);
				points = (ArrayList)newParams.O; pointsdone = newParams.intValue1;
			}
			catch(System.Exception exc)
			{
				errstr = exc.Message;
			}
			// On this path the reported text is the capture-done message, replacing any message
			// set above.
			errstr = firmwareComm.log.GetMessage(msgID.CAPDONE);
		ended:
			thrResult.errorstr = errstr; thrResult.pointsdone = pointsdone;
			thrResult = null ; points = null;
			if(thrDelegate != null)
			{
				thrDelegate.Invoke(hardwareState.Ready);
				thrDelegate = null;
			}
			capcutThread = null;
			if(tbstate) SetTrackball(true, null);
		}

		/// <summary>
		/// Returns false at once when the focus delta is not positive. Otherwise it asks the
		/// container whether moving from the current position (read in microns) to the target
		/// crosses a region boundary; if so it saves the focus Z into savFocus and lifts the focus
		/// by one delta. savFocus stays 500 when nothing was lifted.
		/// </summary>
		public bool StageCrossRegionFocusMove(float micronX, float micronY, out float savFocus)
		{
			bool retval = false;
			savFocus = 500;
			if(GetFocusDeltaZ() <= 0) return retval;
			float pixelX, pixelY;
			GetCurrentStagePosition(out pixelX, out pixelY, true);
			retval = container.PointCrossesRegion(pixelX, pixelY, micronX, micronY);
			if(retval)
			{
				GetCurrentFocusPositionEx(out savFocus, true);
				MoveFocusDelta((int)_CurrentObjective, (int)_CurrentObjective, 1);
			}
			return retval;
		}
		/// <summary>
		/// Absolute stage move. It returns true without moving when the fork is not up or in
		/// simulate; the trackball is switched off for the move and restored after. With
		/// checkCrossRegion, a positive focus delta and a path that crosses a region, it first
		/// sends the destination region, saves and lifts the focus, and after the move sets the
		/// focus back to the saved Z. A busy stage command is killed before the new one is sent.
		/// </summary>
		public bool MoveStage(stageMoveType typeMove, float micronX, float micronY, instrumentDelegate iDelegate, out string errormsg, bool adjParXY, bool checkCrossRegion)
		{
			bool retval = false;
			bool doRegion = false;
			int insid;
			errormsg = "";
			bool tbstate;
			float prevFocus = 500;

			// Move focus out if stage to cross region
			if(!CapRobotForkUp() || SimulateOrTrackball(true, false, out tbstate)) return true;
			if(checkCrossRegion)
			if(GetFocusDeltaZ() > 0)
			{
				float pixelX, pixelY;
				GetCurrentStagePosition(out pixelX, out pixelY, true);
				doRegion = container.PointCrossesRegion(pixelX, pixelY, micronX, micronY);
				if(doRegion)
				{
					int regionNumber = 0;
					container.GetSlideIDAtPosition(micronX, micronY, ref regionNumber);
					if(regionNumber > 0)
					{
						float regMicronX = 0, regMicronY = 0, regMicronLenX = 0, regMicronLenY = 0;
						container.GetSlideInfo(regionNumber, ref regMicronX, ref regMicronY, ref regMicronLenX, ref regMicronLenY);
						// The argument order is slide, x corner, x length, y corner, y length,
						// matching SetStageRegionInfo.
						SetStageRegionInfo(regionNumber, regMicronX, regMicronLenX, regMicronY, regMicronLenY, out errormsg);
					}
					else SetStageRegionInfo(0, micronX, 0, micronY, 0, out errormsg);

					GetCurrentFocusPositionEx(out prevFocus, true);
					MoveFocusDelta((int)_CurrentObjective, (int)_CurrentObjective, 1);
				}
			}
			// Move stage
			if(GetInstrument(hardwareType.btStage, true, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = iDelegate;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					newParams.PositionX = micronX;
					newParams.PositionY = micronY;
					newParams.typeMove  = typeMove;
					newParams.boolValue = adjParXY;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.bkmoveto, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
					retval = false;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "stage");
			}
			if(doRegion)
				SetFocusEx(prevFocus, true, false);
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		/// <summary>
		/// Express move for continuous control. It skips (returning true) in simulate, while the
		/// focus is in use, while a background thread runs or when the fork is not up, and returns
		/// false without queueing when the stage is busy. It holds hwmgrLock and does not touch the
		/// trackball.
		/// </summary>
		public bool MoveStageEx(float micronX, float micronY, out string errormsg)
		{
			bool retval = true;
			errormsg = "";

			if(simulate || FocusInUse) return true;

			lock (hwmgrLock)
			{
				if(ThreadRunning() || !CapRobotForkUp()) return true;
				int insid;
				// Uses the cached stage slot when one is known so repeated express moves skip the
				// search.
				if(istage != -1) insid = istage;
				else retval = GetInstrument(hardwareType.btStage, false, out insid);
				if(retval && insid < maxInstruments)
				{
					if(instruments[insid].CurrentState == hardwareState.Busy) return false;
					try
					{
						istage = insid;
						// The stage is marked Ready before the command so this express move is
						// accepted.
						instruments[insid].CurrentState = hardwareState.Ready;

						HardwareParameters newParams = new HardwareParameters();
						newParams.Objective = (int)_CurrentObjective;
						newParams.PositionX = micronX;
						newParams.PositionY = micronY;
						retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.stagerunexpressmoveto, newParams, out newParams);
					}
					catch(System.Exception exc)
					{
						errormsg = exc.Message;
						retval = false;
					}
				}
				else
				{
					string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
					errormsg = String.Format(verify, "stage");
				}
			}
			return retval;
		}
		/// <summary>
		/// Relative move of the stage; unlike MoveStage it does not check the fork, does not kill a
		/// busy stage and does no region crossing, though it still switches the trackball off for
		/// the move and restores it.
		/// </summary>
		public bool MoveStageRel(stageMoveType typeMove, float micronX, float micronY, instrumentDelegate iDelegate, out string errormsg)
		{
			bool retval = true;
			int insid;
			errormsg = "";
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hardwareType.btStage, false, out insid))
			{
				try
				{
					istage = insid;
					instruments[insid].commandEndMethod = iDelegate;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					newParams.PositionX = micronX;
					newParams.PositionY = micronY;
					newParams.typeMove  = typeMove;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.relmove, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
					retval = false;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "stage");
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		/// <summary>
		/// Sends the parcentric correction for an objective change to the stage with a status
		/// callback and no completion callback. A faulted stage returns false after restoring the
		/// trackball. The reply supplies the new region bounds, which are stored for the trackball.
		/// </summary>
		public bool StageParcent(int curobj, int newobj, float x, float y, out string errormsg, statusDelegate sDelegate)
		{
			bool retval = false;
			errormsg = "";
			int insid;
			bool tbstate;
			if(!CapRobotForkUp() || SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hardwareType.btStage, false, out insid))
			{
				if(instruments[insid].CurrentState == hardwareState.Faulted)
				{
					errormsg = String.Format(fileMgr.errorLogger.GetMessage(msgID.INSTFAULTED), "Stage");
					SimulateOrTrackball(true, tbstate, out tbstate);
					return false;
				}
				try
				{
					instruments[insid].commandEndMethod = null;
					instruments[insid].statuscallbackMethod = sDelegate;
					HardwareParameters newParams = new HardwareParameters();
					newParams.intValue1 = newobj;
					newParams.Objective = curobj;
					newParams.PositionX = x;
					newParams.PositionY = y;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.cutboundaries, newParams, out newParams);
					// cut boundaries (sets maxStepX, maxStepY, minStepX, minStepY)
					curRegion    = newParams.intValue1;
					maxRegStepX  = newParams.intValue1;
					maxRegStepY  = newParams.intValue2;
					minRegStepX  = newParams.singleValue1;
					minRegStepY  = newParams.singleValue2;
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "stage");
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		/// <summary>
		/// Homes the stage, killing any busy stage command first; the trackball is off during the
		/// command and restored after.
		/// </summary>
		public bool HomeStage(instrumentDelegate iDelegate, out string errormsg)
		{
			bool retval = false;
			errormsg = "";
			int insid;
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hardwareType.btStage, true, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = iDelegate;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.stageMoveHome, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}

			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		/// <summary>
		/// Gets current position of the stage in microns
		/// </summary>
		/// <param name="xpos"></param>
		/// <param name="ypos"></param>
		/// <param name="micronUnits"> obsolute, use GetCurrentStagePositionEx(out float xpos, out float ypos, bool micronUnits, bool adjParXY)</param> 
		public bool GetCurrentStagePosition(out float xpos, out float ypos, bool micronUnits)
		{
			return GetCurrentStagePositionEx(out xpos, out ypos, micronUnits, true);
		}
		/// <summary>
		/// Holds hwmgrLock. In trackball mode the position comes from the trackball instrument;
		/// otherwise from the stage. Microns are returned as read, or converted to pixels through
		/// MicronToPixel when micronUnits is false. A thrown exception gives false with 0, 0.
		/// </summary>
		public bool GetCurrentStagePositionEx(out float xpos, out float ypos, bool micronUnits, bool adjParXY)
		{
			bool retval = true;
			int insid;
			xpos = 0; ypos = 0;
			if(simulate) return true;
			lock (hwmgrLock)
			{
				if(TrackballOn)
				{
					retval = GetTrackballStagePosition(out xpos, out ypos, micronUnits, adjParXY);
					return retval;
				}
				for(insid=0; insid < maxInstruments; insid++)
				{
					if(instruments[insid] != null && instruments[insid].Type == CommonTypesParms.hardwareType.btStage)
					{
						try
						{
							HardwareParameters newParams = new HardwareParameters();
							newParams.boolValue = adjParXY;
							retval = instruments[insid].Execute(hardwareAction.read, hardwareCommands.stagemoveto, newParams, out newParams);
							if(!micronUnits) // pixel position
							{
								xpos = MicronToPixel(newParams.PositionX);
								ypos = MicronToPixel(newParams.PositionY);
							}
							else // micron position
							{
								xpos = newParams.PositionX;
								ypos = newParams.PositionY;
							}
						}
						catch(System.Exception exc)
						{
							string errormsg = exc.Message;
							retval = false;
						}
						break;
					}
				}
			}
			return retval;
		}
		/// <summary>
		/// The third argument is a getStagePositionOption, so these two calls bind to the overload
		/// below rather than to the one taking a bool.
		/// </summary>
		public bool GetCurrentStagePositionFw(out float xpos, out float ypos, bool adjParXY)
		{
			return GetCurrentStagePositionEx(out xpos, out ypos, CommonTypesParms.getStagePositionOption.fw, adjParXY);
		}
		public bool GetCurrentStagePositionMem(out float xpos, out float ypos, bool adjParXY)
		{
			return GetCurrentStagePositionEx(out xpos, out ypos, CommonTypesParms.getStagePositionOption.memory, adjParXY);
		}
		/// <summary>
		/// Get the stage positon.
		/// </summary>
		/// <param name="xpos"></param>
		/// <param name="ypos"></param>
		/// <param name="getOption">0 ( firmware, default) - Stage position from firmware
		///						   1 ( memory) - This s what it was last set to</param>
		/// <param name="adjParXY">true adjust for XY parfocality within Region boundaries (joystick operation); 
		///				   false do not adjust for XY parcentricity (pickup, drop etc. operation)</param>
		/// <returns></returns>

		public bool GetCurrentStagePositionEx(out float xpos, out float ypos, getStagePositionOption getOption, bool adjParXY)
		{
			bool retval = true;
			int insid;
			xpos = 0; ypos = 0;
			if(simulate) return true;
			lock (hwmgrLock)
			{
				if(TrackballOn)
				{
					retval = GetTrackballStagePosition(out xpos, out ypos, true, adjParXY);
					return retval;
				}
				for(insid=0; insid < maxInstruments; insid++)
				{
					if(instruments[insid] != null && instruments[insid].Type == CommonTypesParms.hardwareType.btStage)
					{
						try
						{
							HardwareParameters newParams = new HardwareParameters();
							newParams.boolValue = adjParXY;
							newParams.intValue1 = (int)getOption;
							retval = instruments[insid].Execute(hardwareAction.read, hardwareCommands.stagegetpositionex, newParams, out newParams);
							xpos = newParams.PositionX;
							ypos = newParams.PositionY;
						}
						catch(System.Exception exc)
						{
							string errormsg = exc.Message;
						}
						break;
					}
				}
			}
			return retval;
		}

		/// <summary>
		/// Gets current status of the stage motors as well as switch position
		/// </summary>
		/// <param name="statusx"></param>
		/// <param name="statusy"></param>
		/// <param name="switchx"></param>
		/// <param name="switchy"></param>
		public bool GetCurrentStageStatus(out int statusx, out int statusy, out int switchx, out int switchy)
		{
			bool retval = true;
			statusx = 0; statusy = 0;
			switchx = 0; switchy = 0;
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			for(int i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == CommonTypesParms.hardwareType.btStage)
				{
					try
					{
						HardwareParameters newParams = new HardwareParameters();
						retval = instruments[i].Execute(hardwareAction.read, hardwareCommands.stagestatus, newParams, out newParams);
						statusx = newParams.StatusX;
						statusy = newParams.StatusY;
						switchx = newParams.intValue1;
						switchy = newParams.intValue2;
					}
					catch(System.Exception exc)
					{
						string errormsg = exc.Message;
					}
					break;
				}
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		/// <summary>
		/// The stage returns the maximum speed in PositionX and the minimum in PositionY; both are
		/// cast to int, dropping fractions.
		/// </summary>
		public bool GetStageSpeedRange(stageMoveType typeMove, out int minspeedMicrons, out int maxspeedMicrons)
		{
			bool retval = false;
			minspeedMicrons = 0;
			maxspeedMicrons = 0;
			int insid;

			//Find the Stage instrument
			if(GetInstrument(hardwareType.btStage, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.typeMove = typeMove;
					retval = instruments[insid].Execute(hardwareAction.read, hardwareCommands.stagemovetypelimits, newParams, out newParams);
					maxspeedMicrons = (int)newParams.PositionX;
					minspeedMicrons = (int)newParams.PositionY;
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
					retval = false;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "stage");
			}

			return retval;
		}
		/// <summary>
		/// Returns true in every case; failures are only caught.
		/// </summary>
		public bool SetStageSpeed(stageMoveType typeMove, int micronspeed)
		{
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			int insid;
			if(GetInstrument(hardwareType.btStage, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.typeMove = typeMove;
					newParams.intValue1 = micronspeed;
					instruments[insid].Execute(hardwareAction.callback, hardwareCommands.stagesetmicrospermovetype, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "stage");
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return true;
		}
		/// <summary>
		/// The power goes to the stage instrument, not to a laser, as a callback-action command;
		/// returns true in every case.
		/// </summary>
		public bool SetStageCutItemPower(int cutpower)
		{
			int insid;
			if(GetInstrument(hardwareType.btStage, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.Power = cutpower;
					instruments[insid].Execute(hardwareAction.callback, hardwareCommands.setlaserpower, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "stage");
			}
			return true;
		}
		/// <summary>
		/// Stops only while a cut or capture thread is running; the stage ends its point list and
		/// the worker thread finishes normally.
		/// </summary>
		public void StageStopOperation()
		{
			if(capcutThread != null) SetStageMembers(hardwareMember.stopOperation, 0, 0, true);

		}

		/// <summary>
		/// Only IR shot position and IR top locate switch the trackball off around the call; the
		/// inner call receives true for adjParXY.
		/// </summary>
		public bool SetStageMembers(hardwareMember offsetType, float curXmicron, float curYmicron, bool adjParXY)
		{
			bool tbstate = TrackballOn;
			if(offsetType == hardwareMember.stageIRShotPosition || offsetType == hardwareMember.stageIRTopLocate) if(tbstate) SetTrackball(false, null);
			float x, y; bool bret = SetStageMembers(offsetType, curXmicron, curYmicron, out x, out y, true);
			if(offsetType == hardwareMember.stageIRShotPosition || offsetType == hardwareMember.stageIRTopLocate) if(tbstate) SetTrackball(true, null);
			return bret;
		}
		/// <summary>
		/// Chooses the stage command from the member. IR shot position and IR top locate keep the
		/// default lens offset command with intValue1 set to 1 or 2; any member not listed also
		/// uses the default command with 0. Exceptions leave the result false with zero outputs.
		/// </summary>
		public bool SetStageMembers(hardwareMember offsetType, float curXmicron, float curYmicron, out float micronX, out float micronY, bool adjParXY)
		{
			micronX = micronY = 0;
			bool retval = false;
			int insid;
			if(GetInstrument(hardwareType.btStage, false, out insid))
			{
				try
				{
					int offset = 0;
					hardwareCommands hwc = CommonTypesParms.hardwareCommands.stageLensOffset;
					if(offsetType == hardwareMember.stageCapPosition) 
					{
						hwc = CommonTypesParms.hardwareCommands.stagesetcapCoordinates;
					}
					else if(offsetType == hardwareMember.stagePixelOffset) 
					{
						hwc = CommonTypesParms.hardwareCommands.stageMicronOffset;
					}
					else if(offsetType == hardwareMember.stagePosition) 
					{
						hwc = CommonTypesParms.hardwareCommands.stagemoveto;
					}
					else if(offsetType == hardwareMember.stopOperation)
					{
						hwc = CommonTypesParms.hardwareCommands.stopOperation;
					}
					else if(offsetType == hardwareMember.stageIRShotPosition)
					{
						offset = 1;
					}
					else if(offsetType == hardwareMember.stageIRTopLocate)
					{
						offset = 2;
					}
					HardwareParameters newParams = new HardwareParameters();
					newParams.PositionX = curXmicron;
					newParams.PositionY = curYmicron;
					newParams.boolValue = adjParXY;
					newParams.intValue1 = offset;
					retval = instruments[insid].Execute(hardwareAction.callback, hwc, newParams, out newParams);
					micronX = newParams.PositionX;
					micronY = newParams.PositionY;
				}
				catch
				{
				}
			} 
			return retval;
		}
		public bool SetStagePosition(float stepX, float stepY, out float micronX, out float micronY)
		{
			return SetStageMembers(hardwareMember.stagePosition, stepX, stepY, out micronX, out micronY, true);
		}
		public bool SetStageCapPosition(float micronX, float micronY)
		{
			return SetStageMembers(hardwareMember.stageCapPosition, micronX, micronY, true);
		}
		/// <summary>
		/// The result of the cap coordinate read itself is used as whether the cap is in view; the
		/// laser commands send it in boolValue.
		/// </summary>
		public bool GetStageCapInView()
		{
			float x, y; string errormsg;
			return GetStageMembers(hardwareMember.stageCapPosition, out x, out y, out errormsg);

		}
		/// <summary>
		/// Converts the stage's key step with the same formula as PixelToMicron. Example: a key
		/// step of 40 at 2 pixels per micron gives -20.
		/// </summary>
		public float GetStageMoveByKey()
		{
			float x, y; string errormsg;
			GetStageMembers(hardwareMember.stageMoveByKey, out x, out y, out errormsg);
			return -x/(this.PixelsPerMicron[(int)CurrentObjective, (_LensMagnifier ? 1 : 0)]);
		}
		public float GetStageSpeed()
		{
			float x, y; string errormsg;
			GetStageMembers(hardwareMember.stageSpeed, out x, out y, out errormsg);
			return x;
		}

		/// <summary>
		/// Maps the member to a read command; members not listed, such as the IR offset, read the
		/// default lens offset command. The lens offset member reads the command that PulseIRLaser
		/// and KnockStage rely on for offsets.
		/// </summary>
		public bool GetStageMembers(hardwareMember offsetType, out float micronX, out float micronY, out string errormsg)
		{
			bool retval = false;
			errormsg = "";
			micronX = 0; micronY = 0;
			int insid;
			if(GetInstrument(hardwareType.btStage, false, out insid))
			{
				try
				{
					hardwareCommands hwc = CommonTypesParms.hardwareCommands.stageLensOffset;
					if(offsetType == hardwareMember.stageCapPosition) 
					{
						hwc = CommonTypesParms.hardwareCommands.stagegetcapCoordinates;
					}
					else if(offsetType == hardwareMember.stagePixelOffset) 
					{
						hwc = CommonTypesParms.hardwareCommands.stageMicronOffset;
					}
					else if(offsetType == hardwareMember.stageParXY) 
					{
						hwc = CommonTypesParms.hardwareCommands.stageGetParXY;
					}
					else if(offsetType == hardwareMember.stageMicronPerStep) 
					{
						hwc = CommonTypesParms.hardwareCommands.stageMicronsPerStep;
					}
					else if(offsetType == hardwareMember.stageLensOffset) 
					{
						hwc = CommonTypesParms.hardwareCommands.getMinZDeltaButKnockStage;
					}
					else if(offsetType == hardwareMember.stageSpeed) 
					{
						 hwc = CommonTypesParms.hardwareCommands.stagespeed;
					}
					else if(offsetType == hardwareMember.stageMoveByKey) 
					{
						hwc = CommonTypesParms.hardwareCommands.movebykey;
					}
					HardwareParameters newParams = new HardwareParameters();
					retval = instruments[insid].Execute(hardwareAction.read, hwc, newParams, out newParams);
					micronX = newParams.PositionX;
					micronY = newParams.PositionY;
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			} 
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "stage");
			}
			return retval;
		}

		/// <summary>
		/// Looks up the container location containing the point; when none does, the region is the
		/// point itself with zero size. The slide number sent is always 0.
		/// </summary>
		public bool SetStageRegionInfo(float x, float y, out string errormsg)
		{
			errormsg = "";
			float Xmax = 0, lenX = 0, Ymax = 0, lenY = 0;
			int slide=0; 
			CommonTypesParms.containerLocation cLocation = new CommonTypesParms.containerLocation();

			if(!container.GetLocationAtPoint(x, y, ref cLocation, ref Xmax, ref lenX, ref Ymax, ref lenY))
			{
				Xmax = x; Ymax = y; lenX = lenY = 0;
			}
			return SetStageRegionInfo(slide, Xmax, lenX, Ymax, lenY, out errormsg);
		}

		/// <summary>
		/// Sends the region to the stage with the current objective; the stage replies with its
		/// step limits, which are kept for the trackball. curRegion records the slide number passed
		/// in.
		/// </summary>
		public bool SetStageRegionInfo(int slide, float Xmax, float lenX, float Ymax, float lenY, out string errormsg)
		{
			bool retval = false;
			errormsg = "";
			int insid;
			if(GetInstrument(hardwareType.btStage, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.intValue1 = slide;
					// region x corner in microns
					newParams.PositionX = Xmax;
					newParams.singleValue1 = lenX;
					// region y corner in microns
					newParams.PositionY = Ymax;
					newParams.singleValue2= lenY;

					newParams.Objective = (int)_CurrentObjective;
					retval = instruments[insid].Execute(hardwareAction.callback, hardwareCommands.stagesetregioninfo, newParams, out newParams);
					// cut boundaries (sets maxStepX, maxStepY, minStepX, minStepY)
					curRegion    = slide;
					maxRegStepX  = newParams.intValue1;
					maxRegStepY  = newParams.intValue2;
					minRegStepX  = newParams.singleValue1;
					minRegStepY  = newParams.singleValue2;
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			} 
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "stage");
			}
			return retval;
		}

		public bool SetStageParcentricity(float[,] xymicrons)
		{
			bool retval = true;
			int insid;
			if(GetInstrument(hardwareType.btStage, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.O = xymicrons;
					retval = instruments[insid].Execute(hardwareAction.callback, hardwareCommands.StageOverrideParXY, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			} 
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "stage");
			}
			return retval;
		}
		/// <summary>
		/// Array.Copy treats both 2-D arrays as flat row-major sequences, so the source must hold
		/// at most 14 values laid out the same way.
		/// </summary>
		public void SetStagePixelPerMicron(float[,] pixelmicrons)
		{
			Array.Copy(pixelmicrons, 0, PixelsPerMicron, 0, pixelmicrons.Length);
		}

		public bool ShowIRLaser(bool turnOn)
		{
			bool retval = false;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btIRlaser, false, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = null;
					HardwareParameters newParams = new HardwareParameters();
					newParams.OnOff = (turnOn?1:0);
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.laserON, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "IR laser");
			}
			return retval;
		}
		/// <summary>
		/// Checks the IR laser status first and returns false if that read fails. If the diffuser
		/// is in the lowered position it is moved out with a 50 ms pause; the stage moves so that
		/// the target minus the IR offset is under the beam, the laser pulses, and the diffuser
		/// returns. Example: target x 1000 with offset 30 moves the stage to 970. Once the status
		/// read succeeds the result is true.
		/// </summary>
		public bool PulseIRLaser(float x, float y, int IRPower, int IRDuration)
		{
			laserStatus lstatrec;
			bool lstatOk = CheckLaserStatus(hardwareType.btIRlaser, out lstatrec);
			if(!lstatOk) return false;
			int lampOnOff, lampPower, diffpos = 0;
			string errormsg = "";
			GetLampPwrOnDiff(out lampPower, out lampOnOff, out diffpos);
			if(diffpos == (int)diffPosition.visable1) // down position
			{
				MoveLampDiffuserEx(diffPosition.visable); //out position
				Thread.Sleep(50);
			}
			float micronX, micronY;
			GetStageMembers(hardwareMember.stageIROffset , out micronX, out micronY, out errormsg);
			MoveStage(stageMoveType.absolute, x - micronX, y - micronY, null, out errormsg, true, false);
			PulseIRLaser(IRPower, IRDuration);
			Thread.Sleep(50);
			// restore diffuser position
			if(diffpos == (int)diffPosition.visable1)
				MoveLampDiffuserEx(diffPosition.visable1);
			else if(diffpos == (int)diffPosition.visable)
				MoveLampDiffuserEx(diffPosition.visable);
			else if(diffpos == (int)diffPosition.infrared)
				MoveLampDiffuserEx(diffPosition.infrared);

			return true;
		}
		/// <summary>
		/// Kills a busy IR command first and passes whether the cap is in view with the pulse.
		/// </summary>
		public bool PulseIRLaser(int power, int duration)
		{
			bool retval = false;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btIRlaser, true, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = null;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Power     = power;
					newParams.intValue2 = duration;
					newParams.boolValue = GetStageCapInView();
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.irlaserpulse, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "IR laser");
			}
			return retval;
		}
		public bool SetIRSpotParameters(IRLaserSettings settings, float spotsize, int IRPower, int IRDuration, int IRBias)
		{
			return SetIRSettingsEx(hardwareAction.callback, hardwareCommands.setIRSpotParameters, settings, spotsize, IRPower, IRDuration, IRBias);
		}
		public bool SetIRSettings(IRLaserSettings settings, int IRPower, int IRDuration, int IRBias)
		{
			return SetIRSettingsEx(hardwareAction.write, hardwareCommands.setirlaserpwr, settings, 0, IRPower, IRDuration, IRBias);
		}
		/// <summary>
		/// Shared sender for IR settings: settings object in O, power in Power, spot size in
		/// singleValue1, bias in intValue1, duration in intValue2.
		/// </summary>
		public bool SetIRSettingsEx(hardwareAction hwaction, hardwareCommands hwcmd, IRLaserSettings settings, float spotsize, int IRPower, int IRDuration, int IRBias)
		{
			bool retval = false;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btIRlaser, true, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = null;
					HardwareParameters newParams = new HardwareParameters();
					newParams.O         = settings;
					newParams.Power     = IRPower;
					newParams.singleValue1 = spotsize;
					newParams.intValue1 = IRBias;
					newParams.intValue2 = IRDuration;
					retval = instruments[insid].Execute(hwaction, hwcmd, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "IR laser");
			}
			return retval;
		}
		public bool GetIRSettings(IRLaserSettings settings, out int IRPower, out int IRDuration, out int IRBias)
		{
			bool retval = false;
			IRPower = 0; IRDuration = 0; IRBias = 0;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btIRlaser, false, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = null;
					HardwareParameters newParams = new HardwareParameters();
					retval = instruments[insid].Execute(hardwareAction.read, hardwareCommands.getIRLaserInfo, newParams, out newParams);
					IRPower   = newParams.Power;
					IRBias     = newParams.intValue1;
					IRDuration = newParams.intValue2;
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "IR laser");
			}
			return retval;
		}
		public bool CheckLaserStatus(hardwareType laserType, out laserStatus lstatus)
		{
			string errormsg;
			return CheckLaserStatus(laserType, out lstatus, out errormsg);
		}
		/// <summary>
		/// Reads whether the cap is in view, passes it with the status request and writes it into
		/// the result. While a cut or capture thread runs, laserOn also reads true whenever the cap
		/// is in view. A missing laser gives the IR text for the IR type and the UV text for any
		/// other type.
		/// </summary>
		public bool CheckLaserStatus(hardwareType laserType, out laserStatus lstatus, out string errormsg)
		{
			bool retval = false;
			errormsg = "";
			lstatus = new laserStatus();
			if(simulate) return true;
			int insid;
			if(GetInstrument(laserType, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					bool capline = GetStageCapInView();
					newParams.boolValue = capline;
					retval = instruments[insid].Execute(hardwareAction.read, hardwareCommands.laserstatus, newParams, out newParams);
					errormsg = newParams.stringValue;
					lstatus  = (laserStatus)newParams.O;
					lstatus.capInView = capline;
					if(this.capcutThread != null)
						lstatus.laserOn = capline || lstatus.laserOn;
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			else if(laserType == hardwareType.btIRlaser)
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "IR laser");
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "UV laser");
			}
			return retval;
		}
		/// <summary>
		/// The software bypass flag is stored before the simulate check, so it changes in simulate
		/// too.
		/// </summary>
		public bool SetLaserSoftwareBypass(hardwareType laserType, bool bypass)
		{
			bool retval = false;
			swInterlockBypass = bypass;
			if(simulate) return true;
			int insid;
			if(GetInstrument(laserType, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.boolValue = bypass;
					retval = instruments[insid].Execute(hardwareAction.callback, hardwareCommands.bypassinterlock, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else if(laserType == hardwareType.btIRlaser)
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "IR laser");
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "UV laser");
			}
			return retval;
		}
		/// <summary>
		/// firstUvOn is the laser's reply flag from the trackball UV command.
		/// </summary>
		public bool ShowUVLaser(bool turnOn, out bool firstUvOn)
		{
			bool retval = false;
			firstUvOn = false;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btLaser, false, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = null;
					HardwareParameters newParams = new HardwareParameters();
					newParams.OnOff = (turnOn?1:0);
					newParams.boolValue = GetStageCapInView();
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.trackballUVOn, newParams, out newParams);
					firstUvOn = newParams.boolValue;
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "UV laser");
			}
			return retval;
		}
		/// <summary>
		/// Sets power and then turns the laser on; the result is that of the on command.
		/// </summary>
		public bool SetUVSettings(int UVPower)
		{
			bool retval = false;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btLaser, false, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = null;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Power = UVPower;
					newParams.boolValue = GetStageCapInView();
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.setlaserpower, newParams, out newParams);
					newParams.OnOff = 1;
					newParams.boolValue = GetStageCapInView();
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.laserON, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "UV laser");
			}
			return retval;
		}
		/// <summary>
		/// Reads through the power command with a read action; getState asks the laser to also
		/// return whether UV is on.
		/// </summary>
		public bool GetUVSettings(out int UVPower, out int UVOnOff, bool getState, out bool uvStateON)
		{
			bool retval = false;
			uvStateON = false;
			UVOnOff = UVPower = 0;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btLaser, false, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = null;
					HardwareParameters newParams = new HardwareParameters();
					newParams.boolValue = getState;
					retval = instruments[insid].Execute(hardwareAction.read, hardwareCommands.setlaserpower, newParams, out newParams);
					UVPower = newParams.Power;
					UVOnOff = newParams.OnOff;
					uvStateON = newParams.boolValue;
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "UV laser");
			}
			return retval;
		}
		/// <summary>
		/// Stores the arguments in fields and starts PickupContainerThread; returns true at once,
		/// so the caller learns the outcome only through iDelegate.
		/// </summary>
		public bool PickupContainer(float micronX, float micronY, bool capweight, bool WeightOn, instrumentDelegate iDelegate, out string errormsg)
		{
			bool retval = true;
			errormsg = "";
			if(simulate) return true;
			thrWeightOn = WeightOn;
			thrCapweight = capweight;
			thrmicronX = micronX; thrmicronY = micronY; thrDelegate = iDelegate;
			caprobotThread = new Thread(new ThreadStart(PickupContainerThread));

			caprobotThread.Start();
			return retval;
		}
		/// <summary>
		/// Reads the fork offsets and moves the stage so the fork can reach the slide. Example:
		/// slide at x 5000 with fork offset 200 and fork length 3000 puts the stage at 8200. The
		/// cap robot is retracted first, a zero-size region at the target is set before and after
		/// the move, and the slide under the original point decides whether weight is used.
		/// </summary>
		public void PickupContainerThread()
		{
			string errormsg = "";
			bool tbstate = TrackballOn;
			if(tbstate) SetTrackball(false, null);

			int slide = 0;
			float newx, newy;
			float offsetX, offsetY, lengthX;
			// read caprobot fork parameters
			GetCapRobotForkOffsets(out offsetX, out offsetY, out lengthX);
			// move stage X out to pickup slide
			newx = thrmicronX + offsetX + lengthX;
			newy = thrmicronY + offsetY;
			bool bok;
			bok = MoveCapRobotEx((int)CommonTypesParms.crPosition.retract, null, out errormsg);
			if(!bok)
			{
				caprobotThread = null;
				if(tbstate) SetTrackball(true, null);
				return;
			}
			SetStageRegionInfo(0, newx, 0, newy, 0, out errormsg);
			// Moves to the cap position without parfocal adjustment or region crossing;
			// thrDelegate is attached as the stage completion callback.
			bok = MoveStage(stageMoveType.absoluteCapPos, newx, newy, thrDelegate, out errormsg, false, false);
			if(!bok)
			{
				caprobotThread = null;
				if(tbstate) SetTrackball(true, null);
				return;
			}
			SetStageRegionInfo(0, newx, 0, newy, 0, out errormsg);
			container.GetSlideIDAtPosition(thrmicronX, thrmicronY, ref slide);

			PickupContainer(slide, thrCapweight, thrWeightOn, thrDelegate, out errormsg);
			caprobotThread = null;
			if(tbstate) SetTrackball(true, null);
		}
		/// <summary>
		/// Weight is used only when a slide was found (iSlide greater than 0); capweight is sent as
		/// 0 or 1, and the cap robot reports actions through hwmanagerCallback.
		/// </summary>
		public bool PickupContainer(int iSlide, bool capweight, bool WeightOn, instrumentDelegate iDelegate, out string errormsg)
		{
			bool retval = false;
			errormsg = "";
			int insid;
			if(GetInstrument(hardwareType.btCapRobot, true, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					newParams.boolValue = (iSlide > 0 ? WeightOn : false);
					newParams.intValue1 = (capweight ? 1 : 0);
					instruments[insid].commandEndMethod = iDelegate;
					instruments[insid].actioncallbackMethod = new actionDelegate(hwmanagerCallback);
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.caprobotpickupcontainer, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "cap robot");
			}
			return retval;
		}

		/// <summary>
		/// Same start rules as the pickup overload: stores the arguments, starts
		/// DropContainerThread and returns true at once.
		/// </summary>
		public bool DropContainer(float micronX, float micronY, bool capweight, bool WeightOn, instrumentDelegate iDelegate, out string errormsg)
		{
			bool retval = true;
			errormsg = "";
			if(simulate) return true;
			thrWeightOn  = WeightOn;
			thrCapweight = capweight;
			thrmicronX = micronX; thrmicronY = micronY; thrDelegate = iDelegate;
			caprobotThread = new Thread(new ThreadStart(DropContainerThread));
			caprobotThread.Start();
			return retval;
		}
		/// <summary>
		/// Chains retract, move to the drop position, drop, move back with parfocal adjustment and
		/// region update, stopping at the first failure. Unlike pickup, the drop position adds only
		/// the fork offsets, not the fork length. The trackball is restored in every case.
		/// </summary>
		public void DropContainerThread()
		{
			bool success = false;
			string errormsg = "";
			bool tbstate = TrackballOn;
			if(tbstate) SetTrackball(false, null);

			int slide = 0;
			float newx = 0, newy = 0;
			float offsetX=0, offsetY=0, lengthX=0;
			// read caprobot fork parameters
			GetCapRobotForkOffsets(out offsetX, out offsetY, out lengthX);
			// move to drop slide from stage
			newx = thrmicronX + offsetX; 
			newy = thrmicronY + offsetY;
			success = MoveCapRobotEx((int)CommonTypesParms.crPosition.retract, null, out errormsg);
			if(success)
			{
				success = MoveStage(stageMoveType.absoluteCapPos, newx, newy, thrDelegate, out errormsg, false, false);
				SetStageRegionInfo(0, newx, 0, newy, 0, out errormsg);
			}
			if(success)
			{
				container.GetSlideIDAtPosition(thrmicronX, thrmicronY, ref slide);
				success = DropContainer(slide, thrCapweight, thrWeightOn, thrDelegate, out errormsg);
			}
			if(success)
			{// move stage back into view, IR is about to do a section
				success = MoveStage(stageMoveType.absolute, thrmicronX, thrmicronY, thrDelegate, out errormsg, true, false);
			}
			if(success)
			{
				float Xmax = 0, Ymax = 0, lenX = 0, lenY = 0;
				if(slide > 0)
				{
					// Argument order here is slide, x corner, y corner, x length, y length.
					container.GetSlideInfo(slide, ref Xmax, ref Ymax, ref lenX, ref lenY);
					SetStageRegionInfo(slide, Xmax, lenX, Ymax, lenY, out errormsg);
				}
				else SetStageRegionInfo(0, thrmicronX, 0, thrmicronY, 0, out errormsg);
			}
			caprobotThread = null;
			if(tbstate) SetTrackball(true, null);

		}
		public bool DropContainer(int iSlide, bool capweight, bool WeightOn, instrumentDelegate iDelegate, out string errormsg)
		{
			bool retval = false;
			errormsg = "";
			int insid;
			if(GetInstrument(hardwareType.btCapRobot, true, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					newParams.boolValue = (iSlide > 0 ? WeightOn : false);
					newParams.intValue1 = (capweight ? 1 : 0);
					instruments[insid].commandEndMethod = iDelegate;
					instruments[insid].actioncallbackMethod = new actionDelegate(hwmanagerCallback);
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.caprobotdropcontainer, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "cap robot");
			}
			return retval;
		}
		/// <summary>
		/// Moves the cap robot to a Z position in microns, killing a busy command first.
		/// </summary>
		public bool MoveCapRobot(float zmicrons, instrumentDelegate iDelegate, out string errormsg) // returns TRUE only if move is done
		{
			bool retval = false;
			errormsg = "";
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btCapRobot,true, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = iDelegate;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					newParams.PositionZ = zmicrons;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.bkmoveto, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "cap robot");
			}
			return retval;
		}
		// move cap robot z: name a position
		public bool MoveCapRobotEx(int crPos, instrumentDelegate iDelegate, out string errormsg) // returns true only if move is done
		{
			bool retval = false;
			errormsg = "";
			if(simulate) return true;
			int insid;
			// find cap robot instrument
			if(GetInstrument(hardwareType.btCapRobot,true, out insid))
			{
				try
				{
					instruments[insid].commandEndMethod = iDelegate;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					newParams.intValue1 = crPos;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.caprobotgotopos, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "cap robot");
			}
			return retval;
		}
		/// <summary>
		/// A faulted cap robot returns false without sending the home command.
		/// </summary>
		public bool HomeCapRobot(instrumentDelegate iDelegate, out string errormsg)
		{
			bool bret = false;
			errormsg = "";
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btCapRobot, true, out insid))
			{
				if(instruments[insid].CurrentState == hardwareState.Faulted)
				{
					string dummy = fileMgr.errorLogger.GetMessage(msgID.INSTFAULTED);
					errormsg = String.Format(dummy, "CapRobot");
					return false;
				}
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					instruments[insid].commandEndMethod = iDelegate;
					bret = instruments[insid].Execute(hardwareAction.write, hardwareCommands.stageMoveHome, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "cap robot");
			}
			return bret;
		}
		/// <summary>
		/// True only when the cap robot reports home or top. With no cap robot loaded the position
		/// stays unknown, so this returns false and stage moves, parcentric moves, cuts and
		/// captures that check it are skipped.
		/// </summary>
		public bool CapRobotForkUp()
		{
			bool forkUp = false;
			string errorstr;
			float currpos;
			crPosition crExPos;
			if(GetCurrentCapRobotPosition(out currpos, out crExPos, out errorstr))
			{
				forkUp = (crExPos == CommonTypesParms.crPosition.home ||
					crExPos == CommonTypesParms.crPosition.top);
			}
			return forkUp;
		}
		public bool GetCurrentCapRobotPosition(out float crpos, out CommonTypesParms.crPosition crExPos, out string errorstr)
		{
			bool retval = true;
			crpos = 0;
			crExPos = CommonTypesParms.crPosition.unknown;
			errorstr = "";
			if(simulate) return true;
			for(int i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == CommonTypesParms.hardwareType.btCapRobot)
				{
					HardwareParameters newParams = new HardwareParameters();
					retval = instruments[i].Execute(hardwareAction.read, hardwareCommands.caprobotposition, newParams, out newParams);
					crpos = newParams.PositionZ;
					crExPos = (CommonTypesParms.crPosition)newParams.intValue1 ;
					break;
				}
			}
			return retval;
		}

		public bool GetCurrentCapRobotStatus(out int statusz, out int stillz)
		{
			bool retval = true;
			stillz = 0; statusz = 0;
			if(simulate) return true;
			for(int i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == CommonTypesParms.hardwareType.btCapRobot)
				{
					HardwareParameters newParams = new HardwareParameters();
					retval = instruments[i].Execute(hardwareAction.read, hardwareCommands.stagestatus, newParams, out newParams);
					stillz  = newParams.intValue1;
					statusz = newParams.intValue2;
					break;
				}
			}
			return retval;
		}
		/// <summary>
		/// The cap robot answers the pixel offset command with the fork offsets in PositionX and
		/// PositionY and the fork length in singleValue1.
		/// </summary>
		public bool GetCapRobotForkOffsets(out float offsetX, out float offsetY, out float lengthXfork)
		{
			bool retval = true;
			offsetX = 0; offsetY = 0;
			lengthXfork = 0;
			if(simulate) return true;
			for(int i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == CommonTypesParms.hardwareType.btCapRobot)
				{
					HardwareParameters newParams = new HardwareParameters();
					retval = instruments[i].Execute(hardwareAction.read, hardwareCommands.stagegetpixeloffset, newParams, out newParams);
					offsetX = newParams.PositionX;
					offsetY = newParams.PositionY;
					lengthXfork = newParams.singleValue1;
					break;
				}
			}
			return retval;
		}
		// objectives
		public void Set15XMagnifierParXYZ(bool b15Xmagnifier)
		{
			ChangeLensMagnifier(CommonTypesParms.hardwareType.btStage, b15Xmagnifier);
			ChangeLensMagnifier(CommonTypesParms.hardwareType.btFocus, b15Xmagnifier);
			if(b15Xmagnifier) GetBrightnessMultiplier(brightnessID._10x, brightnessID._15x, out this._BrightnessMultiplier);
			else GetBrightnessMultiplier(brightnessID._15x, brightnessID._10x, out this._BrightnessMultiplier);
		}
		public bool GetAvailableLenses(out string[] lensName, out string errormsg) // returns list of objectives / item index in list is same as instance
		{
			errormsg = "";
			lensName = new string[instrumentTypeNames.Length];
			for(uint i=0; i<instrumentTypeNames.Length; i++)
			{
				lensName[i] = instrumentTypeNames[i];
			}
			return true;
		}
		// helper to set states of removed instruments to done
		public bool SetLensPositionState(int newLens, CommonTypesParms.hardwareState state)
		{
			int position = 1;
			float mag;
			GetLensPosition(newLens, out position, out mag);
			if(simulate) return true;
			for(int i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == CommonTypesParms.hardwareType.btTurret && instruments[i].ID == position)
				{
					instruments[i].CurrentState = state;
					break;
				}
			}
			return true;
		}
		/// <summary>
		/// Reads the turret XML on every call; a failed read throws with the formatted XML file
		/// message. position and mag stay 1 and 2 when the lookup leaves them unchanged.
		/// </summary>
		public bool GetLensPosition(int newLens, out int position, out float mag)
		{
			mag = 2; position = 1;
			string xmlname = fileMgr.GetXMLFilename(XMLFile.turret, false);
			FileStream reader = new FileStream(xmlname, FileMode.OpenOrCreate);
			turretSerializer s;
			try
			{
				XmlSerializer xmlreader = new XmlSerializer(typeof(turretSerializer));
				s = (turretSerializer)xmlreader.Deserialize(reader);
				reader.Close();
			}
			catch
			{
				reader.Close();
				string dummy = fileMgr.errorLogger.GetMessage(msgID.XMLFILE);
				throw new System.Exception(String.Format(dummy, "HM:GetLensPosition", "turretconfig.xml"));
			}
			s.GetLensPosition((CommonTypesParms.objectiveID)newLens, ref position, ref mag);
			return true;
		}
		public bool GetObjective(int position, out int objective)
		{
			objective = 0;
			string xmlname = fileMgr.GetXMLFilename(XMLFile.turret, false);
			FileStream reader = new FileStream(xmlname, FileMode.OpenOrCreate);
			turretSerializer s;
			try
			{
				XmlSerializer xmlreader = new XmlSerializer(typeof(turretSerializer));
				s = (turretSerializer)xmlreader.Deserialize(reader);
				reader.Close();
			}
			catch
			{
				reader.Close();
				string dummy = fileMgr.errorLogger.GetMessage(msgID.XMLFILE);
				throw new System.Exception(String.Format(dummy, "HM:GetObjective", "turretconfig.xml"));
			}
			s.GetObjective(position, ref objective);
			return true;
		}
		/// <summary>
		/// Moves the turret to position zero (home position).
		/// Fire and forget
		/// </summary>
		public bool HomeLens()
		{
			if(simulate)
			{
				CurrentObjective = CommonTypesParms.objectiveID.tenX;
				return true;
			}
			// No need to wait for lens to get into place, return after firing.
			chgLensThread = new Thread(
				new ThreadStart(HomeLensThread)
				);
			chgLensThread.Start();
			return true;
		}

		/// <summary>
		/// Homing means moving the turret to the position of objective 0; clearing chgLensThread is
		/// what lets Initialize's wait loop end.
		/// </summary>
		public void HomeLensThread()
		{
			fileMgr.errorLogger.WriteToLog(msgID.OBJLENSHOME);
			float mag; int position;
			GetLensPosition(0, out position, out mag);
			MoveTurret(position, null, null);
			chgLensThread = null;
			fileMgr.errorLogger.WriteToLog(msgID.OBJLENSHOMEDONE);
		}
		/// <summary>
		/// Starts nothing and returns true if a lens thread is already running. Otherwise it starts
		/// ChangeLensThread and waits up to 60 s; false means the wait timed out while the change
		/// continues. In simulate only the objective value changes and the delegate is not called.
		/// </summary>
		public bool ChangeLens(int newLens, out string errormsg , instrumentDelegate iDelegate)
		{
			errormsg = "";
			if(chgLensThread != null) return true;
			fileMgr.errorLogger.WriteToLog("Start change lens");

			thrnewLens = newLens;
			thrDelegate = iDelegate;

			if(simulate)
			{
				CurrentObjective = (CommonTypesParms.objectiveID)thrnewLens;
				return true;
			}
			Thread changeThread = chgLensThread = new Thread(new ThreadStart(ChangeLensThread));
			chgLensThread.Start();
			return changeThread.Join(60000);
		}
		/// <summary>
		/// Reads the current turret position and objective; position 0 counts as objective -1. If
		/// the target equals the current objective it clears the thread field and returns without
		/// calling the delegate. Otherwise it saves XY and Z, lifts the focus, moves the stage
		/// clear if the lens could hit it, rotates the turret with status and offset callbacks,
		/// restores XY and Z, updates brightness, clears state and calls the delegate.
		/// </summary>
		private void ChangeLensThread()
		{
			bool success = false;
			float mag;
			string dummy = "";
			statusDelegate statdelegateInt = new statusDelegate(hwstatusCallback);
			actionDelegate actdelegateInt = new actionDelegate(turretCallback);
			int currentPos, currentObj;
			GetCurrentLens(out currentPos, out dummy);
			if(currentPos == 0) currentObj = -1;
			else GetObjective(currentPos, out currentObj);
			if (thrnewLens == currentObj) { chgLensThread = null; return ; }

			// save settings
			if(lastknownObj < 0)
			{
				thrTrackballOn  = TrackballOn;
				if(thrTrackballOn) SetTrackball(false, null);

				GetCurrentStagePositionEx(out lastknownX, out lastknownY, true, true);
				GetCurrentFocusPositionEx(out lastknownZ, true);
				lastknownPos = currentPos;
				lastknownObj = currentObj;
			}
			int newposition;
			GetLensPosition(thrnewLens, out newposition, out mag);

			ObjMagIncreased = GetMagIncreased(currentObj, thrnewLens, out dummy);

			success = MoveFocusDelta(currentObj, thrnewLens, 1); // mult 1
			// ** knockout
			if(safeY == 0)
			{
				if(KnockStage(lastknownY, out safeY))
					MoveStageRel(stageMoveType.absolute, 0, safeY, null, out dummy);
			}
			// ** knockout

			success = (MoveTurret(newposition, statdelegateInt, actdelegateInt) ? success : false);
			// Set after the turret move so the restore moves below use the new objective's
			// corrections.
			CurrentObjective = (CommonTypesParms.objectiveID)thrnewLens;


			success = (MoveStage(stageMoveType.absolute, lastknownX, lastknownY, null, out dummy, true, true) ? success : false);
			// ** knockout
			success = (SetFocusEx(lastknownZ, true, false) ? success : false);
			float currZ;
			GetCurrentFocusPositionEx(out currZ, true);
			float diffZ = currZ - lastknownZ;
			// One retry when the focus ends more than 1 micron off. Example: saved Z 500 and read
			// 502 give a difference of 2, so the focus is set again.
			if(Math.Abs(diffZ) > 1)
			{
				success = (SetFocusEx(lastknownZ, true, false) ? success : false);
			}
			safeY = 0;
			GetBrightnessMultiplier((brightnessID)currentObj, (brightnessID)thrnewLens, out this._BrightnessMultiplier);
			chgLensThread = null;
			lastknownObj = -1;
			fileMgr.errorLogger.WriteToLog("Change Lens: Hardware Done");
			if(thrDelegate != null)
			{
				thrDelegate.Invoke(hardwareState.Ready);
				thrDelegate = null;
			}
			if(thrTrackballOn) SetTrackball(true, null);
		}

		/// <summary>
		/// Kills the first busy turret command and marks it Ready, then sends the move to the
		/// turret instrument whose ID equals the position. A faulted one is reset to Ready before
		/// use. Returns false when no turret has that ID.
		/// </summary>
		public bool MoveTurret(int newposition, statusDelegate sDelegate, actionDelegate aDelegate)
		{
			bool retval = false;
			// Find turret instrument
			int insid;
			// kill change lens task if exists
			for(insid = 0; insid < maxInstruments; insid++)
			{
				if(instruments[insid] != null && instruments[insid].Type == hardwareType.btTurret && instruments[insid].CurrentState == hardwareState.Busy)
				{
					firmwareComm.log.WriteToLog(msgID.CHGLENSKILL);
					instruments[insid].KillCommandThread();
					instruments[insid].CurrentState = hardwareState.Ready;
					break;
				}
			}
			for(insid = 0; insid < maxInstruments; insid++)
			{
				if(instruments[insid] != null && instruments[insid].Type == hardwareType.btTurret)
				{
					if(instruments[insid].ID == newposition)
					{
						if(instruments[insid].CurrentState == hardwareState.Faulted)
						{
							string errmsg = String.Format(fileMgr.errorLogger.GetMessage(msgID.INSTFAULTED), "Turret");
							instruments[insid].CurrentState = hardwareState.Ready;
						}
						try
						{
							HardwareParameters newParams = new HardwareParameters();
							instruments[insid].commandEndMethod = null;
							instruments[insid].statuscallbackMethod = sDelegate;
							instruments[insid].actioncallbackMethod = aDelegate;
							retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.cutboundaries, newParams, out newParams);
						}
						catch(System.Exception exc)
						{
							string errmsg = exc.Message;
						}
						break;
					}
				}
			}
			return retval;
		}
		/// <summary>
		/// Fails while any turret is busy. The position comes from the first Ready turret; when
		/// none is Ready or the read fails the turret is reported faulted. lens is the turret
		/// position, not the objective.
		/// </summary>
		public bool GetCurrentLens(out int lens, out string errormsg)
		{
			bool retval = false;
			lens = 0; errormsg = "";
			if(simulate) return true;
			// check to see is any instrument is changing objective -- fail if true
			int insid;
			string dummy;

			for(insid = 0; insid < maxInstruments; insid++)
			{
				if(instruments[insid] != null && instruments[insid].Type == hardwareType.btTurret && instruments[insid].CurrentState == hardwareState.Busy)
				{
					dummy = fileMgr.errorLogger.GetMessage(msgID.CHGLENSINPROG);
					errormsg = String.Format(dummy, "Turret");
					return false;
				}
			}
			for(insid = 0; insid < maxInstruments; insid++)
			{
				if(instruments[insid] != null && instruments[insid].Type == hardwareType.btTurret && instruments[insid].CurrentState == hardwareState.Ready)
				{
					try
					{
						HardwareParameters newParams = new HardwareParameters();
						retval = instruments[insid].Execute(hardwareAction.read, hardwareCommands.getObjective, newParams, out newParams);
						lens = newParams.Objective;
					}
					catch(System.Exception exc)
					{
						errormsg = exc.Message;
						return false;
					}
					break;
				}
			}
			if(retval == false)
			{
				dummy = fileMgr.errorLogger.GetMessage(msgID.INSTFAULTED);
				errormsg = String.Format(dummy, "Turret");
				return false;
			}
			return retval;
		}

		public bool CheckObjKnockStage(float depth, int obj, out string errormsg)
		{
			int nextObj;
			float zdelta;
			return GetLensInfo(hardwareCommands.getMinZDeltaButKnockStage, obj, 0, depth, out nextObj, out zdelta, out errormsg);
		}
		public bool CheckObjKnockStage(float depth, out string errormsg)
		{
			int nextObj;
			float zdelta;
			return GetLensInfo(hardwareCommands.getMinZDeltaButKnockStage, (int)CurrentObjective, 0, depth, out nextObj, out zdelta, out errormsg);
		}
		public bool GetNextHighestMag(float depth, out int nextobj, out string errormsg)
		{
			float zdelta;
			return GetLensInfo(hardwareCommands.getNextHighestMag, (int)CurrentObjective, 0, depth, out nextobj, out zdelta, out errormsg);
		}
		/// <summary>
		/// Asks the first turret a lens question; intValue1 carries obj, intValue2 newobj and
		/// singleValue1 depth. On success nextobj and sval come back in the same fields. In
		/// simulate the result is true with nextobj -1.
		/// </summary>
		public bool GetLensInfo(hardwareCommands hwcmd, int obj, int newobj, float depth, out int nextobj, out float sval, out string errormsg)
		{
			bool retval = false;
			nextobj = -1; sval = 0;
			errormsg = "";
			if(simulate) return true;
			for(int i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == hardwareType.btTurret)
				{
					try
					{
						HardwareParameters newParams = new HardwareParameters();
						newParams.intValue2 = newobj;
						newParams.intValue1 = obj; 
						newParams.singleValue1 = depth; 
						if(retval =	instruments[i].Execute(hardwareAction.read, hwcmd, newParams, out newParams))
						{
							nextobj = newParams.intValue1;
							sval    = newParams.singleValue1;
						}
					}
					catch(System.Exception exc)
					{
						errormsg = exc.Message;
						return false;
					}
					break;
				}
			}
			return retval;
		}
		public bool GetExeAutofocus()
		{
			return this.ObjMagIncreased;
		}
		/// <summary>
		/// True when the turret reports a magnification ratio above 1. Example: 10x to 20x gives 2,
		/// so autofocus is wanted.
		/// </summary>
		private bool GetMagIncreased(int curobj, int newobj, out string errormsg)
		{
			bool retval = false;
			float mag;
			if(GetLensInfo(hardwareCommands.getMagIncrease, curobj, newobj, 0f, out newobj, out mag, out errormsg))
			{
				if(mag > 1)
				{
					retval = true;
				}
			}
			return retval;
		}

		public void ResetSavedObjective()
		{
			this._SavedObjective = CommonTypesParms.objectiveID.unknown;
		}
		public bool HomeFocus(CommonTypesParms.instrumentDelegate iDelegate, out string errormsg)
		{
			bool retval = false;
			errormsg = "";
			int insid;
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hardwareType.btFocus, true, out insid))
			{
				if(instruments[insid].CurrentState == hardwareState.Faulted)
				{
					string dummy = fileMgr.errorLogger.GetMessage(msgID.INSTFAULTED);
					errormsg = String.Format(dummy, "Focus");
					SimulateOrTrackball(true, tbstate, out tbstate);
					return false;
				}
				try
				{
					instruments[insid].commandEndMethod = iDelegate;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.stageMoveHome, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		/// <summary>
		/// Refused while a lens thread runs; otherwise uses the fast send path.
		/// </summary>
		public bool SetFocus(float zmicrons)
		{
			if(chgLensThread != null) return false; // focus is running during change lens
			return SetFocusEx(zmicrons, false, true);
		}
		/// <summary>
		/// Refuses while GrabbyInUse. Holds hwmgrLock, switches the trackball off and back, and
		/// refuses a faulted focus. fastsend chooses the fast command over the queued move. With no
		/// focus instrument the result is true. The lock is re-entrant on the same thread, so the
		/// nested SetTrackball call does not block.
		/// </summary>
		public bool SetFocusEx(float zmicrons, bool adjParZ, bool fastsend)
		{
			bool retval = false;

			if(simulate) return true;
			if(GrabbyInUse) return false;// wait for grabby to stop using

			lock (hwmgrLock)
			{
				bool tbstate = TrackballOn;
				if(tbstate) SetTrackball(false, null);

				int insid;
				if(GetInstrument(hardwareType.btFocus, true, out insid))
				{
					if(instruments[insid].CurrentState == hardwareState.Faulted)
					{
						string dummy = fileMgr.errorLogger.GetMessage(msgID.INSTFAULTED);
						string errormsg = String.Format(dummy, "Focus");
						if(tbstate) SetTrackball(true, null);
						return false;
					}
					try
					{
						instruments[insid].commandEndMethod = null;
						HardwareParameters newParams = new HardwareParameters();
						newParams.Objective = (int)_CurrentObjective;
						newParams.PositionZ = zmicrons;
						newParams.boolValue = adjParZ;
						if(fastsend)
								retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.stageMoveHomeEx, newParams, out newParams);
						else	retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.bkmoveto,        newParams, out newParams);
					}
					catch(System.Exception exc)
					{
						string errormsg = exc.Message;
					}
				}
				else
				{
					string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
					string errormsg = String.Format(verify, "focus");
					retval = true;
				}
				if(tbstate) SetTrackball(true, null);
			}
			return retval;
		}
		/// <summary>
		/// Express focus move at zspeed; the trackball is off during it.
		/// </summary>
		public bool MoveFocusEx(float zmicrons, float zspeed)
		{
			bool retval = false;
			int insid;
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hardwareType.btFocus, false, out insid))
			{
				if(instruments[insid].CurrentState == hardwareState.Faulted)
				{
					string errmsg = String.Format(fileMgr.errorLogger.GetMessage(msgID.INSTFAULTED), "Focus");
					SimulateOrTrackball(true, tbstate, out tbstate);
					return false;
				}
				try
				{
					instruments[insid].commandEndMethod = null;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					newParams.PositionZ = zmicrons;
					newParams.singleValue1 = zspeed;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.stagerunexpressmoveto, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "focus");
				retval = true;
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		/// <summary>
		/// Lifts or lowers the focus by the parfocal difference between two objectives; mult
		/// travels in the Power field.
		/// </summary>
		public bool MoveFocusDelta(int curobj, int newobj, int mult)
		{
			bool retval = false;
			int insid;
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hardwareType.btFocus, true, out insid))
			{
				if(instruments[insid].CurrentState == hardwareState.Faulted)
				{
					string errmsg = String.Format(fileMgr.errorLogger.GetMessage(msgID.INSTFAULTED), "Focus");
					SimulateOrTrackball(true, tbstate, out tbstate);
					return false;
				}
				try
				{
					instruments[insid].commandEndMethod = null;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = curobj;
					newParams.intValue1  = newobj;
					newParams.Power     = mult;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.focusparfocalZD, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "focus");
				retval = true;
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		public bool FocusParZUV(int mult, out string errormsg)
		{
			bool retval = false;
			errormsg = "";
			int insid;
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hardwareType.btFocus, true, out insid))
			{
				if(instruments[insid].CurrentState == hardwareState.Faulted)
				{
					errormsg = String.Format(fileMgr.errorLogger.GetMessage(msgID.INSTFAULTED), "Focus");
					SimulateOrTrackball(true, tbstate, out tbstate);
					return false;
				}
				try
				{
					instruments[insid].commandEndMethod = null;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					newParams.Power     = mult;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.zuvfocusoffset, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "focus");
				retval = true;
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		/// <summary>
		/// Sends the parfocal correction for an objective change with the last objective and Z,
		/// with a status callback.
		/// </summary>
		public bool FocusParfocal(int curobj, int newobj, int lastObj, float lastZ, out string errormsg, statusDelegate sDelegate)
		{
			bool retval = false;
			errormsg = "";
			int insid;
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hardwareType.btFocus, true, out insid))
			{
				if(instruments[insid].CurrentState == hardwareState.Faulted)
				{
					errormsg = String.Format(fileMgr.errorLogger.GetMessage(msgID.INSTFAULTED), "Focus");
					SimulateOrTrackball(true, tbstate, out tbstate);
					return false;
				}
				try
				{
					instruments[insid].commandEndMethod = null;
					instruments[insid].statuscallbackMethod = sDelegate;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = curobj;
					newParams.intValue1  = newobj;
					newParams.intValue2 = lastObj;
					newParams.PositionZ = lastZ;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.cutboundaries, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "focus");
				retval = true;
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		/// <summary>
		/// Starts the focus's new-start move and returns the Z it reports.
		/// </summary>
		public bool MoveFocusAFStart(out float zPos)
		{
			zPos = 0;
			bool retval = true;
			HardwareParameters hwp = new HardwareParameters();
			if(retval = FocusSendCommand(null, hardwareAction.write, hardwareCommands.newStart,
				ref hwp, true))
			{
				zPos = hwp.PositionZ;
			}
			return retval;
		}




		/// <summary>
		/// Runs autofocus over dof; bNoWait is passed to the focus, and the found Z comes back in
		/// singleValue1.
		/// </summary>
		public bool MoveFocusDoF(CommonTypesParms.instrumentDelegate iDelegate, float dof, out float zpos, bool bNoWait)
		{
			bool retval = false;
			zpos = 0;
			int insid;
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hardwareType.btFocus, false, out insid))
			{
				if(instruments[insid].CurrentState == hardwareState.Faulted)
				{
					SimulateOrTrackball(true, tbstate, out tbstate);
					return false;
				}
				try
				{
					instruments[insid].commandEndMethod = iDelegate;
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					newParams.singleValue1 = dof;
					newParams.boolValue = bNoWait;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.focusautofocus, newParams, out newParams);
					zpos = newParams.singleValue1;
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "focus");
				retval = true;
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}

		public bool GetCurrentFocusPosition(out float zmicrons)
		{
			return GetCurrentFocusPositionEx(out zmicrons, false);
		}
		/// <summary>
		/// Switches the trackball off to read the focus and back on after, so every focus read
		/// briefly leaves trackball mode. It also refreshes _ZDisplayOffset from the reply.
		/// </summary>
		public bool GetCurrentFocusPositionEx(out float zmicrons, bool adjparZ)
		{
			bool retval = true;
			zmicrons = 0;
			int insid;
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hardwareType.btFocus, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					newParams.boolValue = adjparZ; 
					instruments[insid].Execute(hardwareAction.read, hardwareCommands.stagemoveto, newParams, out newParams);
					zmicrons = newParams.PositionZ;
					_ZDisplayOffset = newParams.singleValue1;
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
					retval = false;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "focus");
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return retval;
		}
		/// <summary>
		/// Reads the focus's remembered Z without touching the trackball; the heartbeat uses this.
		/// </summary>
		public bool GetCurrentFocusPositionMem(out float zmicrons, bool adjparZ)
		{
			zmicrons = 0;
			bool retval = true;
			HardwareParameters hwp = new HardwareParameters();
			hwp.Objective = (int)_CurrentObjective;
			hwp.boolValue = adjparZ; 
			hwp.intValue1 = (int)getStagePositionOption.memory;
			if(retval = FocusSendCommand(null, hardwareAction.read, hardwareCommands.stagemoveto, ref hwp, false))
			{
				zmicrons = hwp.PositionZ;

			}
			return retval;
		}
		public bool GetFocusRanges(out float minMicrons, out float maxMicrons)
		{
			minMicrons = 0; maxMicrons = 0;
			int insid;
			if(GetInstrument(hardwareType.btFocus, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					instruments[insid].Execute(hardwareAction.read, hardwareCommands.focusLimits, newParams, out newParams);
					minMicrons = newParams.PositionZ;
					maxMicrons = newParams.singleValue1;
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "focus");
			}
			return true;
		}
		/// <summary>
		/// Returns 1 when no focus is loaded or the read fails, so callers still treat the delta as
		/// positive. A successful reply is truncated to whole microns: 2.7 becomes 2.
		/// </summary>
		public float GetFocusDeltaZ()
		{
			float deltaZ = 1;
			bool retval;
			int insid;
			if(GetInstrument(hardwareType.btFocus, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.Objective = (int)_CurrentObjective;
					retval = instruments[insid].Execute(hardwareAction.read, hardwareCommands.stagegetpositionex, newParams, out newParams);
					if(retval) deltaZ = (int)newParams.PositionZ;
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "focus");
				retval = true;
			}
			return deltaZ;
		}
		public bool GetFocusDoF(out float[] zDoF)
		{
			return GetFocusInfo(hardwareCommands.getZDepthOfFocus, out zDoF);
		}
		public bool GetAutofocusParam(out float[] afParam)
		{
			return GetFocusInfo(hardwareCommands.getAFParams, out afParam);
		}
		public bool GetFocusInfo(hardwareCommands hwcmd, out float[] svalues)
		{
			svalues = null;
			int insid;
			if(GetInstrument(hardwareType.btFocus, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					instruments[insid].Execute(hardwareAction.read, hwcmd, newParams, out newParams);
					svalues = (float[])newParams.O;
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "focus");
			}
			return true;
		}
		/// <summary>
		/// limitTripped is true when the focus reports either its top or bottom Z limit.
		/// </summary>
		public bool GetFocusLimitStatus(out bool limitTripped)
		{
			HardwareParameters hwp = new HardwareParameters();
			bool bret = FocusSendCommand(null, hardwareAction.read, hardwareCommands.stagestatus, ref hwp, true);
			limitTripped = false;
			if(hwp.O != null)
			{
				stagefocusStatus sfs = (stagefocusStatus)hwp.O;
				if(sfs.toplimitZ ||sfs.botlimitZ) limitTripped = true;
				else limitTripped = false;
			}
			return bret;
		}

		/// <summary>
		/// Tells the focus to treat its current position as zSetAs; it does not move.
		/// </summary>
		public bool SetFocusPosition(float zSetAs)
		{
			HardwareParameters hwp = new HardwareParameters();
			hwp.singleValue1 = zSetAs;
			return FocusSendCommand(null, hardwareAction.callback, hardwareCommands.stagemoveto, ref hwp, true);

		}
		public bool FocusSetSavedIndex(int savIndex)
		{
			return FocusSetSavedIndexOrZ(savIndex, -1f);
		}
		/// <summary>
		/// zPos -1 is what FocusSetSavedIndex passes; RestoreHardwareSettings passes a real Z.
		/// </summary>
		private bool FocusSetSavedIndexOrZ(int savIndex, float zPos)
		{
			HardwareParameters hwp = new HardwareParameters();
			hwp.intValue1 = savIndex;
			hwp.singleValue1 = zPos;
			return FocusSendCommand(null, hardwareAction.callback, hardwareCommands.savedPos, ref hwp, false);
		}
		public bool FocusGetSavedPosition(int savIndex, out float zpos)
		{
			zpos = 0;
			bool retval = true;
			HardwareParameters hwp = new HardwareParameters();
			hwp.intValue1 = savIndex;
			if(retval = FocusSendCommand(null, hardwareAction.read, hardwareCommands.savedPos, ref hwp, false))
			{
				zpos = hwp.PositionZ;
			}
			return retval;

		}
		public bool MoveFocusSaved(int savIndex, out float zpos)
		{
			zpos = 0;
			bool retval = true;
			HardwareParameters hwp = new HardwareParameters();
			hwp.intValue1 = savIndex;
			hwp.Objective = (int)_CurrentObjective;
			if(retval = FocusSendCommand(null, hardwareAction.write, hardwareCommands.savedPos, ref hwp, true))
			{
				zpos = hwp.PositionZ;
			}
			return retval;

		}

		/// <summary>
		/// Shared focus sender. Writes, and reads when chkTrackball is set, switch the trackball
		/// off for the command and restore it after. A faulted focus returns false; a missing focus
		/// returns true.
		/// </summary>
		public bool FocusSendCommand(CommonTypesParms.instrumentDelegate iDelegate,
			CommonTypesParms.hardwareAction hwaction, CommonTypesParms.hardwareCommands hwcmd,
			ref HardwareParameters p, bool chkTrackball)
		{
			bool retval = false;
			int insid;
			bool prevTb = false;
			if(hwaction == hardwareAction.write || chkTrackball)
				if(SimulateOrTrackball(true, false, out prevTb)) return true;
			if(GetInstrument(hardwareType.btFocus, false, out insid))
			{
				if(instruments[insid].CurrentState == hardwareState.Faulted)
					return false;
				try
				{
					instruments[insid].commandEndMethod = iDelegate;
					retval = instruments[insid].Execute(hwaction, hwcmd, p, out p);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "focus");
				retval = true;
			}
			if(hwaction == hardwareAction.write || chkTrackball)
				SimulateOrTrackball(true, prevTb, out prevTb);
			return retval;
		}

		public bool GetTrackball()
		{
			return TrackballOn;
		}
		/// <summary>
		/// Reports the state before the call; the change itself goes through the overload below.
		/// </summary>
		public bool SetTrackball(bool bOnOff, out bool curTBstate)
		{
			curTBstate = TrackballOn;
			return SetTrackball(bOnOff, null);
		}
		/// <summary>
		/// Toggle the trackball state from on(true) to off(false) and 
		/// from off(false) to on(true)
		/// </summary>
		/// <param name="bOnOff">on = true, off = false</param>
		/// <param name="aDelegate">delegate to call on other odds and ends</param>
		/// <returns>Success or failure</returns>
		public bool SetTrackball(bool bOnOff, actionDelegate aDelegate)
		{

			bool retval = false;
			int insid;
			string errormsg = "";
			if(simulate || bOnOff == TrackballOn) return true;
			lock (hwmgrLock)
			{
				if(bOnOff)
					if(ThreadRunning() || GrabbyInUse || FocusInUse) return false;
				bool instbusy;
				if(InstrumentBusy(hardwareType.btStage, out instbusy) || InstrumentBusy(hardwareType.btFocus, out instbusy)) return false;
				// Find trackball instrument
				for(insid = 0; insid < maxInstruments; insid++)
				{
					if(instruments[insid] != null && instruments[insid].Type == hardwareType.btTrackball)
					{
						try
						{
							HardwareParameters newParams = new HardwareParameters();
							if(bOnOff)
							{
								float micronPerStepX, micronPerStepY, parX, parY;
								GetStageMembers(hardwareMember.stageMicronPerStep, out micronPerStepX, out micronPerStepY, out errormsg);
								GetStageMembers(hardwareMember.stageParXY, out parX, out parY, out errormsg);
								newParams.PositionX = parX;
								newParams.PositionY = parY;
								newParams.singleValue1 = micronPerStepX;
								retval = instruments[insid].Execute(hardwareAction.callback, hardwareCommands.trackballON, newParams, out newParams);
								TrackballOn = bOnOff; 
							}
							if(aDelegate != null) instruments[insid].actioncallbackMethod = aDelegate;
							newParams.OnOff = (bOnOff?1:0);
							newParams.intValue1 = (int)maxRegStepX ; newParams.intValue2 = (int)maxRegStepY;
							newParams.singleValue1 = minRegStepX; newParams.singleValue2 = minRegStepY;
							retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.trackballback, newParams, out newParams);
							if(retval) TrackballOn = bOnOff; 
						}
						catch(System.Exception exc)
						{
							errormsg = exc.Message;
							retval = false;
						}
						break;
					}
				}
				if(insid == maxInstruments)
				{
					string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
					errormsg = String.Format(verify, "trackball");
				}
			}
			return retval;
		}
		/// <summary>
		/// Get the stage position and concatenate it with focus for display position if in trackball mode
		/// </summary>
		/// <param name="xpos">x position in microns</param>
		/// <param name="ypos">y position in microns</param>
		/// <param name="micronUnits">False for converting microns to displayed stage position</param>
		/// <returns>Trackball microns stage + focus</returns>
		public bool GetTrackballStagePosition(out float xpos, out float ypos, bool micronUnits, bool adjParXY)
		{
			bool retval = true;
			xpos = 0; ypos = 0;
			if(simulate) return true;
			for(int i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == hardwareType.btTrackball)
				{
					try
					{
						HardwareParameters newParams = new HardwareParameters();
						newParams.boolValue = adjParXY;
						retval = instruments[i].Execute(hardwareAction.read, hardwareCommands.trackballmove, newParams, out newParams);
						if(!micronUnits) // pixel position
						{
							xpos = MicronToPixel(newParams.PositionX);
							ypos = MicronToPixel(newParams.PositionY);
						}
						else // micron position
						{
							xpos = newParams.PositionX;
							ypos = newParams.PositionY;
						}
					}
					catch(System.Exception exc)
					{
						string errormsg = exc.Message;
					}
					break;
				}
			}
			return retval;
		}

		public bool GetFluorOn()
		{
			return FluorOn;
		}
		/// <summary>
		/// Stores both flags locally and passes the timed setting to the fluorescence unit.
		/// </summary>
		public void FluorSetting(bool fluorOn, bool fluorTimed)
		{
			FluorOn = fluorOn;
			FluorTimedExposure = fluorTimed;
			FluorSetTimedExposure(fluorTimed);
		}
		/// <summary>
		/// Records the firmware stage position, with parfocal adjustment, for the fluorescence
		/// snapshot.
		/// </summary>
		public bool FluorGetSnapshotPosition()
		{
			FluorSnapX = FluorSnapY = 0f;
			return GetCurrentStagePositionEx(out FluorSnapX, out FluorSnapY, getStagePositionOption.fw, true);
		}
		public bool FluorConnect(out string errormsg)
		{
			return FluorExeCommands(hardwareCommands.connectLamp, true, out errormsg);
		}
		public bool FluorRunTimedExp(out string errormsg)
		{
			return FluorExeCommands(hardwareCommands.runTimedExposure, true, out errormsg);
		}
		public bool FluorClearAlarm(out string errormsg)
		{
			return FluorExeCommands(hardwareCommands.clearFluorAlarm, true, out errormsg);
		}
		public bool FluorLockPanel(bool bLock, out string errormsg)
		{
			return FluorExeCommands(hardwareCommands.lockControlPanel, bLock, out errormsg);

		}
		public bool FluorTurnLampOn(bool bOnOff, out string errormsg)
		{
			return FluorExeCommands(hardwareCommands.turnLampOn, bOnOff, out errormsg);

		}
		public bool FluorShutterOpen(bool bOpen, out string errormsg)
		{
			return FluorExeCommands(hardwareCommands.openShutter, bOpen, out errormsg);
		}
		public bool FluorInitDevice(out string errormsg)
		{
			return FluorExeCommands(hardwareCommands.Initialize, false, out errormsg);
		}
		/// <summary>
		/// Sends one fluorescence command with the flag as both bool and 0/1. After Initialize, an
		/// instrument with its own port gets the logger attached if it has none. The unit's text
		/// reply becomes errormsg.
		/// </summary>
		private bool FluorExeCommands(hardwareCommands hwcmd, bool bOnOff, out string errormsg)
		{
			bool bret = true;
			errormsg = "";
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btFluorescence, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.boolValue = bOnOff;
					newParams.OnOff = bOnOff ? 1 : 0;
					bret = instruments[insid].Execute(hardwareAction.write, hwcmd, newParams, out newParams);
					if(hwcmd == hardwareCommands.Initialize && instruments[insid].OwnComPort && instruments[insid].firmwareComm != null && instruments[insid].firmwareComm.log == null)
					{
						instruments[insid].firmwareComm.log = fileMgr.errorLogger;
					}
					errormsg = newParams.stringValue;
				}
				catch(System.Exception exc)
				{
					errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				errormsg = String.Format(verify, "fluorescence");
			}
			return bret;
		}
		public bool FluorSetIntensity(int flevel)
		{
			return FluorSetValues(hardwareCommands.setIntensity, flevel, false);
		}
		public bool FluorSetExposureTime(int fltime)
		{	// set time always, then turn on if openning shutter
			return FluorSetValues(hardwareCommands.setExpTimer, fltime, false);
		}
		public bool FluorSetTimedExposure(bool timed)
		{
			return FluorSetValues(hardwareCommands.runTimedExposure, 0, timed);			
		}
		/// <summary>
		/// Sends a value command as a callback action with the value in intValue1 and the timed
		/// flag in boolValue.
		/// </summary>
		private bool FluorSetValues(hardwareCommands hwcmd, int flval, bool timed)
		{
			bool bret = true;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btFluorescence, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.intValue1 = flval;
					newParams.boolValue = timed;
					bret = instruments[insid].Execute(hardwareAction.callback, hwcmd, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "fluorescense");
			}
			return bret;
		}
		public bool FluorGetVersion(out string swVersion)
		{
			fluorGetValues flVal;
			fluorUnitStatus flStat;
			return FluorGetInfo(hardwareCommands.getVersion, out flVal, out flStat, out swVersion);
		}
		public bool FluorGetStatus(out fluorUnitStatus flStat)
		{
			fluorGetValues flVal;
			string swVersion;
			return FluorGetInfo(hardwareCommands.getLampStatus, out flVal, out flStat, out swVersion);
		}
		public bool FluorGetSettings(out fluorGetValues flVal)
		{
			fluorUnitStatus flStat;
			string swVersion;
			return FluorGetInfo(hardwareCommands.getFluorescenceSettings, out flVal, out flStat, out swVersion);
		}
		public bool FluorGetSettingsMem(out CommonTypesParms.fluorGetValues flVal)
		{
			fluorUnitStatus flStat;
			string swVersion;
			return FluorGetInfo(hardwareCommands.commsFluorMemory, out flVal, out flStat, out swVersion);
		}
		public bool FluorInitialized()
		{
			fluorGetValues flVal;
			fluorUnitStatus flStat;
			string swVersion;
			return FluorGetInfo(hardwareCommands.Initialize, out flVal, out flStat, out swVersion);
		}
		/// <summary>
		/// Reads one kind of fluorescence data and unpacks it by command: version text, lamp status
		/// object, settings object, or, for Initialize, whether the unit reports being initialized.
		/// </summary>
		private bool FluorGetInfo(hardwareCommands hwcmd, out fluorGetValues flVal, out fluorUnitStatus flStat, out string flString)
		{
			flVal = new fluorGetValues();
			flStat = new fluorUnitStatus();
			flString = "";
			bool bret = true;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btFluorescence, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.intValue1 = 4;
					bret = instruments[insid].Execute(hardwareAction.read, hwcmd, newParams, out newParams);
					if(hwcmd == hardwareCommands.getVersion)
					{
						flString = newParams.stringValue;
					}
					else if(hwcmd == hardwareCommands.getLampStatus)
					{
						flStat = (fluorUnitStatus)newParams.O;
					}
					else if(hwcmd == hardwareCommands.getFluorescenceSettings || hwcmd == hardwareCommands.commsFluorMemory)
					{
						flVal  = (fluorGetValues)newParams.O;
					}
					else if(hwcmd == hardwareCommands.Initialize)
					{
						bret = bret && newParams.boolValue;
					}
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "fluorescense");
			}
			return bret;
		}


		/// <summary>
		/// Filter changer, condenser and light path go through SendHardwareCommand with simReturn
		/// false, so they are still sent to the instrument in simulate.
		/// </summary>
		public bool SelectFluoFilter(FluorescenceType fluoType)
		{
			HardwareParameters newParams = new HardwareParameters();
			newParams.intValue1 = (int)fluoType;
			return SendHardwareCommand(hardwareType.btFluoFltChgr, hardwareAction.write, false, hardwareCommands.focusparfocal, ref newParams, null);
		}
		public bool GetFluoTurretSetup(out int[] fluoFiltersOnTurret)
		{
			fluoFiltersOnTurret = null;
			HardwareParameters newParams = new HardwareParameters();
			bool retval = SendHardwareCommand(hardwareType.btFluoFltChgr, hardwareAction.read, false, hardwareCommands.initialize, ref newParams, null);
			if(retval) fluoFiltersOnTurret = (int[])newParams.O;
			return retval;
		}
		public bool SelectCondenser(FileManager.CondenserType condType)
		{
			HardwareParameters newParams = new HardwareParameters();
			newParams.Objective = (int)_CurrentObjective;
			newParams.intValue1 = (int)condType;
			return SendHardwareCommand(hardwareType.btCondenser, hardwareAction.write, false, hardwareCommands.focusparfocal, ref newParams, null);
		}
		public bool GetCondenserTurretSetup(out int[] CondensersOnTurret)
		{
			CondensersOnTurret = null;
			HardwareParameters newParams = new HardwareParameters();
			bool retval = SendHardwareCommand(hardwareType.btCondenser, hardwareAction.read, false, hardwareCommands.initialize, ref newParams, null);
			if(retval) CondensersOnTurret = (int[])newParams.O;
			return retval;
		}

		/// <summary>
		/// DIC is enabled when intValue1 is 1 and phase when intValue2 is 1.
		/// </summary>
		public bool GetPhDICSetup(out bool PhEnabled, out bool DICEnabled)
		{
			DICEnabled = PhEnabled = false;
			HardwareParameters newParams = new HardwareParameters();
			bool retval = SendHardwareCommand(hardwareType.btCondenser, hardwareAction.read, false, hardwareCommands.initialize, ref newParams, null);
			if(retval)
			{
				DICEnabled = (newParams.intValue1 == 1);
				PhEnabled  = (newParams.intValue2 == 1);
			}
			return retval;
		}

		public bool SetLampOn(int OnOff)
		{
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btMicroLamp, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.OnOff = OnOff;
					instruments[insid].Execute(hardwareAction.write, hardwareCommands.setlamponoff, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "microscope lamp");
			}
			return true;
		}
		public bool SetLampPower(int lampPower)
		{
			int lampOnOff, dummy, diffpos;
			return GetSetLampPower(lampPower, true, out dummy, out lampOnOff, out diffpos);
		}
		public bool GetLampPower(out int lampPower)
		{
			int lampOnOff, diffpos;
			return GetSetLampPower(0, false, out lampPower, out lampOnOff, out diffpos);
		}
		public bool GetLampOnOff(out int lampPower, out int lampOnOff)
		{
			int diffpos;
			return GetSetLampPower(0, false, out lampPower, out lampOnOff, out diffpos);
		}
		public bool GetLampPwrOnDiff(out int lampPower, out int lampOnOff, out int diffpos)
		{
			return GetSetLampPower(0, false, out lampPower, out lampOnOff, out diffpos);
		}
		public bool GetDiffPosition(out int diffpos)
		{
			int lampPower, lampOnOff;
			bool retval = GetSetLampPower(0, false, out lampPower, out lampOnOff, out diffpos);
			return retval;
		}

		/// <summary>
		/// One command both sets and reads: write sends lampPower; read returns power, on/off and
		/// diffuser position. Outputs are filled only on read, and the result is always true.
		/// </summary>
		public bool GetSetLampPower(int lampPower, bool setPower, out int lampPowerOut, out int lampOnOff, out int diffpos)
		{
			lampOnOff = lampPowerOut = diffpos = 0;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btMicroLamp, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.Power = lampPower;
					hardwareAction hwa = hardwareAction.write;
					if(!setPower) hwa = hardwareAction.read;
					instruments[insid].Execute(hwa, hardwareCommands.setpowerturret, newParams, out newParams);
					if(!setPower)
					{
						lampPowerOut = newParams.Power;
						lampOnOff    = newParams.OnOff;
						diffpos      = newParams.intValue1;
					}
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "microscope lamp");
			}
			return true;
		}
		public bool MoveLampDiffuser(int diffpos) 
		{	// move diffuser, position from tools context menu or 
			// internal IR not on microscope
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btMicroLamp, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.intValue1 = diffpos;
					instruments[insid].Execute(hardwareAction.write, hardwareCommands.microscopediffuserPosition, newParams, out newParams);

				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "microscope lamp");
			}
			return true;
		}

		public bool MoveLampDiffuserEx(diffPosition diffpos)
		{
			float mult;
			return MoveLampDiffuserEx(diffpos, out mult);
		}

		/// <summary>
		/// Moves the diffuser and, on success, takes the brightness multiplier from the lamp reply
		/// into both mult and _BrightnessMultiplier; the result is always true.
		/// </summary>
		public bool MoveLampDiffuserEx(diffPosition diffpos, out float mult)
		{
			bool retval = true;
			mult = 1;
			if(simulate) return true;
			int insid;
			if(GetInstrument(hardwareType.btMicroLamp, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.intValue1 = (int)diffpos;
					retval = instruments[insid].Execute(hardwareAction.write, hardwareCommands.setlampturretancomult, newParams, out newParams);
					if(retval)
						mult = _BrightnessMultiplier = newParams.singleValue1;
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "microscope lamp");
			}
			return true;
		}
		// _brightnessMultiplier is updated in 3 places, 15_magnifier (objective), and here with the lamp settings diffuser position
		public bool GetBrightnessMultiplier(brightnessID oldBID, brightnessID newBID, out float mult)
		{
			bool retval = false;
			mult = 1;
			int insid;
			if(GetInstrument(hardwareType.btMicroLamp, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.intValue1 = (int)oldBID;
					newParams.intValue2 = (int)newBID;
					retval = instruments[insid].Execute(hardwareAction.read, hardwareCommands.commsLampBrightness, newParams, out newParams);
					if(retval) 
					{
						mult = newParams.singleValue1;
					}
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, "microscope lamp");
			}
			return retval;
		}

		public bool SetLightPath(CommonTypesParms.LightPathSelection lpPort)
		{
			HardwareParameters newParams = new HardwareParameters();
			newParams.O = lpPort;
			return SendHardwareCommand(hardwareType.btLightPath, hardwareAction.write, false, hardwareCommands.stagemoveto, ref newParams, null);
		}
		/// <summary>
		/// Reports unknown when the read fails.
		/// </summary>
		public bool GetLightPath(out CommonTypesParms.LightPathSelection lpPort)
		{
			HardwareParameters newParams = new HardwareParameters();
			bool retval = SendHardwareCommand(hardwareType.btLightPath, hardwareAction.read, false, hardwareCommands.stagemoveto, ref newParams, null);
			lpPort = (retval ? (LightPathSelection)newParams.O : LightPathSelection.unknown);
			return retval;
		}

		/// <summary>
		/// A faulted or missing instrument gives false. In simulate it returns true only when
		/// simReturn is set; otherwise it carries on to the instrument.
		/// </summary>
		public bool SendHardwareCommand(hardwareType hwtype, hardwareAction hwaction, bool simReturn, hardwareCommands hwcmd, ref HardwareParameters p,
			instrumentDelegate iDelegate)
		{
			bool retval = true;
			if(simulate) 
			{
				if(simReturn) return true;
			}
			int insid;
			if(GetInstrument(hwtype, false, out insid))
			{
				if(instruments[insid].CurrentState == hardwareState.Faulted)
					return false;
				try
				{
					instruments[insid].commandEndMethod = iDelegate;
					retval = instruments[insid].Execute(hwaction, hwcmd, p, out p);
				}
				catch(System.Exception exc)
				{
					string errormsg = exc.Message;
				}
			}
			else
			{
				string verify = firmwareComm.log.GetMessage(msgID.INSTNOTFND);
				string errormsg = String.Format(verify, hwtype);
				retval = false;
			}
			return retval;
		}
		/// <summary>
		/// Tries the configured port name, then numbered names. An unavailable port is skipped
		/// without logging; an available one is opened and kept only if the controller initializes
		/// on it, otherwise its log is detached and it is closed. With maxports 20 the sequence is
		/// the configured name, then 2, 3 and so on up to 19, or starting at 1 in simulate.
		/// </summary>
		private bool GetCCUPort(int baudRate, string port, bool simComm, string checksum, int s364, int sCCU, int maxports, out comPort firmwareComm, out string errormsg)
		{
			errormsg = "";
			firmwareComm  = null;
			bool retval  = false;
			string verify;
			int startfrom = 2;
			if(simulate) startfrom = 1;	// simulation starts at com1 first
			string portname = port;
			comPort.PortStatus ps = new comPort.PortStatus();
			while(startfrom <= maxports)
			{
				try
				{
					if(!comPort.IsPortAvailable(portname, ref ps))
					{ // Do not log message, wastes time
						portname = startfrom.ToString() ; ++startfrom; continue;
					}
					firmwareComm  = new comPort(baudRate, portname, simComm, checksum, s364, sCCU);
					firmwareComm.log = this.fileMgr.errorLogger;
					firmwareComm.Init(portname , comPort.enmCOMMode.SYNC);
					insCCU.firmwareComm = firmwareComm;
					if(insCCU.Initialize())
					{
						retval = true;
						break;
					}
				}
				catch(System.Exception exc)
				{
					if(fileMgr != null)
					{
						verify = fileMgr.errorLogger.GetMessage(msgID.POPENFAIL);
						fileMgr.errorLogger.WriteToLog(String.Format(verify, portname, exc.Message));

					}
				}
				if(firmwareComm != null) firmwareComm.log = null;
				if(firmwareComm != null && firmwareComm.IsOpen) firmwareComm.Close();
				portname = startfrom.ToString() ; ++startfrom;
			}
			if(!retval)
			{
				try{if(firmwareComm.IsOpen) firmwareComm.Close();}
				catch{}
				errormsg = fileMgr.errorLogger.GetMessage(msgID.NOINIT);
			}
			return retval;
		}
		public bool GetFirmwareVersion(out string fwVersionString)
		{
			return GetFirmwareInfo(ccuCommandType.fwVersion, out fwVersionString);
		}
		/// <summary>
		/// The first three characters carry the flags: B at position 0 for stage bump, L at 1 for
		/// cap limit, F at 2 for full stop. Example: BxF sets stage bump and full stop. Shorter
		/// replies leave all false; in simulate the reply is empty, so the result is true with no
		/// flags.
		/// </summary>
		public bool GetFirmwareSystemStatus(out bool stageBump, out bool capLimit, out bool fullStop)
		{
			bool retval = false;
			stageBump   = false;
			capLimit    = false;
			fullStop    = false;
			string retString;
			if((retval = GetFirmwareInfo(ccuCommandType.SystemStatus, out retString))
				&& retString.Length > 2)
			{
				stageBump   = (retString[0] == 'B');
				capLimit    = (retString[1] == 'L');
				fullStop    = (retString[2] == 'F');
			}
			return retval;

		}
		private enum ccuCommandType
		{
			fwVersion,
			Query,
			SystemStatus,
		}
		/// <summary>
		/// Maps the request to a controller command and returns its text reply; exceptions give
		/// false.
		/// </summary>
		private bool GetFirmwareInfo(ccuCommandType ccuCmd, out string fwRetString)
		{
			bool bret = false;
			fwRetString = "";
			if(simulate) return true;
			hardwareCommands hwc = hardwareCommands.getVersion ;
			if(ccuCmd == ccuCommandType.Query) hwc = hardwareCommands.Query ;
			else if(ccuCmd == ccuCommandType.SystemStatus) hwc = hardwareCommands.SystemStatus ;
			try
			{
				HardwareParameters newParams = new HardwareParameters();
				if(bret = insCCU.Execute(hardwareAction.read, hwc, newParams, out newParams))
				{
					fwRetString = newParams.stringValue;
				}
			}
			catch
			{
				bret = false;
			}
			return bret;
		}
		/// <summary>
		/// Get array of current firmware memory
		/// </summary>
		/// <param name="memvalues">array of integer values</param>
		/// <returns>true on success or false if not complete</returns>
		public bool GetFirmwareMem(out int[] memvalues)
		{
			bool bret = false;
			memvalues = null;
			if(simulate) return true;
			try
			{
				HardwareParameters newParams = new HardwareParameters();
				if(bret = insCCU.Execute(hardwareAction.read, hardwareCommands.initialize, newParams, out newParams))
				{
					memvalues = (int[])newParams.O;
				}
			}
			catch
			{
				bret = false;
			}
			return bret;
		}
		/// <summary>
		/// Store new values in firmware memory
		/// </summary>
		/// <param name="memvalues">array of new values</param>
		/// <returns>true on success or false if not complete</returns>
		public bool StoreFirmwareMem(int[] memvalues)
		{
			bool bret = false;
			if(simulate) return true;
			try
			{
				HardwareParameters newParams = new HardwareParameters();
				newParams.O =  memvalues;
				bret = insCCU.Execute(hardwareAction.callback, hardwareCommands.initialize, newParams, out newParams);
			}
			catch
			{
				bret = false;
			}
			return bret;
		}
		// CCU heartbeat for detecting that firmware responds. Hardware faullt is set to critical, motors are turned off.
		// CurrentCapInView is mechanism to check if cap line is in view and can only be on is cap is picked up.

		System.Timers.Timer ccuHeartbeatTimer = new System.Timers.Timer();
		private CommonTypesParms.heartbeatDelegate rptCCUHeartbeat = null;
		/// <summary>
		/// Consecutive failed status reads; three make the failure critical.
		/// </summary>
		private int misBeats = 0;
		private bool heartbeatStarted = false;
		/// <summary>
		/// Last reported cap-in-view state; a change is reported through the delegate.
		/// </summary>
		private bool CurrentCapInView = false;
		/// <summary>
		/// Last reported focus Z; a change is reported through the delegate.
		/// </summary>
		float HeartbeatZpos = 0;
		/// <summary>
		/// Arms the heartbeat and stores the delegate that receives all reports; must run before
		/// ccuHeartbeatProc can report.
		/// </summary>
		public void StartCCUHeartBeat(CommonTypesParms.heartbeatDelegate hd)
		{
			heartbeatStarted = true;
			ccuHeartbeatTimer.AutoReset = false; // faster to restart manually than in Interval
			ccuHeartbeatTimer.Elapsed  += new System.Timers.ElapsedEventHandler(ccuHeartbeatProc);
			ccuHeartbeatTimer.Interval = 2000;
			ccuHeartbeatTimer.Enabled  = true;
			GC.KeepAlive(ccuHeartbeatTimer);
			this.rptCCUHeartbeat = hd;
			fileMgr.errorLogger.WriteToLog(msgID.CCUHBSTART);
		}
		public void RestartCCUHeartBeat()
		{
			heartbeatStarted = true;
			misBeats = 0;
			ccuHeartbeatTimer.Start();
			fileMgr.errorLogger.WriteToLog(msgID.CCUHBRESTART);
		}
		public void StopCCUHeartBeat()
		{
			heartbeatStarted = false;
			ccuHeartbeatTimer.Stop();
			fileMgr.errorLogger.WriteToLog(msgID.CCUHBSTOP);
		}
		/// <summary>
		/// Runs one heartbeat on the caller's thread.
		/// </summary>
		public void DoCCUHeartBeat()
		{
			ccuHeartbeatProc(null, null);
		}
		// Called directly and indirectly from multiple threads
		private void ccuHeartbeatProc(object source, System.Timers.ElapsedEventArgs e)
		{
			bool stageBump, capLim, fullStop;
			stageBump = capLim = fullStop = false;
			if(CriticalState != CommonTypesParms.hardwareCriticalState.Normal) return;
			if(heartbeatStarted)
			{
				ccuHeartbeatTimer.Start(); // make one shot instead of recurring interval
			}
			// Reported on every beat while the error logger's highest error is negative.
			if(fileMgr.errorLogger.GetHighestError() < 0) rptCCUHeartbeat(callbackAction.startedCCU, new laserStatus());//  ends startup
			// lock used as semaphone to stop when a GUI operation is occuring
			lock (hwmgrLockHB)
			{
				// Returning here also skips the focus check below.
				if(GrabbyInUse || FocusInUse) return; // dont access ccu while these processes are running
				// A running background thread resets the miss count, so beats missed during long
				// operations do not add up.
				if(ThreadRunning()) misBeats = 0;

				// stageBump capLim fullStop
				if(!GetFirmwareSystemStatus(out stageBump, out capLim, out fullStop))
				{
					++misBeats;
					string errfmt = fileMgr.errorLogger.GetMessage(msgID.HB_MISSEDBEATS);
					fileMgr.errorLogger.WriteToLog(String.Format(errfmt, misBeats));
					// Example: failures at 0, 2 and 4 s raise the count to 3 and set the
					// MissedHeartbeats state.
					if(misBeats >= 3)
					{
						laserStatus laserrec = new laserStatus();
						SetHardwareFailureState(CommonTypesParms.hardwareCriticalState.MissedHeartbeats);
						rptCCUHeartbeat(callbackAction.reportFailureCCU, laserrec);
					}
				}
				else
				{
					if(stageBump || capLim || fullStop)
					{
						fileMgr.errorLogger.WriteToLog(msgID.HB_BY_FIRMWARE);
						laserStatus laserrec = new laserStatus();
						if(stageBump)
						{
							SetHardwareFailureState(CommonTypesParms.hardwareCriticalState.StageBump);
							rptCCUHeartbeat(callbackAction.reportFailureStage, laserrec);
						}
						else if(capLim)
						{
							SetHardwareFailureState(CommonTypesParms.hardwareCriticalState.CapLimit);
							rptCCUHeartbeat(callbackAction.reportFailureCapLine, laserrec);
						}
						else if(fullStop)
						{
							SetHardwareFailureState(CommonTypesParms.hardwareCriticalState.FullStop);
							rptCCUHeartbeat(callbackAction.reportFailureFullStop, laserrec);
						}
						return;
					}
					misBeats = 0;
					laserStatus lstatrec = new laserStatus();
					if(FindInstrument(hardwareType.btLaser))
						CheckLaserStatus(hardwareType.btLaser, out lstatrec);
					else
						CheckLaserStatus(hardwareType.btIRlaser, out lstatrec);
					if(lstatrec.goodread)
					{
						int newbypass = 0;
						// Bit mask of interlock state. Example: software bypass with the laser on
						// gives 8 | 1 = 9.
						newbypass |= (swInterlockBypass ? 8 : 0);
						newbypass |= (lstatrec.bypassInterlock ? 4 : 0);
						newbypass |= (lstatrec.capweightFound ? 2 : 0);
						newbypass |= (lstatrec.laserOn ? 1 : 0);
						if(CurrentLaserBypassState != newbypass)
						{
							CurrentLaserBypassState = newbypass; 
							rptCCUHeartbeat(callbackAction.bypassInterlockStatus, lstatrec);
						}
						if(CurrentCapInView != lstatrec.capInView)
						{
							CurrentCapInView = lstatrec.capInView;
							rptCCUHeartbeat(callbackAction.pickupPosition, lstatrec);
						}
					}
					// These fields are copied even when the read was not good, in which case they
					// take the defaults of a new laserStatus.
					_capWeightPresent    = lstatrec.capweightFound;
					uvirLaserOn          = lstatrec.laserOn;
					_hwInterlockBypass   = lstatrec.bypassInterlock;
					swInterlockBypass	 = lstatrec.swInterlockBypass;

					if(lstatrec.towerTilted)
					{
						rptCCUHeartbeat(callbackAction.reportTiltAlarm, lstatrec);
						if(capcutThread != null) StageStopOperation(); // stop for any reason that the tower is tilted			
					}
				}
			} //lock(hwmgrLockHB)
			float zPos = 0;
			if(GetCurrentFocusPositionMem(out zPos, false) && HeartbeatZpos != zPos)
			{
				this.HeartbeatZpos = zPos;
				rptCCUHeartbeat(callbackAction.FocusPositionChange, new laserStatus());
			}
		} // ccuHeartbeatProc()
		/// <summary>
		/// Stores the state and copies it to every loaded instrument.
		/// </summary>
		private void SetHardwareFailureState(CommonTypesParms.hardwareCriticalState hcf)
		{
			this._CriticalState = hcf;
			for(int insid = 0; insid < this.maxInstruments; insid++)
			{
				if(instruments[insid] != null)
				{
					instruments[insid].CriticalState = hcf;
				}
			}
		}
		/// <summary>
		/// Static, so shared by every hardwareManager. It guards stage position reads, express
		/// stage moves, focus moves and trackball changes; hwmgrLockHB is separate so the heartbeat
		/// does not wait on this one.
		/// </summary>
		private static Object hwmgrLock		= new Object();
		private static Object hwmgrLockHB	= new Object();
		/// <summary>
		/// Reads the saved settings and applies them in order: focus Z from saved position 1 with
		/// parfocal adjustment, lamp power, then saved focus index 0 set to its Z. brightness is
		/// the stored base value, or 100 in simulate.
		/// </summary>
		public void RestoreHardwareSettings(out float brightness)
		{
			brightness = 100;

			if(this.simulate) return;
			fileMgr.errorLogger.WriteToLog(msgID.RESTOREHARDWARE);
			ReadSavedSettings(true);
			SetFocusEx(savedSettings[0], true, false);
			SetLampPower((int)savedSettings[2]);
			FocusSetSavedIndexOrZ(0, savedSettings[1]);
			brightness = savedSettings[3];
			fileMgr.errorLogger.WriteToLog(msgID.RESTOREHARDWAREDONE);

		}
		#region load objective and add backup settings, all fail gracefully

		// Get options from hardwareload.xml
		private void LoadOptions()
		{
			LicenseOptions.licenseOptions options = new LicenseOptions.licenseOptions(instruments.Length);
			LicenseOptions.licenseOptions.assemblyTypeNamesSerializer types = options.GetOptions("hardwareload.xml");
			int i = 0;
			instrumentTypeNames = new string[types.names.Length];
			for(i=0; i < types.names.Length; i++)
			{
				if(types.names[i] != null)
				{
					instruments[i] = new Instrument();
					instruments[i] = (Instrument)options.CreateLateBoundInstance(types.names[i].assemblyName, types.names[i].typeName);
					if(instruments[i] != null)
					{
						instrumentTypeNames[i] = types.names[i].typeName ;
					}
					if(types.names[i].typeName.StartsWith(NikonTiNameBegins))
					{
						this._NikonTiBase = true;
					}
					else if(types.names[i].typeName == _uvEnhancedLaserStr)
					{
						this._uvEnhancedLaser = true;
						this.enhancedLaserInstrument = instruments[i];
					}
				}
			}
			maxInstruments = i;
		}
		#endregion load objective... gracefully

		#region Helper Functions
		/// <summary>
		/// Get the instrument index of a valid initialized instrument given a hardware type
		/// </summary>
		/// <param name="insType">type of instrument</param>
		/// <param name="kill">If its busy, kill it before returning</param>
		/// <param name="iIns">index at which the instrument was found</param>
		/// <returns>true if instrument found and index set</returns>
		private bool GetInstrument(hardwareType insType, bool kill, out int iIns)
		{
			bool retBool = false;
			iIns = 0;
			for(int i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == insType)
				{
					if(kill && instruments[i].CurrentState == hardwareState.Busy)
					{
						string verify = firmwareComm.log.GetMessage(msgID.KILLINST);
						firmwareComm.log.WriteToLog(String.Format(verify, insType));
						instruments[i].KillCommandThread(); // kill stage and go to 0,0
						instruments[i].CurrentState = hardwareState.Ready;
					}
					retBool = true;
					iIns = i;
					break;
				}
			}
			return retBool;
		}

		/// <summary>
		/// Returns true if the instrument is found and busy
		/// </summary>
		/// <param name="insType"></param>
		/// <returns></returns>
		private bool InstrumentBusy(hardwareType insType, out bool bFound)
		{
			bool bret = false;
			bFound    = false;
			int i=0;
			for(i=0; i < maxInstruments; i++)
			{
				if(instruments[i] != null && instruments[i].Type == insType)
				{
					bFound = true;
					break;
				}
			}
			if(bFound)
			{
				bret = instruments[i].CurrentState == hardwareState.Busy;
			}
			return bret;
		}
		// true - can skip command
		private bool SimulateOrTrackball(bool checkTrackball, bool reqTrackballState, out bool oldTrackballOn)
		{
			oldTrackballOn = TrackballOn;
			if(simulate) return true;
			if(checkTrackball)
			{
				if(reqTrackballState != TrackballOn) 
					SetTrackball(reqTrackballState, null);
			}
			return false;
		}
		/// <summary>
		/// Sends command to the objective hardware to change empty positions on the turret.
		/// </summary>
		/// <param name="LensMagnifier">boolean flag indicating the 15X magnificarion  lens added to the set up</param>
		/// <returns>Success or failure</returns>
		private bool ChangeLensMagnifier(CommonTypesParms.hardwareType hwtype, bool LensMagnifier)
		{
			int insid;
			bool tbstate;
			if(SimulateOrTrackball(true, false, out tbstate)) return true;
			if(GetInstrument(hwtype, false, out insid))
			{
				try
				{
					HardwareParameters newParams = new HardwareParameters();
					newParams.boolValue = LensMagnifier;
					newParams.Objective = (int)_CurrentObjective;
					instruments[insid].Execute(hardwareAction.write, hardwareCommands.changeMagnifier, newParams, out newParams);
				}
				catch(System.Exception exc)
				{
					throw exc;
				}
			}
			SimulateOrTrackball(true, tbstate, out tbstate);
			return true;
		}
		/// <summary>
		/// Reads a lens-to-stage offset; 0 means no shift. For container 1 the shift is its lower
		/// edge plus the offset minus curY, used when positive. Example: center 20000, height
		/// 10000, offset 3000, curY 17000 give 15000 + 3000 - 17000 = 1000. Container 3 is checked
		/// next with the offset subtracted and used when negative.
		/// </summary>
		private bool KnockStage(float curY, out float deltaY)
		{
			bool retval = false;
			deltaY = 0;
			float tempY, tempX;
			string errormsg;
			float offset = 0;
			GetStageMembers(hardwareMember.stageLensOffset, out tempX, out offset, out errormsg);
			if(offset == 0) return false;
			CommonTypesParms.containerLocation cLocation = new CommonTypesParms.containerLocation();
			if(container.GetLCMContainer(1, ref cLocation))
			{
				tempY = (cLocation.locationY - cLocation.height/2) + offset - curY;
				if(tempY > 0)
				{ deltaY = tempY; return true;}
			}
			if(container.GetLCMContainer(3, ref cLocation))
			{
				tempY = (cLocation.locationY - cLocation.height/2) - offset - curY;
				if(tempY < 0)
				{ deltaY = tempY; return true;}
			}
			return retval;
		}
		/// <summary>
		/// Always reads the saved-settings XML first; a failed read is rethrown. With bRead it
		/// copies values into savedSettings; otherwise it puts savedSettings into the read object
		/// and rewrites the whole file.
		/// </summary>
		private void ReadSavedSettings(bool bRead)
		{
			XmlSerializer xmlreader;
			string xmlname = fileMgr.GetXMLFilename(XMLFile.recentSaved, false);
			FileStream reader = new FileStream(xmlname, FileMode.OpenOrCreate);
			savedSerializer s;
			try
			{
				xmlreader = new XmlSerializer(typeof(savedSerializer));
				s = (savedSerializer)xmlreader.Deserialize(reader);
				reader.Close();
			}
			catch(System.Exception exc)
			{
				reader.Close();
				throw exc;
			}
			try
			{
				if(bRead)
				{
					s.GetSavedSettings(ref this.savedSettings);
				}
				else
				{	// write settings back
					TextWriter writer = new StreamWriter(xmlname);
					s.SetSavedSettings(savedSettings);
					xmlreader.Serialize(writer, s);
					writer.Close();
				}
			}
			catch(System.Exception exc)
			{
				throw exc;
			}
		}
		/// <summary>
		/// Stores lamp power and both saved focus positions. Brightness is normalized to the 10x
		/// objective: example, brightness 80 with a multiplier of 0.5 from the current objective to
		/// 10x stores 40. The file is then rewritten.
		/// </summary>
		private void SaveHardwareSettings()
		{// Save settings: Focus positions, Lamp power, brightness
			if(simulate) return;
			int currentPower;

			GetLampPower(out currentPower);
			savedSettings[2] = currentPower;
			FocusGetSavedPosition(1, out savedSettings[0]);
			FocusGetSavedPosition(0, out savedSettings[1]);
			if(this._CurrentObjective != CommonTypesParms.objectiveID.tenX)
			{
				float mult = 0;
				GetBrightnessMultiplier((brightnessID)_CurrentObjective, brightnessID._10x, out  mult);
				savedSettings[3] *= mult ;
			}
			ReadSavedSettings(false);

		}
		public void SetCurrentBrightness(float sb)
		{
			this.savedSettings[3] = sb;
		}
		/// <summary>
		/// Base brightness times the current multiplier. Example: base 40 and multiplier 2 give 80.
		/// </summary>
		public float GetNewBrightness()
		{
			float baseBr = savedSettings[3];
			float retVal = _BrightnessMultiplier * baseBr ;
			return retVal;
		}

		/// <summary>
		/// The enhanced laser methods act only when LoadOptions found the enhanced UV laser type,
		/// and cast that instrument to reach its own methods.
		/// </summary>
		public bool TurnOnEhancedLaser()
		{
			if(this.enhancedLaserInstrument != null)
				return ((Hardware.UVLaserEnhanced)this.enhancedLaserInstrument).TurnOnLaser();
			else 
				return false;
		}
		public bool TurnOffEhancedLaser()
		{
			if(this.enhancedLaserInstrument != null)
				return ((Hardware.UVLaserEnhanced)this.enhancedLaserInstrument).TurnOffLaser();
			else 
				return false;
		}
		public bool EnhancedLaserLocateCut()
		{
			if(this.enhancedLaserInstrument != null)
				return ((Hardware.UVLaserEnhanced)this.enhancedLaserInstrument).FireSingleLaserShot(500);
			else 
				return false;
		}
		public void EnhancedLaserSetPulseFrequency(int freq)
		{
			if(this.enhancedLaserInstrument != null)
				((Hardware.UVLaserEnhanced)this.enhancedLaserInstrument).SetPulseFrequency(freq);
		}
		/// <summary>
		/// Casts the first UV laser to UVLaser for its pre-cut and post-cut steps; false when none
		/// is loaded.
		/// </summary>
		public bool PreLaserCutCommanding()
		{
			bool retval = false;
			int insid;
			if(GetInstrument(hardwareType.btLaser, false, out insid))
			{
				retval = ((Hardware.UVLaser)instruments[insid]).PreCutCommanding();
			}
			return retval;
		}
		public bool PostLaserCutCommanding()
		{
			bool retval = false;
			int insid;
			if(GetInstrument(hardwareType.btLaser, false, out insid))
			{
				retval = ((Hardware.UVLaser)instruments[insid]).PostCutCommanding();
			}
			return retval;
		}
		/// <summary>
		/// Reads the cap robot XML and falls back to a new serializer's defaults when the read
		/// fails. A zero park position becomes the top position minus 2000. Example: top 30000
		/// gives 28000.
		/// </summary>
		private float GetCapRobotParkPos()
		{
			string xmlname = fileMgr.GetXMLFilename(XMLFile.caprobot, false);
			FileStream reader = new FileStream(xmlname, FileMode.OpenOrCreate);
			XmlSerializer xmlreader;
			caprobotSerializer s;
			try
			{
				xmlreader = new XmlSerializer(typeof(caprobotSerializer));
				s = (caprobotSerializer)xmlreader.Deserialize(reader);
				reader.Close();
			}
			catch
			{
				reader.Close();
				s = new caprobotSerializer();
			}

			if(s.ParkPosition == 0)
				s.ParkPosition = s.TopPosition - 2000;
			return s.ParkPosition;
		}
		#endregion Helper Functions
	} // class hardwareManager
} // namespace HardwareManager
