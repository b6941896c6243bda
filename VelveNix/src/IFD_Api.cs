using System;
using System.Runtime.InteropServices;

namespace VelveNix
{
    /// <summary>
    /// Sends a command APDU to the card over T=1 (winscard.dll SCardTransmit).
    /// </summary>
    class IFD_Api
    {
        private const uint SCARD_PROTOCOL_T1 = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        [DllImport("winscard.dll")]
        private static extern int SCardTransmit(nuint hCard, ref SCARD_IO_REQUEST pioSendPci, Byte[] pbSendBuffer, int cbSendLength,
            IntPtr pioRecvPci, Byte[] pbRecvBuffer, ref int pcbRecvLength);

        /// <summary>
        /// rLen holds the room in rBuf on entry and the length received on return; the result is
        /// the winscard code.
        /// </summary>
        public static int IFD_T1Transmit(nuint hCard, Byte[] cmd, int cmdLen, ref Byte[] rBuf, ref int rLen)
        {
            SCARD_IO_REQUEST sendPci = new SCARD_IO_REQUEST();
            sendPci.dwProtocol = SCARD_PROTOCOL_T1;
            sendPci.cbPciLength = (uint)Marshal.SizeOf(typeof(SCARD_IO_REQUEST));

            return SCardTransmit(hCard, ref sendPci, cmd, cmdLen, IntPtr.Zero, rBuf, ref rLen);
        }
    }
}
