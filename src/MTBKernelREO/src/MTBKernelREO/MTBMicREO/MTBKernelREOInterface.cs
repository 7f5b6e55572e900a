using System.Xml;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	public delegate void CompletionFuncDelegate(MsgParams parms);

	public delegate void REOObjectiveDataChangedDelegate(int objectiveIx, XmlNode objectiveData);

	public delegate void REOFilterDataChangedDelegate(int filterIx, XmlNode filterData);
	
	public interface IMicroscopeManagerREO
	{
		bool StartReadObjectives(int numOfObjectives);
		bool StartReadFilters(int numOfFilters);

		event REOFilterDataChangedDelegate REOFilterDataChangedEvent;
		event REOObjectiveDataChangedDelegate REOObjectiveDataChangedEvent;
	}

	public interface IDeviceREO
	{
		bool StartMonitoring(short cmdNr, byte monitoringByte);
		bool StopMonitoring(short cmdNr, byte monitoringByte);
		bool ReadMonitoringIsOn(short cmdNr, byte monitoringByte, bool useMultipleClientMonitoring);
	}
}
