/*
 * Locates the settings files and keeps the hardware manager's log. fileManager joins the settings
 * folder with a name picked by XMLFile and creates the errorLog, which appends timestamped lines
 * and remembers the highest error id logged. msgID picks message texts and XMLFile picks file
 * names by position, so each enum must stay in step with its array.
 */
using System;
using System.IO;

namespace FileManager
{
	/// <summary>
	/// Messages of the hardware manager. The informational ones come first; from INITCCU on each
	/// is an error, and GetHighestError reports the highest one logged.
	/// </summary>
	public enum msgID
	{
		HWMINIT,
		HWMDONE,
		HWMKILLOP,
		HWMKILLDONE,
		HLTASK,
		KILLINST,
		CHGLENSKILL,
		CHGLENSINPROG,
		OBJLENSHOME,
		OBJLENSHOMEDONE,
		CUTTING,
		CUTDONE,
		CAPDONE,
		CCUHBSTART,
		CCUHBSTOP,
		CCUHBRESTART,
		RESTOREHARDWARE,
		RESTOREHARDWAREDONE,
		/// <summary>
		/// WriteToLog treats this id and all later ones as errors, so a new informational message
		/// belongs above it.
		/// </summary>
		INITCCU,
		NOINIT,
		ST_STAGEBUMP,
		HB_CAPLIMIT,
		HB_FULLSTOP,
		HB_BY_FIRMWARE,
		HB_MISSEDBEATS,
		INSTNOTFND,
		INSTFAULTED,
		XMLFILE,
		POPENFAIL,
		FW_CMD_FAILED,
		FW_CMD_FAILED_NO_RESPONSE,
		EXCEPTION_EXECUTING_HARDWARE
	}

	public enum XMLFile
	{
		commport,
		stage,
		turret,
		caprobot,
		recentSaved
	}

	public enum CondenserType
	{
		none,
		brightField,
		phaseContrast,
		DIC
	}

	/// <summary>
	/// Settings files of the hardware manager, and its log.
	/// </summary>
	public class fileManager
	{
		private string folder;
		/// <summary>
		/// These are in XMLFile order: XMLFile.stage is 1 and picks stageconfig.xml.
		/// </summary>
		private static string[] xmlNames = { "commport.xml", "stageconfig.xml", "turretconfig.xml", "caprobotconfig.xml", "recentsaved.xml" };
		public errorLog errorLogger;

		public fileManager(string settingsFolder)
		{
			folder = settingsFolder;
			errorLogger = new errorLog(Path.Combine(folder, "hardwaremanager.log"));
		}

		public string GetXMLFilename(XMLFile file, bool bDefault)
		{
			return Path.Combine(folder, xmlNames[(int)file]);
		}
	}

	/// <summary>
	/// Writes timestamped lines to the log file and holds the message texts.
	/// </summary>
	public class errorLog
	{
		private string logFile;
		/// <summary>
		/// -1 means no error has been logged yet; any error id, being at least 18, replaces it.
		/// </summary>
		private int highestError = -1;
		private static string[] messages =
		{
			"Hardware manager initializing",
			"Hardware manager initialized",
			"Killing current operation",
			"Current operation killed",
			"Halting instrument {0}",
			"Killing busy instrument {0}",
			"Killing change lens task",
			"{0}: change of objective in progress",
			"Homing objective turret",
			"Objective turret homed",
			"Cutting",
			"Cutting done",
			"Capture done",
			"CCU heartbeat started",
			"CCU heartbeat stopped",
			"CCU heartbeat restarted",
			"Restoring hardware settings",
			"Hardware settings restored",
			"Control unit failed to initialize",
			"No control unit answered on any port: hardware not initialized",
			"Firmware reports a stage bump",
			"Firmware reports the cap limit",
			"Firmware reports a full stop",
			"Heartbeat stopped by the firmware",
			"CCU heartbeat missed {0} time(s)",
			"Instrument not found: {0}",
			"Instrument faulted: {0}",
			"{0}: settings file {1} missing or unreadable",
			"Port {0} failed to open: {1}",
			"Firmware command failed during {0}: {1}",
			"Firmware command got no response during {0}",
			"Exception in {0} executing {1} {2}"
		};

		public errorLog(string file)
		{
			logFile = file;
		}

		public string GetMessage(msgID id)
		{
			// Returns the text as stored, with placeholders such as {0} unfilled; an id beyond the
			// array throws IndexOutOfRangeException.
			return messages[(int)id];
		}

		public string GetLogMessage(msgID id)
		{
			return messages[(int)id];
		}

		public int GetHighestError()
		{
			return highestError;
		}

		public void WriteToLog(msgID id)
		{
			// The mark only rises: logging INSTFAULTED (26) then NOINIT (19) leaves 26, and
			// informational ids or plain strings never touch it.
			if(id >= msgID.INITCCU && (int)id > highestError) highestError = (int)id;
			WriteToLog(GetMessage(id));
		}

		public void WriteToLog(string message)
		{
			// Keeps lines from threads logging through this errorLog from interleaving; another
			// errorLog on the same file is not covered.
			lock(this)
			{
				File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
			}
		}
	}
}
