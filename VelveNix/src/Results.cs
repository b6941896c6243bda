/*
 * Declares integer result codes and a plain class of ten public string fields; neither type has
 * methods.
 */
using System;

namespace VelveNix {
    internal class Results {
        /// <summary>
        /// Zero alone means success; every other code is nonzero.
        /// </summary>
        public const Int32 CMD_ERR_OK = 0x0;
        public const Int32 CMD_ERR_SystemError = 0x1001;
        public const Int32 CMD_ERR_CardError = 0x1002;
        public const Int32 CMD_ERR_UnknowCommand = 0x1003;
        public const Int32 CMD_ERR_AuthorityFail = 0x1004;
        public const Int32 CMD_ERR_CancelCommand = 0x1005;
        public const Int32 CMD_ERR_InputFormatError = 0x1006;
        public const Int32 CMD_ERR_DecryptFail = 0x1007;
        public const Int32 CMD_ERR_Timeout = 0x1008;
        public const Int32 CMD_ERR_FileError = 0x1009;
        /// <summary>
        /// Codes are hexadecimal, so 0x1010 follows 0x1009 and 0x100A through 0x100F stay
        /// unassigned.
        /// </summary>
        public const Int32 CMD_ERR_DifferentCard = 0x1010;
        public const Int32 CMD_ERR_ParametersError = 0x1011;
        public const Int32 CMD_ERR_ReaderError = 0x1012;
        public const Int32 CMD_ERR_InfoNotMatch = 0x1013;
        public const Int32 CMD_ERR_Other = 0x1100;
    }

    /// <summary>
    /// Every field starts as an empty string, not null, until code assigns otherwise.
    /// </summary>
    public class TradeOutInfo {
        public string issue_no = "";
        public string memo = "";
        public string card_no = "";
        public string acno = "";
        public string ic_sno = "";
        public string tac = "";
        public string p_code = "";
        public string date_time = "";
        public string chk_code = "";
        public string amt = "";
    }
}
