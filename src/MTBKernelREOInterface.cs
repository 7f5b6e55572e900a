using System.Xml;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	public delegate void CompletionFuncDelegate(MsgParams parms);

	public delegate void REOObjectiveDataChangedDelegate(int objectiveIx, XmlNode objectiveData);

	public delegate void REOFilterDataChangedDelegate(int filterIx, XmlNode filterData);
	
	/// <summary>
	/// The Start methods only say whether a read could be started. The data is handed over through
	/// the two events, together with the index it belongs to.
	/// </summary>
	public interface IMicroscopeManagerREO
	{
		bool StartReadObjectives(int numOfObjectives);
		bool StartReadFilters(int numOfFilters);

		event REOFilterDataChangedDelegate REOFilterDataChangedEvent;
		event REOObjectiveDataChangedDelegate REOObjectiveDataChangedEvent;
	}

	public interface IDeviceREO
	{
		/// <summary>
		/// Monitoring is addressed by a command number and a monitoring byte. Stopping and querying
		/// use the same pair that started it.
		/// </summary>
		bool StartMonitoring(short cmdNr, byte monitoringByte);
		bool StopMonitoring(short cmdNr, byte monitoringByte);
		bool ReadMonitoringIsOn(short cmdNr, byte monitoringByte, bool useMultipleClientMonitoring);
	}

	/// <summary>classes of the messages on the REO bus</summary>
	public enum REOClasses
	{
		RUNNINGSTATE = 0x07,
		GETINPUT = 0x18,
		SET_MONITORING = 0x19,
		EXTENDED = 0x1A,
		GET_MONITORING = 0x1B,
		OUTPUT_CONTROL = 0x1C,
		INPUT_CONTROL = 0x1D
	}

	/// <summary>command numbers of the REO bus nodes</summary>
	public enum REOCommands
	{
		INIT = 0x01,
		FOCUS = 0xB0,
		HALOGEN_LAMP = 0xB1
	}

	/// <summary>states of the lamps 0x91 (STATE) and 0x92 (STATE1)</summary>
	public enum INPUTSubCommands
	{
		STATE = 0x01,
		STATE1 = 0x02
	}

	/// <summary>positions of the lamps 0x91 (SETPOS) and 0x92 (SETPOS1)</summary>
	public enum OutputSubCommands
	{
		SETPOS = 0x01,
		SETPOS1 = 0x02
	}

	/// <summary>bits of the running state of a stepper</summary>
	public enum StepperStatus
	{
		STEPPER_SETTLED = 2
	}
}

namespace ZENLELIO.MTB.MicControl.Can29
{
	/// <summary>sub-class of a running state answer</summary>
	public enum REOSubClasses
	{
		ANS = 0x0A
	}

	/// <summary>sub-commands of the extended class</summary>
	public enum ExtendedSubCommands
	{
		SETMONITORING = 0x0C,
		INITREPLY = 0x0E,
		STATUSREPLY = 0x0F
	}
}
