/*
 * Integer result codes for commands. Zero means success, errors start at 0x1001, and 0x1100 is the
 * catch-all for other failures.
 */
namespace BranoVik
{
    class Results
    {
        public const int CMD_ERR_OK                = 0;
        public const int CMD_ERR_SystemError       = 0x1001;
        public const int CMD_ERR_CardError         = 0x1002;
        public const int CMD_ERR_UnknowCommand     = 0x1003;
        public const int CMD_ERR_AuthorityFail     = 0x1004;
        public const int CMD_ERR_CancelCommand     = 0x1005;
        public const int CMD_ERR_InputFormatError  = 0x1006;
        public const int CMD_ERR_DecryptFail       = 0x1007;
        public const int CMD_ERR_Timeout           = 0x1008;
        public const int CMD_ERR_FileError         = 0x1009;
        /// <summary>
        /// The codes jump from 0x1009 to 0x1010, so 0x100A through 0x100F are unused.
        /// </summary>
        public const int CMD_ERR_DifferentCard     = 0x1010;
        public const int CMD_ERR_ParametersError   = 0x1011;
        public const int CMD_ERR_ReaderError       = 0x1012;
        public const int CMD_ERR_InfoNotMatch      = 0x1013;
        public const int CMD_ERR_Other             = 0x1100;
    }
}
