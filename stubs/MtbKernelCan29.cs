// Stand-in for the kernel's CAN29 part (ZENLELIO.MTB.MtbKernelCan29, not available here):
// the command constants and the conversion the REO zooms use.
namespace ZENLELIO.MTB.MtbKernelCan29
{
    public static class MTBTool
    {
        public static ushort ConvertCan29UShort(byte[] data, int offset)
        {
            return (ushort)MicControl.MTBTool.ConvertCan29Short(data, offset);
        }
    }

    /// <summary>command classes and sub-commands of the motor zoom (command 0xA0)</summary>
    public static class MTBCmd
    {
        public static class Class
        {
            public const short MtbSpecific = 0x07;
        }

        public static class RCSR
        {
            public const short Device1 = 0x19;
        }

        public static class CCSI
        {
            public static class ExMtbA1
            {
                public const short PositionADMove = 9;
                public const short Drive = 11;
                public const short Stop = 12;
            }

            public static class ExMtbA1Aknn
            {
                public const short ModuleState = 1;
                public const short PositionAD = 6;
            }

            public static class ExMtbA1Read
            {
                public const short PositionAD = 6;
                public const short PositionADRange = 13;
            }
        }
    }

    public static class SendAndWaitResult
    {
        /// <summary>running state of a node ready for a command</summary>
        public const int ODP_OKSIZE = 0;
    }
}
