/*
 * Shared types of the hardware manager and its instruments: enums naming hardware, states,
 * actions, commands and callbacks, structs that instruments hand back in HardwareParameters.O or
 * that containerManager fills, and the callback delegates instruments invoke. Several enums serve
 * as array indexes or are cast into one another by value, so member order is part of their
 * meaning.
 */
using System;

namespace CommonTypesParms
{
	public enum hardwareType
	{
		btStage,
		btFocus,
		btTurret,
		btCapRobot,
		btTrackball,
		btLaser,
		btIRlaser,
		btMicroLamp,
		btFluorescence,
		btLightPath,
		btCondenser,
		btFluoFltChgr,
		HARD_CCU
	}

	public enum hardwareState
	{
		Ready,
		Busy,
		Faulted,
		STATE_UNKNOWN,
		STATE_ERROR
	}

	/// <summary>
	/// The ACTION_ names are the ones the control unit (CCU) tests; they stand for the same actions.
	/// </summary>
	public enum hardwareAction
	{
		read,
		write,
		callback,
		/// <summary>
		/// Each ACTION_ name shares its value with a lower-case one, so a switch cannot list both
		/// as cases, and ToString on such a value may return either name.
		/// </summary>
		ACTION_READ = read,
		ACTION_WRITE = write,
		ACTION_EXECUTE = callback
	}

	/// <summary>
	/// The CMD_CCU_ names are the ones the control unit (CCU) tests; the manager sends the
	/// commands they alias. Initialize and initialize are distinct commands.
	/// </summary>
	public enum hardwareCommands
	{
		Initialize,
		initialize,
		getVersion,
		Query,
		SystemStatus,
		CMD_CCU_RESET,
		CMD_COMMAND_TERMINATE,
		bkmoveto,
		bypassinterlock,
		caprobotdropcontainer,
		caprobotgotopos,
		caprobotpickupcontainer,
		caprobotposition,
		changeMagnifier,
		clearFluorAlarm,
		commsFluorMemory,
		commsLampBrightness,
		connectLamp,
		cutboundaries,
		focusLimits,
		focusautofocus,
		focusparfocal,
		focusparfocalZD,
		getAFParams,
		getFluorescenceSettings,
		getIRLaserInfo,
		getLampStatus,
		getMagIncrease,
		getMinZDeltaButKnockStage,
		getNextHighestMag,
		getObjective,
		getZDepthOfFocus,
		irlaserpulse,
		laserON,
		laserstatus,
		lockControlPanel,
		microscopediffuserPosition,
		movebykey,
		newStart,
		openShutter,
		relmove,
		runTimedExposure,
		savedPos,
		setExpTimer,
		setIRSpotParameters,
		setIntensity,
		setirlaserpwr,
		setlamponoff,
		setlampturretancomult,
		setlaserpower,
		setpowerturret,
		StageOverrideParXY,
		stageGetParXY,
		stageLensOffset,
		stageMicronOffset,
		stageMicronsPerStep,
		stageMoveHome,
		stageMoveHomeEx,
		stagecapturepoints,
		stagecutpoints,
		stagegetcapCoordinates,
		stagegetpixeloffset,
		stagegetpositionex,
		stagemoveto,
		stagemovetypelimits,
		stagerunexpressmoveto,
		stagesetcapCoordinates,
		stagesetmicrospermovetype,
		stagesetregioninfo,
		stagespeed,
		stagestatus,
		stopOperation,
		trackballON,
		trackballUVOn,
		trackballback,
		trackballmove,
		turnLampOn,
		zuvfocusoffset,
		/// <summary>
		/// Members count from 0 in order, so Initialize is 0, initialize 1 and getVersion 2. Each
		/// CMD_CCU_ alias takes its target's value, and a member inserted above shifts every later
		/// value along with the aliases.
		/// </summary>
		CMD_CCU_GETVERSION = getVersion,
		CMD_CCU_QUERY = Query,
		CMD_CCU_GETSYSTEMSTATUS = SystemStatus,
		CMD_CCU_MEMSTORE = initialize
	}

