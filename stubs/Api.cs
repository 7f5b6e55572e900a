// Stand-in for the MTB kernel API (ZENLELIO.MTB.Api, not available here): the enums, interfaces and the
// exception that the REO plug-in uses. Names the plug-in spells several ways are aliases of one value.
using System;

namespace ZENLELIO.MTB.Api
{
    public enum MTBOnOff
    {
        Off = 0, OFF = 0, MTBOff = 0,
        On = 1, ON = 1, MTBOn = 1
    }

    public enum BusyState
    {
        Idle = 0, IDLE = 0, Free = 0, NOT_BUSY = 0, BusyNo = 0,
        Busy = 1, COMMAND_BUSY = 1, Moving = 1, SEARCH = 1
    }

    /// <summary>bit 0 set: synchronous; Relative: a position relative to the target</summary>
    [Flags]
    public enum MTBCmdSetModes
    {
        NonSynchronous = 0, ASYNC = 0, NoWait = 0, MTBCmdSetAsynchron = 0, BoolCmdAsync = 0,
        Synchronous = 1, SYNC = 1, MTBCmdSetSynchron = 1, PollEvent = 1,
        Relative = 2
    }

    public enum MTBMotorization
    {
        None = 0, Off = 0, OFF = 0, WithoutMotor = 0, MTBManual = 0,
        On = 1, Axis = 1
    }

    [Flags]
    public enum MTBLimits
    {
        None = 0, NONE = 0,
        Lower = 1, LOWER = 1,
        Upper = 2, UPPER = 2
    }

    [Flags]
    public enum MTBCalibrationModes
    {
        NONE = 0,
        Reference = 1, REF_VALUE = 1,
        Calibrating = 2, CALIBRATION = 2,
        Abort = 4
    }

    public enum MTBExceptionCode
    {
        MTBInternalError = unchecked((int)0x80041001),
        ConfigFileError = unchecked((int)0x80041003), ELE_CONFIG_FILE = unchecked((int)0x80041003),
        DefaultScaleError = unchecked((int)0x80041004),
        MTBCommandNotAvailable = unchecked((int)0x80041010),
        MTBNotAllowed = unchecked((int)0x80041011),
        MTBWrongLockingID = unchecked((int)0x80041012),
        MTBComponentNotOperational = unchecked((int)0x80041020), InitFromHardwareError = unchecked((int)0x80041020),
        ELE_CONFIG_INIT = unchecked((int)0x80041020)
    }

    [Flags]
    public enum MTBLightManagerModes
    {
        MTBLMNone = 0,
        MTBLMBase = 0x20,
        MTBLMCondensor = 0x40,
        MTBLMLA = 0x80
    }

    public enum MTBContrastManagerModes { ParfocalContrast = 1 }

    public enum MTBLampType { IL, MTBLampTypeLed }

    public enum MTBLoadWorkPosition { NONE }

    public enum MTBDirection { TO_SAMPLE }

    [Flags]
    public enum MTBCmdAccessibilities { Global = 1, Local = 2 }

    public delegate void MTBObjectiveChangerOilStopChangedHandler(bool state);

    public interface IMTBCoupledZoomZoom { }
    public interface IMTBFocus { }
    public interface IMTBContinualSpeed { }
    public interface IMTBFocusMapping { }
    public interface IMTBObjectiveChanger { }
    public interface IMTBObservationModeChanger { }
    public interface IMTBReflectorChanger { }
    public interface IMTBShutter { }
    public interface IMTBSideportChanger { }
    public interface IMTBContrastChanger { }
    public interface IMTBOptovarChanger { }

    /// <summary>what a user reflector entry is made from</summary>
    public interface IGetREOReflectorEntries
    {
        string Name { get; }
    }

    public class MTBException : Exception
    {
        public readonly MTBExceptionCode Code;

        public MTBException(string message, MTBExceptionCode code, params object[] args)
            : this(message, code, null, args)
        {
        }

        public MTBException(string message, MTBExceptionCode code, Exception inner, params object[] args)
            : base(args.Length > 0 ? message + " " + string.Join(" ", args) : message, inner)
        {
            Code = code;
        }
    }
}
