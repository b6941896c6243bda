/*
 * Declares the PC/SC calls of winscard.dll that the reader code uses: establish and release a
 * context, list readers, connect to and disconnect from a card, and wait for reader state changes.
 * Each enum holds only the members the callers pass or test. The ANSI entry points are used, so
 * reader names marshal as single-byte strings, and SCARD_READERSTATE follows the ANSI layout with
 * the ATR held inline.
 */
using System;
using System.Runtime.InteropServices;

namespace VelveNix
{
    /// <summary>
    /// The PC/SC calls of winscard.dll that ReaderFunc makes (ANSI forms).
    /// </summary>
    static class Card
    {
        public enum Scope : uint
        {
            SCARD_SCOPE_USER = 0,
        }

        public enum ShareMode : uint
        {
            SCARD_SHARE_SHARED = 2,
        }

        public enum Protocol : uint
        {
            /// <summary>
            /// Offers both protocols, and the card and reader settle on one, which comes back in
            /// pdwActiveProtocol.
            /// </summary>
            T0orT1 = 3,     // SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1
        }

        public enum Disposition : uint
        {
            SCARD_LEAVE_CARD = 0,
        }

        /// <summary>
        /// These are flags, so several can be set at once in one state word.
        /// </summary>
        [Flags]
        public enum State : uint
        {
            SCARD_STATE_UNAWARE = 0x00,
            /// <summary>
            /// Set in dwEventState when the reader's state differs from the dwCurrentState passed
            /// in.
            /// </summary>
            SCARD_STATE_CHANGED = 0x02,
            SCARD_STATE_EMPTY = 0x10,
            SCARD_STATE_PRESENT = 0x20,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            /// <summary>
            /// The state the caller already knows; SCardGetStatusChange returns once the actual
            /// state differs from it or the timeout ends.
            /// </summary>
            public State dwCurrentState;
            public State dwEventState;
            public uint cbAtr;
            /// <summary>
            /// The ANSI structure holds the ATR in a fixed 36-byte buffer, and cbAtr gives how many
            /// of those bytes are valid.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        [DllImport("winscard.dll")]
        public static extern int SCardEstablishContext(Scope dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out UIntPtr phContext);

        [DllImport("winscard.dll")]
        public static extern int SCardReleaseContext(UIntPtr hContext);

        /// <summary>
        /// mszReaders receives a multi-string, with names separated by 0 bytes and ended by an
        /// extra 0. pcchReaders holds the buffer size on entry and the length used on return.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        public static extern int SCardListReaders(UIntPtr hContext, string mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
        public static extern int SCardConnect(UIntPtr hContext, string szReader, ShareMode dwShareMode, Protocol dwPreferredProtocols,
            ref UIntPtr phCard, ref uint pdwActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern int SCardDisconnect(UIntPtr hCard, Disposition dwDisposition);

        /// <summary>
        /// The reader states are updated in place, hence [In, Out]. dwTimeout is in milliseconds.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi)]
        public static extern int SCardGetStatusChange(UIntPtr hContext, int dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, int cReaders);
    }
}