	public enum hardwareCriticalState
	{
		Normal,
		MissedHeartbeats,
		StageBump,
		CapLimit,
		FullStop
	}

	public enum callbackAction
	{
		startedCCU,
		bypassInterlockStatus,
		pickupPosition,
		FocusPositionChange,
		reportTiltAlarm,
		reportFailureCCU,
		reportFailureStage,
		reportFailureCapLine,
		reportFailureFullStop,
		TrackballUVLaserOn,
		TrackballUVLaserSetPower,
		TrackballIRLaserPulse,
		TrackballMovePosition,
		TurretObjOffsetChange,
		continuousTopCalibrationStatus,
		objLensStatus,
		laserShowStatus,
		laserDiodeRecalStatus
	}

	/// <summary>
	/// Objectives, also the first index of hardwareManager.PixelsPerMicron ([7, 2]).
	/// </summary>
	public enum objectiveID
	{
		tenX,
		twentyX,
		fortyX,
		sixtyX,
		hundredX,
		twoX,
		fourX,
		/// <summary>
		/// tenX to fourX are 0 to 6, the seven rows of PixelsPerMicron; unknown is 7 and has no row
		/// there.
		/// </summary>
		unknown
	}

	/// <summary>
	/// Aligned with objectiveID, so the code casts between them; _15x is the 15X magnifier.
	/// </summary>
	public enum brightnessID
	{
		_10x,
		_20x,
		_40x,
		_60x,
		_100x,
		_2x,
		_4x,
		/// <summary>
		/// _15x is 7, the value of objectiveID.unknown, so casting unknown to brightnessID gives
		/// _15x.
		/// </summary>
		_15x
	}

	public enum stageMoveType
	{
		absolute,
		absoluteCapPos
	}

	public enum crPosition
	{
		unknown,
		home,
		top,
		retract,
		middle,
		bottom
	}

	public enum diffPosition
	{
		visable,		// out
		visable1,		// down
		infrared
	}

	public enum LightPathSelection
	{
		top,
		side,
		unknown
	}

	public enum getStagePositionOption
	{
		/// <summary>
		/// The explicit values keep fw at 0 and memory at 1 for any code that stores or casts the
		/// option as an int.
		/// </summary>
		fw = 0,
		memory = 1
	}

	public enum FluorescenceType
	{
		none,
		DAPI,
		FITC,
		TRITC
	}

	public struct laserStatus
	{
		public bool goodread;
		public bool laserOn;
		public bool capInView;
		public bool capweightFound;
		public bool bypassInterlock;
		public bool swInterlockBypass;
		public bool towerTilted;
	}

	public struct stagefocusStatus
	{
		public bool toplimitZ;
		public bool botlimitZ;
	}

	public struct fluorUnitStatus
	{
		public bool connected;
		public bool lampOn;
		public bool shutterOpen;
		public bool panelLocked;
		public bool alarm;
	}

	public struct fluorGetValues
	{
		public int intensity;
		public int exposureTime;
		public bool timedExposure;
	}

	public struct containerLocation
	{
		/// <summary>
		/// stageRegion keeps its corner in x and y; Location fills these two with the corner plus
		/// half the width or height.
		/// </summary>
		public float locationX;		// centre
		public float locationY;		// centre
		public float width;
		public float height;
	}

	public class CutCaptureResult
	{
		public string errorstr = "";
		public int pointsdone = 0;
	}

	public class IRLaserSettings
	{
	}

	/// <summary>
	/// Device.Done passes Ready here once a write finishes.
	/// </summary>
	public delegate void instrumentDelegate(hardwareState state);
	/// <summary>
	/// Focus and Objective call this with their own hardwareType after a cutboundaries write.
	/// </summary>
	public delegate void statusDelegate(hardwareType hwType, hardwareState state);
	public delegate void actionDelegate(callbackAction action, float param1, float param2);
	public delegate void heartbeatDelegate(callbackAction action, laserStatus lstatus);
}
