/*
 * Builds ISO 7816-4 command APDUs for a smart card and sends each one through
 * IFD_Api.IFD_T1Transmit on the given card handle. Every method fills a fresh 256-byte command
 * buffer and transmits it. On a zero return code it splits the reply into data and the two
 * trailing status bytes, and packs those status bytes into uiSW12. The return value is only the
 * transmit code, so card-level success must be read from uiSW12, which is left unchanged when the
 * transmit fails. The record commands carry no file identifier and act on the EF currently
 * selected on the card, such as one chosen through FISC_SelectEF.
 */
using System;

namespace VelveNix
{
    class FISC_Api
    {
        /// <summary>
        /// Sends SELECT (INS A4) with P1 02 and the first two bytes of baEFID as the file ID,
        /// making a 7-byte command: 4 header bytes, Lc 02 and the ID.
        /// </summary>
        public static int FISC_SelectEF(nuint hCard, Byte[] baEFID, ref int uiSW12)
        {
            Byte[] baBuf_CMD = { 0x00, 0xA4, 0x02, 0x00 };
            Byte[] baCMD = new Byte[256];
            Byte[] baRBuf = new Byte[256];
            int rc = 0;
            int iPtr = 0;
            // Goes in as the reply buffer's capacity (256); after the transmit the code below uses
            // it as the received length.
            int iRBufLen = baRBuf.Length;

            Array.Copy(baBuf_CMD, baCMD, 4);
            iPtr += 4;
            baCMD[iPtr++] = 0x02;
            Array.Copy(baEFID, 0, baCMD, iPtr, 2);
            iPtr += 2;

            rc = IFD_Api.IFD_T1Transmit(hCard, baCMD, iPtr, ref baRBuf, ref iRBufLen);

            if (rc == 0)
            {
                // SW1 becomes the high byte and SW2 the low byte, so a reply ending 90 00 gives
                // 0x9000. This assumes the reply holds at least the two status bytes.
                uiSW12 = (baRBuf[iRBufLen - 2] << 8) + baRBuf[iRBufLen - 1];
            }

            return rc;
        }
        /// <summary>
        /// Sends READ RECORD with P2 04, which reads record number bRecID of the current EF, and
        /// sends bLen as Le, the number of bytes expected.
        /// </summary>
        public static int FISC_ReadRecord(nuint hCard, Byte bRecID, Byte bLen, ref Byte[] baBuf, ref Byte bRLen, ref int uiSW12)
        {
            Byte[] baCMD = new Byte[256];
            Byte[] baRBuf = new Byte[256];

            int rc = 0;
            int iPtr = 0;
            int iRBufLen = baRBuf.Length;

            baCMD[iPtr++] = 0x00;
            baCMD[iPtr++] = 0xB2;
            baCMD[iPtr++] = bRecID;
            baCMD[iPtr++] = 0x04;
            baCMD[iPtr++] = bLen;

            rc = IFD_Api.IFD_T1Transmit(hCard, baCMD, iPtr, ref baRBuf, ref iRBufLen);

            if (rc == 0)
            {
                uiSW12 = (baRBuf[iRBufLen - 2] << 8) + baRBuf[iRBufLen - 1];
                // The data length excludes the status bytes, so an 18-byte reply gives bRLen 16.
                // The caller's baBuf must hold at least that many bytes.
                bRLen = (Byte)(iRBufLen - 2);
                Array.Copy(baRBuf, 0, baBuf, 0, iRBufLen - 2);
            }

            return rc;
        }
        /// <summary>
        /// Matches FISC_ReadRecord except for P2 05, which in ISO 7816-4 asks for all records from
        /// bRecID up to the last, returned in one response.
        /// </summary>
        public static int FISC_ReadAllRecord_S(nuint hCard, Byte bRecID, Byte bLen, ref Byte[] baBuf, ref Byte bRLen, ref int uiSW12)
        {
            Byte[] baCMD = new Byte[256];
            Byte[] baRBuf = new Byte[256];

            int rc = 0;
            int iPtr = 0;
            int iRBufLen = baRBuf.Length;

            baCMD[iPtr++] = 0x00;
            baCMD[iPtr++] = 0xB2;
            baCMD[iPtr++] = bRecID;
            baCMD[iPtr++] = 0x05;
            baCMD[iPtr++] = bLen;

            rc = IFD_Api.IFD_T1Transmit(hCard, baCMD, iPtr, ref baRBuf, ref iRBufLen);

            if (rc == 0)
            {
                uiSW12 = (baRBuf[iRBufLen - 2] << 8) + baRBuf[iRBufLen - 1];
                bRLen = (Byte)(iRBufLen - 2);
                Array.Copy(baRBuf, 0, baBuf, 0, iRBufLen - 2);
            }

            return rc;
        }
        /// <summary>
        /// Sends VERIFY with bPq as P2 and exactly 8 bytes from baBuf as data, making a 13-byte
        /// command. A baBuf shorter than 8 bytes makes Array.Copy throw.
        /// </summary>
        public static int FISC_VerifyPIN(nuint hCard, Byte bPq, Byte[] baBuf, ref int uiSW12)
        {
            Byte[] baCMD = new Byte[256];
            Byte[] baRBuf = new Byte[256];

            int rc = 0;
            int iPtr = 0;
            int iRBufLen = baRBuf.Length;

            baCMD[iPtr++] = 0x00;
            baCMD[iPtr++] = 0x20;
            baCMD[iPtr++] = 0x00;
            baCMD[iPtr++] = bPq;
            baCMD[iPtr++] = 0x08;
            Array.Copy(baBuf, 0, baCMD, iPtr, 8);
            iPtr += 8;

            rc = IFD_Api.IFD_T1Transmit(hCard, baCMD, iPtr, ref baRBuf, ref iRBufLen);

            if (rc == 0)
            {
                uiSW12 = (baRBuf[iRBufLen - 2] << 8) + baRBuf[iRBufLen - 1];
            }

            return rc;
        }
        /// <summary>
        /// Sends only a four-byte header with class 0x80, with no Lc or data bytes.
        /// </summary>
        public static int FISC_VerifyPIN2(nuint hCard, Byte bPq, Byte[] baBuf, ref int uiSW12)
        {
            Byte[] baCMD = new Byte[256];
            Byte[] baRBuf = new Byte[256];

            int rc = 0;
            int iPtr = 0;
            int iRBufLen = baRBuf.Length;

            baCMD[iPtr++] = 0x80;
            baCMD[iPtr++] = 0x20;
            baCMD[iPtr++] = 0x00;
            baCMD[iPtr++] = bPq;

            rc = IFD_Api.IFD_T1Transmit(hCard, baCMD, iPtr, ref baRBuf, ref iRBufLen);

            if (rc == 0)
            {
                uiSW12 = (baRBuf[iRBufLen - 2] << 8) + baRBuf[iRBufLen - 1];
            }

            return rc;
        }
        /// <summary>
        /// Writes bLen bytes from baBuf to record bRecID of the current EF. For example, bLen 10
        /// gives a 15-byte command: 5 header and length bytes plus 10 data bytes.
        /// </summary>
        public static int FISC_UpdateRecord(nuint hCard, Byte bRecID, Byte bLen, Byte[] baBuf, ref int uiSW12)
        {
            Byte[] baCMD = new Byte[256];
            Byte[] baRBuf = new Byte[256];

            int rc = 0;
            int iPtr = 0;
            int iRBufLen = baRBuf.Length;

            baCMD[iPtr++] = 0x00;
            baCMD[iPtr++] = 0xD2;
            baCMD[iPtr++] = bRecID;
            baCMD[iPtr++] = 0x04;
            baCMD[iPtr++] = bLen;
            Array.Copy(baBuf, 0, baCMD, iPtr, bLen);
            iPtr += bLen;

            rc = IFD_Api.IFD_T1Transmit(hCard, baCMD, iPtr, ref baRBuf, ref iRBufLen);

            if (rc == 0)
            {
                uiSW12 = (baRBuf[iRBufLen - 2] << 8) + baRBuf[iRBufLen - 1];
            }

            return rc;
        }
        /// <summary>
        /// baP1P2 supplies P1 and P2 as they are. The command is the header, Lc = bLc, bLc data
        /// bytes, then one Le byte, and the card's response data is copied into baRBuf.
        /// </summary>
        public static int FISC_WriteRecordWithSNUMTAC(nuint hCard, Byte[] baP1P2, Byte bLc, Byte[] baBuf, ref Byte[] baRBuf, ref Byte bRLen, ref int uiSW12)
        {
            Byte[] baCMD_BUF = new Byte[256];
            Byte[] baRSP = new Byte[256];
            int rc = 0;
            int iPtr = 0;
            int uiRSPLen = baRSP.Length;

            baCMD_BUF[iPtr++] = 0x00;
            baCMD_BUF[iPtr++] = 0xE2;
            baCMD_BUF[iPtr++] = baP1P2[0];
            baCMD_BUF[iPtr++] = baP1P2[1];
            baCMD_BUF[iPtr++] = bLc;
            Array.Copy(baBuf, 0, baCMD_BUF, iPtr, bLc);
            iPtr += bLc;
            // In a short APDU, Le 00 asks for up to 256 response bytes, so the card can return
            // data along with the status. With bLc 16 the command is 22 bytes.
            baCMD_BUF[iPtr++] = 0x00;

            rc = IFD_Api.IFD_T1Transmit(hCard, baCMD_BUF, iPtr, ref baRSP, ref uiRSPLen);

            if (rc == 0)
            {
                uiSW12 = (baRSP[uiRSPLen - 2] << 8) + baRSP[uiRSPLen - 1];
                bRLen = (Byte)(uiRSPLen - 2);
                Array.Copy(baRSP, 0, baRBuf, 0, uiRSPLen - 2);
            }

            return rc;
        }
        public static int FISC_ReadBinary(nuint hCard, int uiAddr, Byte bLen, ref Byte[] baBuf, ref Byte bRLen, ref int uiSW12)
        {
            Byte[] baCMD = new Byte[256];
            Byte[] baRBuf = new Byte[256];

            int rc = 0, iPtr = 0;
            int pRBufLen = baRBuf.Length;

            baCMD[iPtr++] = 0x00;
            baCMD[iPtr++] = 0xB0;
            baCMD[iPtr++] = 0x00;
            baCMD[iPtr++] = 0x00;
            baCMD[iPtr++] = 0x10;
            rc = IFD_Api.IFD_T1Transmit(hCard, baCMD, iPtr, ref baRBuf, ref pRBufLen);

            if (rc == 0)
            {
                uiSW12 = (baRBuf[pRBufLen - 2] << 8) + baRBuf[pRBufLen - 1];
                bRLen = (Byte)(pRBufLen - 2);
                Array.Copy(baRBuf, 0, baBuf, 0, pRBufLen - 2);
            }
            else
            {
                // Of these methods, only this one logs a failed transmit; the others just return
                // rc.
                Global.Logger.Error("FISC_ReadBinary Error, rc = {0}", rc);
            }

            return rc;
        }



    }
}
