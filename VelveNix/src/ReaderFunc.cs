/*
 * Drives a PC/SC smart-card reader and the chip card in it through the Card, FISC_Api and IFD_Api
 * wrappers. Callers open a context with ConnectReader, pick a reader with SetReaderName and
 * connect the card with ConnectCard. They can then run inquiry, tax payment, transfer, OTP or
 * PIN-change operations. Each transaction method validates its arguments and gets user
 * confirmation and a PIN from an HTML dialog shown on the WPF UI thread. It then reads card
 * records through get_record or FillCardInfo, sends a signed write with WriteRecordWithSNUMTAC and
 * parses the reply with ReadTradeOut. Results come back as return values plus the shared retCode
 * field, which most methods reset to SUCCESS on entry and overwrite with the last failing code,
 * while uiSW12 holds the status word of the latest FISC_Api call.
 */
using System;
using VelveNix.Dialog;
using System.Text;
using LitJson;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Threading;

namespace VelveNix
{
    public class ReaderFunc
    {
        /// <summary>
        /// Passed into each SCardDialog created in WaitDialogReply.
        /// </summary>
        public ForBrowserWssBehavior wsBehavior;

        /// <summary>
        /// PC/SC context filled by SCardEstablishContext in ConnectReader. ListReaders, the
        /// status-change waits and SCardConnect all use it, and DisConnectReader zeroes it only
        /// after a successful release.
        /// </summary>
        public UIntPtr ContextHandle;
        /// <summary>
        /// Connection used by every FISC_Api and IFD_Api call in this class. It is set by
        /// ConnectCard or SetCardHandle and zeroed only by a successful DisConnectCard.
        /// </summary>
        public UIntPtr CardHandle = UIntPtr.Zero;
        /// <summary>
        /// Set by SetReaderName. ConnectCard and the status-change waits address the reader by this
        /// exact string.
        /// </summary>
        public string readerName = "";
        /// <summary>
        /// When true, WriteRecordWithSNUMTAC shows a hint dialog during 10 80 writes, and the
        /// inquiry and re-insert flows skip host-side PIN verification. It is set by name matching
        /// in SetReaderName or directly by SetConfirmReader.
        /// </summary>
        public bool sg_reader = false;
        /// <summary>
        /// Only forwarded to dialogs as init_data.is_easymode.
        /// </summary>
        public bool easyMode = false;
        public bool isDisConnectCardOnLeave = false;
        /// <summary>
        /// Encrypted JSON dialog configuration. GetDialogURL decrypts it on every call, and
        /// SetViewState accepts 1 to 2048 characters for it.
        /// </summary>
        public string viewState = "";
        //for testing, default to 9000
        public int uiSW12 = 0x9000;

        /// <summary>
        /// Outcome code of the most recent operation, where 0 (SUCCESS) means success. Public
        /// methods reset it on entry, so read it right after the call whose failure you need to
        /// explain.
        /// </summary>
        public int retCode;

        /// <summary>
        /// Filled by SCardConnect in ConnectCard with the negotiated protocol.
        /// </summary>
        private uint activeProtocol;

        /// <summary>
        /// Serializes access to hintDialog so that showing or closing it in WriteRecordWithSNUMTAC
        /// does not interleave with NotifyConnectClosed.
        /// </summary>
        private object hintDialog_Lock = new object();
        /// <summary>
        /// Non-null only while a confirm-reader write on file 10 80 is in progress.
        /// </summary>
        private HintDialog hintDialog = null;

        /// <summary>
        /// Return codes of WaitCardEjectAsync and WaitCardInsertAsync.
        /// </summary>
        private const int WAIT_RESULT_OK = 0;
        private const int WAIT_RESULT_FAIL = 1;
        private const int WAIT_RESULT_CANCEL = 2;

        /// <summary>
        /// Transfer formats selected by tfr_type. 252X carries the destination account in an
        /// 80-byte write with p_code 252n, and 256X leaves it out in a 64-byte write with p_code
        /// 256n.
        /// </summary>
        private const int TFR_TYPE_252X = 0;
        private const int TFR_TYPE_256X = 1;

        /// <summary>
        /// Dialog ids passed to WaitDialogReply. GetDialogURL maps each to a config key except
        /// DLG_SGHINT, which has no mapping and makes that lookup fail with E_UNEXPECTED.
        /// </summary>
        public const int DLG_INQUIRY = 1;
        public const int DLG_PAYTAX = 2;
        public const int DLG_TRANSFER = 3;
        public const int DLG_PAYCHT = 4;
        public const int DLG_WAITCARD = 5;
        public const int DLG_CHANGEPW = 6;
        public const int DLG_GETOTP = 7;
        public const int DLG_SGHINT = 8;

        /// <summary>
        /// Hint texts shown on a confirm reader, picked by the processing code at the start of the
        /// write data.
        /// </summary>
        private const string DLG_HINT_WAITINQUIRY = "讀卡機將提示您確認下列項目，正確請按【確認】鍵，\n資料有誤或想取消查詢，請按【取消】鍵：\n\n  PCode     : 處理代碼，2500 為餘額查詢。\n  Account-No: 卡片帳號。\n\n最後出現 PLS ENTER PIN 時，請輸入密碼。";
        private const string DLG_HINT_WAITPAYTAX = "讀卡機將提示您確認下列項目，正確請按【確認】鍵，\n資料有誤或想取消交易，請按【取消】鍵：\n\n  PCode     : 處理代碼，2531 ~ 2532 為繳納稅費交易。\n  Amount    : 轉帳金額。\n  Account-No: 轉出帳號。\n  Recon-No  : 依繳款類別的不同，可能是銷帳編號、\n              身分證字號或營利事業編號。\n\n最後出現 PLS ENTER PIN 時，請輸入密碼。";
        private const string DLG_HINT_WAITTRANSFER = "讀卡機將提示您確認下列項目，正確請按【確認】鍵，\n資料有誤或想取消交易，請按【取消】鍵：\n\n  PCode       : 處理代碼，2521 ~ 2525 為轉帳交易。\n  Amount      : 轉帳金額。\n  To-Account  : 轉入帳號。\n  From-Account: 轉出帳號。\n\n最後出現 PLS ENTER PIN 時，請輸入密碼。";
        private const string DLG_HINT_WAITTRANSFER_256X = "讀卡機將提示您確認下列項目，正確請按【確認】鍵，\n資料有誤或想取消交易，請按【取消】鍵：\n\n  PCode       : 處理代碼，2561 ~ 2564 為轉帳交易。\n  Amount      : 轉帳金額。\n  To-Account  : 轉入帳號。\n  From-Account: 轉出帳號。\n\n最後出現 PLS ENTER PIN 時，請輸入密碼。";

        /// <summary>
        /// Only stores the behaviour object for dialogs; no reader or card is touched until
        /// ConnectReader and ConnectCard are called.
        /// </summary>
        public ReaderFunc(ForBrowserWssBehavior _wsBehavior)
        {
            wsBehavior = _wsBehavior;
        }
        #region my method
        #region read_fisc_card
        /// <summary>
        /// Selects file efid, reads record rid into a 255-byte buffer and returns the payload. Byte
        /// 1 of the response holds the payload size and the data starts at byte 2. The returned
        /// length is the smaller of buf_len and that size, so a size of 12 with buf_len 8 yields
        /// bytes 2 to 9. Returns null on a driver error or on any status word other than 0x9000,
        /// leaving retCode or uiSW12 to show which.
        /// </summary>
        private byte[] get_record(byte[] efid, byte rid, int buf_len)
        {
            retCode = (int)eRetCode.SUCCESS;
            byte outlen = 0;
            byte[] outRecBuff = new byte[255];

            // The record read below works on the file chosen here, so selection must succeed
            // first.
            retCode = FISC_Api.FISC_SelectEF(CardHandle, efid, ref uiSW12);
            if (retCode != 0)
                return null;

            if (uiSW12 != 0x9000)
                return null;

            retCode = FISC_Api.FISC_ReadRecord(
                CardHandle,
                rid,
                (byte)outRecBuff.Length,
                ref outRecBuff,
                ref outlen,
                ref uiSW12
                );

            if (retCode != 0)
                return null;

            if (uiSW12 != 0x9000)
                return null;

            byte asize = outRecBuff[1];
            return Util.SubArray(outRecBuff, 2, Math.Min(buf_len, asize));
        }

        /// <summary>
        /// Reads all records from record start of file efid in one call. It rewrites them into a
        /// ';'-separated, 0-terminated byte string in a fresh 256-byte buffer, or returns null on a
        /// driver or status failure.
        /// </summary>
        public byte[] get_all_records(byte[] efid, byte start)
        {
            retCode = (int)eRetCode.SUCCESS;
            byte outlen = 0;
            byte[] outRecBuff = new byte[255];

            retCode = FISC_Api.FISC_SelectEF(CardHandle, efid, ref uiSW12);
            if (retCode != 0)
                return null;

            if (uiSW12 != 0x9000)
                return null;

            retCode = FISC_Api.FISC_ReadAllRecord_S(
                CardHandle,
                start,
                (byte)outRecBuff.Length,
                ref outRecBuff,
                ref outlen,
                ref uiSW12
                );

            if (retCode != 0)
                return null;

            if (uiSW12 != 0x9000)
                return null;

            //result_multi_records is a sequence of length-prefixed records.
            //We append ';' to its end to form my own sequence of records.
            //notes that the last record is suffixed by a '\0'
            byte[] new_buff = new byte[256];
            // Parsing skips byte 0, then takes a length byte and that many data bytes, then skips
            // one more byte before the next length. Example: the response
            // x,3,'A','B','C',y,2,'D','E',z with outlen 10 gives 'ABC;DE;', and the line after the
            // loop turns the last ';' into 0.
            int idx = 1, new_idx = 0;
            while (idx < outlen)
            {
                //length
                byte len = outRecBuff[idx++];
                Array.Copy(outRecBuff, idx, new_buff, new_idx, len);

                idx += (len + 1);
                new_idx += len;
                new_buff[new_idx++] = (byte)';';
            }

            // Overwrites the trailing ';' with 0, so the string ends in a terminator instead of a
            // separator.
            new_buff[new_idx - 1] = 0;

            return new_buff;
        }

        /// <summary>
        /// get current time and check code.
        /// </summary>
        /// <param name="date_time">current time</param>
        /// <param name="chk_code">check code</param>
        private void get_date_time_and_chk_code(out string date_time, out string chk_code)
        {
            // The last digit of the value being checked selects one of these ten addends.
            int[] rand_to_add = {
                13579246, 28654202, 34680135, 44825917, 18502576,
                25410943, 39416429, 49348102, 16845320, 22591573
            };

            //datetime
            DateTime t = DateTime.Now;
            // The 14-digit local time is returned as is and also feeds the check code below.
            date_time = t.ToString("yyyyMMddHHmmss");

            //calc chk code
            int chk_val = int.Parse(date_time.Substring(6));    //get last 8 digits
            // Example: the last eight digits 01120000 parse as 1120000. 1120000 % 10 = 0, so
            // 13579246 is added, giving 14699246. The largest possible sum, 31235959 + 49348102 =
            // 80584061, still has 8 digits, so D8 always yields exactly eight.
            chk_val += rand_to_add[chk_val % 10];
            chk_code = chk_val.ToString("D8");
        }

        /// <summary>
        /// Sends the PIN to the card. Only 6 to 12 decimal digits are accepted; anything else sets
        /// E_WRONG_PARAM without contacting the card. Returns true only when the driver call
        /// succeeds and the status word is 0x9000.
        /// </summary>
        private bool VerifyPIN(string strPin)
        {
            retCode = (int)eRetCode.SUCCESS;
            int len = strPin.Length;
            if ((len < 6) || (len > 12) || !Util.Verify_NumberStr(strPin))
            {
                retCode = (int)eRetCode.E_WRONG_PARAM;
                return false;
            }

            //make 16 bytes password
            byte[] pin = Util.pack(Util.pad_password(strPin));
            retCode = FISC_Api.FISC_VerifyPIN(CardHandle, 0x10, pin, ref uiSW12);
            if (retCode != 0 || uiSW12 != 0x9000)
                return false;

            return true;
        }

        /// <summary>
        /// Drops and reopens the card connection, then re-selects file 10 80 through ValidFiscCard.
        /// ConnectCard is retried every 50 ms, up to 100 times (about 5 seconds), until it succeeds
        /// with a non-zero handle.
        /// </summary>
        private bool ReConnectCard()
        {
            retCode = (int)eRetCode.SUCCESS;
            DisConnectCard();

            int retryCnt = 0;
            while (!ConnectCard() || CardHandle == UIntPtr.Zero)
            {
                // If ConnectCard kept succeeding but left a zero handle, retCode is still 0. It is
                // replaced with E_UNEXPECTED so the caller sees a failure code.
                if (retryCnt >= 100)
                {
                    if (retCode == 0)
                        retCode = (int)eRetCode.E_UNEXPECTED;

                    return false;
                }

                Thread.Sleep(50);     //milliseconds
                ++retryCnt;
            }

            return ValidFiscCard();
        }

        /// <summary>
        /// Resolves the page URL for a dialog id from the decrypted config. A configured path
        /// starting with '/' or '\' is rebased onto dlg_root, any other configured path is used as
        /// given, and a missing key falls back to root plus name plus '.html'. Example: dlg_root
        /// 'ui' and dlg_inquiry '/inq.html' give 'ui/inq.html?v=' followed by a random number.
        /// Unmapped ids and any parse or cast error inside the try return null with E_UNEXPECTED.
        /// </summary>
        private string GetDialogURL(int dlgId)
        {
            string cfgPath = "";
            // Decrypting on each call means a new SetViewState value applies to the next dialog.
            DataEnc.CDataEnc dataEnc = new DataEnc.CDataEnc();
            dataEnc.DataDecrypt(viewState, out cfgPath);

            JsonData jCfg;
            string dialogName = "";
            try
            {
                jCfg = JsonMapper.ToObject(cfgPath);
                if (dlgId == DLG_INQUIRY)
                    dialogName = "dlg_inquiry";
                else if (dlgId == DLG_PAYTAX)
                    dialogName = "dlg_paytax";
                else if (dlgId == DLG_TRANSFER)
                    dialogName = "dlg_transfer";
                else if (dlgId == DLG_PAYCHT)
                    dialogName = "dlg_paycht";
                else if (dlgId == DLG_WAITCARD)
                    dialogName = "dlg_waitcard";
                else if (dlgId == DLG_CHANGEPW)
                    dialogName = "dlg_changepw";
                else if (dlgId == DLG_GETOTP)
                    dialogName = "dlg_getotp";
                else
                {
                    retCode = (int)eRetCode.E_UNEXPECTED;
                    return null;
                }

                string root = "";
                if (jCfg.Keys.Contains("dlg_root"))
                    root = (string)jCfg["dlg_root"] + "/";

                string retPath = "";
                if (jCfg.Keys.Contains(dialogName))
                {
                    retPath = (string)jCfg[dialogName];
                    // Only the leading separator is dropped before joining, so root + 'a/b.html'
                    // is built from '/a/b.html'.
                    if (retPath.Length >= 1 && (retPath[0] == '/' || retPath[0] == '\\'))
                        retPath = root + retPath.Substring(1);
                }
                else
                    retPath = root + dialogName + ".html";

                //use random number to avoid caching
                return retPath + "?v=" + Util.GenerateRandomInt(0, 100);
            }
            catch
            {
                retCode = (int)eRetCode.E_UNEXPECTED;
                return null;
            }
        }

        /// <summary>
        /// Overload for callers that only need the success flag; the reply JSON is discarded.
        /// </summary>
        public bool WaitDialogReply(int dlg_id, JsonData passData, bool verifyPIN)
        {
            JsonData dlg_RepJson;
            return WaitDialogReply(dlg_id, passData, verifyPIN, out dlg_RepJson);
        }

        /// <summary>
        /// Shows the dialog for dlg_id modally and returns true when its reply carries SUCCESS in
        /// 'cmd'. With verifyPIN set, the PIN in data.pin must also verify on the card. The page
        /// receives dlg_id, the URL, the reader name and init_data, which is passData or an empty
        /// object extended with is_easymode and is_ckreader. All of it is serialized and encrypted.
        /// retCode ends as the dialog's cmd or as the PIN result.
        /// </summary>
        public bool WaitDialogReply(int dlg_id, JsonData passData, bool verifyPIN, out JsonData dlg_RepJson)
        {
            dlg_RepJson = null;
            retCode = (int)eRetCode.SUCCESS;
            string dlgUrl = GetDialogURL(dlg_id);
            if (dlgUrl == null)
                return false;

            JsonData passJson = new JsonData();
            passJson["dlg_id"] = dlg_id;
            passJson["confirm_url"] = dlgUrl;
            passJson["reader_name"] = readerName;

            if (passData != null)
                passJson["init_data"] = passData;
            else
                passJson["init_data"] = new JsonData();

            passJson["init_data"]["is_easymode"] = easyMode;
            passJson["init_data"]["is_ckreader"] = sg_reader;

            string data = passJson.ToJson();

            DataEnc.CDataEnc dataEnc = new DataEnc.CDataEnc();
            // The dialog only receives this encrypted string, produced with the same CDataEnc used
            // to decrypt viewState.
            dataEnc.DataEncrypt(data, out data);

            //create and show dialog in UI thread
            SCardDialog scard_dlg = MainWindow.instance.Dispatcher.Invoke<SCardDialog>(() =>
            {
                // This runs inside Dispatcher.Invoke, so the worker thread blocks until ShowDialog
                // returns when the dialog closes. A construction or display error shows a message
                // box and yields null, which the caller turns into false.
                try
                {
                    var dlg = new SCardDialog(wsBehavior)
                    {
                        _dlg_id = dlg_id,
                        _url = dlgUrl,
                        _readFunc = this,
                        _jsonDataIn = data
                    };

                    dlg.ShowDialog();
                    return dlg;
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(string.Format("顯示視窗時發生錯誤 {0}", ex.Message));
                    return null;
                }
            });

            if (scard_dlg == null)
                return false;

            // The reply is read only after the modal dialog has closed, and its cmd value becomes
            // retCode.
            dlg_RepJson = scard_dlg.WaitReply();

            retCode = (int)dlg_RepJson["cmd"];
            if (retCode != (int)eRetCode.SUCCESS)
                return false;

            if (verifyPIN)
            {
                string pin = (string)dlg_RepJson["data"]["pin"];
                return VerifyPIN(pin);
            }
            return true;
        }

        /// <summary>
        /// Confirms a transaction with the card taken out and put back. It records the card number
        /// with ReadBinary, shows DLG_WAITCARD and then dlg_id, and reconnects. If the card number
        /// read afterwards differs, it fails with E_INVALID_IFD_FISCTXN. On a regular reader the
        /// PIN typed in the dialog is then verified; with sg_reader set, that step is skipped.
        /// </summary>
        private bool WaitDialogReply_ReInsert(int dlg_id, JsonData passJson)
        {
            retCode = (int)eRetCode.SUCCESS;
            string card_check_1, card_check_2;

            card_check_1 = ReadBinary();
            if (card_check_1 == null)
                return false;

            if (!WaitDialogReply(DLG_WAITCARD, null, false))
                return false;

            JsonData reJson;
            if (!WaitDialogReply(dlg_id, passJson, false, out reJson))
            {
                // Reconnecting after a failed or cancelled dialog leaves the card usable for later
                // calls but overwrites retCode. The dialog's code is therefore saved and restored;
                // if reconnecting itself fails, its own code is reported instead.
                int backupErr = retCode;
                if (!ReConnectCard())
                    return false;

                retCode = backupErr;
                return false;
            }

            // The card may have been removed during the dialogs, so the connection is renewed
            // before the card number is read again.
            if (!ReConnectCard())
                return false;

            card_check_2 = ReadBinary();
            if (card_check_2 == null)
                return false;

            // Both values are unpacked 16-byte card numbers, so any difference means a different
            // card is now in the reader.
            if (card_check_1 != card_check_2)
            {
                retCode = (int)eRetCode.E_INVALID_IFD_FISCTXN;
                return false;
            }

            //send PIN
            if (!sg_reader)
            {
                // The PIN comes from the transaction dialog's reply, not from the DLG_WAITCARD
                // one.
                string pin = (string)reJson["data"]["pin"];
                if (!VerifyPIN(pin))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps FISC_WriteRecordWithSNUMTAC. On a confirm reader writing to file 10 80 with more
        /// than 4 data bytes, it parses the first 4 bytes as a decimal processing code to choose a
        /// hint text. The text is empty for codes outside 2500, 2521-2525, 2561-2564 and 2531-2532.
        /// A HintDialog stays open on the UI thread for the whole card call. Returns true only when
        /// retCode ends as SUCCESS.
        /// </summary>
        private bool WriteRecordWithSNUMTAC(byte[] baP1P2, byte bLc, byte[] baBuf, ref byte[] baRBuf, ref byte bRLen)
        {
            if (sg_reader && baP1P2[0] == 0x10 && baP1P2[1] == 0x80)
            {
                //if cmd is interbank transaction, show hint dialog
                if (bLc > 4)
                {
                    // Encoding.Default decodes the ASCII digits one byte each, so '2522...' in
                    // baBuf yields pCode 2522 and the transfer hint.
                    string msg = "";
                    int pCode = int.Parse(Encoding.Default.GetString(baBuf, 0, 4));
                    if (pCode == 2500)
                        msg = DLG_HINT_WAITINQUIRY;
                    else if (pCode >= 2521 && pCode <= 2525)
                        msg = DLG_HINT_WAITTRANSFER;
                    else if (pCode >= 2561 && pCode <= 2564)
                        msg = DLG_HINT_WAITTRANSFER_256X;
                    else if (pCode == 2531 || pCode == 2532)
                        msg = DLG_HINT_WAITPAYTAX;

                    // The dialog is created through Dispatcher.Invoke so that it belongs to the UI
                    // thread. Storing it under the lock lets NotifyConnectClosed reach it while
                    // the card call below is blocking.
                    lock (hintDialog_Lock)
                    {
                        hintDialog = MainWindow.instance.Dispatcher.Invoke<HintDialog>(() =>
                        {
                            HintDialog hd = new HintDialog();
                            hd.ShowHint(msg);
                            return hd;
                        });
                    }

                    // A call finishing within 100 ms gets its result replaced by
                    // E_UNEXPECTED_HW_EVT, even when the driver reported success.
                    DateTime startTime = DateTime.Now;
                    retCode = FISC_Api.FISC_WriteRecordWithSNUMTAC(CardHandle, baP1P2, bLc, baBuf, ref baRBuf, ref bRLen, ref uiSW12);
                    if ((DateTime.Now - startTime) <= TimeSpan.FromMilliseconds(100))
                    { //if done less than 100 ms, this is abnormal
                        retCode = (int)eRetCode.E_UNEXPECTED_HW_EVT;
                    }

                    lock (hintDialog_Lock)
                    {
                        // Close has to run on the dialog's own dispatcher. Clearing the field
                        // afterwards keeps NotifyConnectClosed away from the closed window.
                        hintDialog.Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)hintDialog.Close);
                        hintDialog = null;
                    }
                }
            }
            else
                retCode = FISC_Api.FISC_WriteRecordWithSNUMTAC(CardHandle, baP1P2, bLc, baBuf, ref baRBuf, ref bRLen, ref uiSW12);

            return (retCode == (int)eRetCode.SUCCESS);
        }

        /// <summary>
        /// Fills card_info from file 10 01. Record 1 gives the issuer number (up to 8 bytes) and
        /// record 2 the 30-byte remark. When bReadOutAcnoFromCard is true, record 2 + accntIndex
        /// gives the account (up to 16 bytes); with accntIndex 1 that is record 3, the first record
        /// FiscListAccounts lists. When it is false, a baAccount1 set by the caller is kept.
        /// Returns the same object, or null at the first failed read.
        /// </summary>
        private stCard_Info FillCardInfo(stCard_Info card_info, int accntIndex, bool bReadOutAcnoFromCard)
        {
            retCode = (int)eRetCode.SUCCESS;
            byte[] baEF1 = { 0x10, 0x01 };

            //Bank-Number
            var recordData = get_record(baEF1, 1, 8);
            if (recordData == null)
                return null;

            card_info.baIssueNo = Util.BytesToString(recordData);

            //備註/行動電話
            var recordData2 = get_record(baEF1, 2, 30);
            if (recordData2 == null)
                return null;

            // Copies a fixed 30 bytes into baRemark, so this assumes the remark record is at least
            // 30 bytes long.
            Array.Copy(recordData2, card_info.baRemark, 30);

            // if EF(bReadOutAcnoFromCard)
            if (bReadOutAcnoFromCard)
            {
                var recordData3 = get_record(baEF1, (byte)(2 + accntIndex), 16);
                if (recordData3 == null)
                    return null;

                card_info.baAccount1 = Util.BytesToString(recordData3);
            }

            return card_info;
        }

        /// <summary>
        /// Parses the card's reply to a SNUMTAC write. It holds a 1-byte length with that many
        /// serial-number bytes, then a 2-byte big-endian length with that many TAC bytes, which are
        /// unpacked to text. Example: buffer[0] = 8 takes bytes 1 to 8 as ic_sno, then bytes 9 and
        /// 10 = 00 08 give an 8-byte TAC starting at byte 11. The other fields are copied from the
        /// request and card_info.
        /// </summary>
        private TradeOutInfo ReadTradeOut(
            byte[] buffer,
            stCard_Info card_info,
            string p_code,
            string date_time,
            string baIFD_Chk_Code
            )
        {
            var txnRet = new TradeOutInfo();
            int index = 0;

            int dwLen;
            dwLen = buffer[index];
            ++index;
            txnRet.ic_sno = Encoding.Default.GetString(buffer, index, dwLen);
            index += dwLen;

            dwLen = (buffer[index] << 8) + buffer[index + 1];
            index += 2;
            txnRet.tac = Util.unpack(Util.SubArray(buffer, index, dwLen), dwLen);

            txnRet.p_code = p_code;
            txnRet.date_time = date_time;
            txnRet.issue_no = card_info.baIssueNo;
            //memo is obsolete. Use issue_no instead
            txnRet.issue_no = card_info.baIssueNo;
            txnRet.memo = Util.unpack(card_info.baRemark, 30);
            txnRet.acno = card_info.baAccount1;

            txnRet.chk_code = baIFD_Chk_Code;

            return txnRet;
        }
        #endregion

        #region card_monitoring
        /// <summary>
        /// Waits until the card leaves readerName. Each pass asks PC/SC for a change away from
        /// PRESENT with no timeout. The loop ends when the reply has both CHANGED and EMPTY set;
        /// otherwise it waits 50 ms and asks again. The token is checked only between calls, so
        /// cancellation is not seen while SCardGetStatusChange is blocking. Any PC/SC error returns
        /// WAIT_RESULT_FAIL with the code in retCode.
        /// </summary>
        public async Task<int> WaitCardEjectAsync(CancellationToken ct)
        {
            var state = new Card.SCARD_READERSTATE();
            retCode = (int)eRetCode.SUCCESS;

            bool bPresent = true;
            while (bPresent)
            {
                if (ct.IsCancellationRequested)
                    return WAIT_RESULT_CANCEL;

                // The struct is refilled every pass because the previous reply is copied back into
                // it at the end of the loop.
                state.szReader = readerName;
                state.pvUserData = IntPtr.Zero;
                state.dwCurrentState = Card.State.SCARD_STATE_PRESENT;
                state.dwEventState = Card.State.SCARD_STATE_UNAWARE;
                state.cbAtr = 0;

                Card.SCARD_READERSTATE[] states = { state };
                retCode = Card.SCardGetStatusChange(ContextHandle, -1, states, 1);   //-1 means infinity timeout

                if (retCode != (int)eRetCode.SUCCESS)
                    return WAIT_RESULT_FAIL;

                state = states[0];
                if ((state.dwEventState & Card.State.SCARD_STATE_CHANGED) > 0 &&
                    (state.dwEventState & Card.State.SCARD_STATE_EMPTY) > 0)
                    bPresent = false;
                else
                    await Task.Delay(50);
            }
            return WAIT_RESULT_OK;
        }

        /// <summary>
        /// Waits for a card to appear and returns OK once both CHANGED and PRESENT are set. An
        /// unavailable reader makes it rebuild the PC/SC context and keep waiting, and 'no readers
        /// available' is also tolerated, so the loop continues through a reader being unplugged.
        /// Other errors return WAIT_RESULT_FAIL.
        /// </summary>
        public async Task<int> WaitCardInsertAsync(CancellationToken ct)
        {
            var state = new Card.SCARD_READERSTATE();
            retCode = (int)eRetCode.SUCCESS;

            bool bPresent = false;
            while (!bPresent)
            {
                if (ct.IsCancellationRequested)
                    return WAIT_RESULT_CANCEL;

                state.szReader = readerName;
                state.pvUserData = IntPtr.Zero;
                state.dwCurrentState = Card.State.SCARD_STATE_EMPTY;
                state.dwEventState = Card.State.SCARD_STATE_UNAWARE;
                state.cbAtr = 0;

                Card.SCARD_READERSTATE[] states = { state };
                retCode = Card.SCardGetStatusChange(ContextHandle, -1, states, 1);   //-1 means infinity timeout

                if (retCode == (int)eRetCode.E_READER_UNAVAILABLE)
                {
                    // Rebuilding changes ContextHandle, which every later PC/SC call in this class
                    // uses.
                    DisConnectReader();
                    ConnectReader();
                }
                else if (retCode != (int)eRetCode.SUCCESS &&
                    retCode != (int)eRetCode.E_NO_READERS_AVAILABLE)
                {
                    return WAIT_RESULT_FAIL;
                }

                state = states[0];
                if ((state.dwEventState & Card.State.SCARD_STATE_CHANGED) > 0 &&
                    (state.dwEventState & Card.State.SCARD_STATE_PRESENT) > 0)
                    bPresent = true;
                else
                    await Task.Delay(50);
            }

            return WAIT_RESULT_OK;
        }
        #endregion
        #endregion

        #region reader_method
        /// <summary>
        /// Only changes the flag sent to dialogs, and it always succeeds.
        /// </summary>
        public bool SetEasyMode(bool isEnable)
        {
            retCode = (int)eRetCode.SUCCESS;
            easyMode = isEnable;
            return true;
        }

        /// <summary>
        /// Reports the version of the executing assembly, not of the card or the reader driver.
        /// </summary>
        public string GetVersion()
        {
            retCode = (int)eRetCode.SUCCESS;
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// A null, empty or over-2048-character value leaves the previous viewState in place.
        /// </summary>
        public bool SetViewState(string _viewState)
        {
            retCode = (int)eRetCode.SUCCESS;
            if (String.IsNullOrEmpty(_viewState) || _viewState.Length > 2048)
            {
                retCode = (int)eRetCode.E_WRONG_PARAM;
                return false;
            }

            viewState = _viewState;
            return true;
        }

        /// <summary>
        /// Opens a user-scope PC/SC context into ContextHandle, which ListReaders, ConnectCard and
        /// the status waits all rely on. Failures are logged and returned as false.
        /// </summary>
        public bool ConnectReader()
        {
            retCode = (int)eRetCode.SUCCESS;
            retCode = Card.SCardEstablishContext(Card.Scope.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ContextHandle);
            if (retCode != (int)eRetCode.SUCCESS)
            {
                Global.Logger.Error($"ConnectReader failed, retCode = {retCode}");
            }
            return (retCode == (int)eRetCode.SUCCESS);
        }

        /// <summary>
        /// A failed release keeps the old ContextHandle value.
        /// </summary>
        public bool DisConnectReader()
        {
            retCode = (int)eRetCode.SUCCESS;
            retCode = Card.SCardReleaseContext(ContextHandle);
            if (retCode != (int)eRetCode.SUCCESS)
            {
                Global.Logger.Error($"DisConnectReader failed, retCode = {retCode}");
            }
            else
            {
                ContextHandle = UIntPtr.Zero;
            }
            return (retCode == (int)eRetCode.SUCCESS);
        }

        /// <summary>
        /// Uses the usual two-call pattern: the first SCardListReaders call with a null buffer
        /// reports the size, and the second fills a buffer of that size. The result is a list of
        /// names separated by '\0' and decoded with the default encoding. Empty pieces from the
        /// terminators are dropped, so no readers yields an empty list rather than null.
        /// </summary>
        public List<string> ListReaders()
        {
            retCode = (int)eRetCode.SUCCESS;
            byte[] buff = null;
            uint length = 0;

            retCode = Card.SCardListReaders(ContextHandle, null, buff, ref length);
            if (retCode != (int)eRetCode.SUCCESS)
                return null;

            buff = new byte[length];
            retCode = Card.SCardListReaders(ContextHandle, null, buff, ref length);
            if (retCode != (int)eRetCode.SUCCESS)
                return null;

            var list = Encoding.Default.GetString(buff).Split('\0').ToList();
            list.RemoveAll(x => { return String.IsNullOrEmpty(x); });
            return list;
        }

        /// <summary>
        /// Stores the reader name and sets sg_reader when the name contains any entry of the
        /// semicolon-separated SGReaderList setting or one of four built-in fragments. Names over
        /// 50 characters are rejected with E_WRONG_PARAM. A null name passes that check but throws
        /// in Contains; the catch turns this into false with E_UNEXPECTED after readerName and
        /// sg_reader have already been reset.
        /// </summary>
        public bool SetReaderName(string _readerName)
        {
            retCode = (int)eRetCode.SUCCESS;
            if (_readerName != null && _readerName.Length > 50)
            {
                retCode = (int)eRetCode.E_WRONG_PARAM;
                return false;
            }

            try
            {
                //可自行設定的 SGReader 清單，分號隔開
                string setting = Config.ReadSetting("SGReaderList");
                // A missing setting gives an empty list, leaving only the built-in names. Example:
                // ' X ; ;Y' yields entries 'X' and 'Y' after trimming and dropping blanks.
                var SGReaderList = (setting == null) ? new List<string>() : setting.Split(';').ToList();
                for (int i = 0; i < SGReaderList.Count; ++i)
                {
                    string t = SGReaderList[i].Trim();
                    if (t == "")
                    {
                        SGReaderList.RemoveAt(i);
                        // Stepping back after RemoveAt keeps the entry that shifted into slot i
                        // from being skipped.
                        --i;
                    }
                    else
                        SGReaderList[i] = t;
                }
                SGReaderList.AddRange(new List<string> {
                    "ACS APG8201",
                    "Todos eCode Connectable",
                    "MCI_OSR_",
                    "ACS ACR83U"
                });

                readerName = _readerName;
                sg_reader = false;
                foreach (var sgR in SGReaderList)
                {
                    // This is a substring test, so a fragment such as 'MCI_OSR_' matches any
                    // reader name that contains it.
                    if (readerName.Contains(sgR))
                    {
                        sg_reader = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Global.Logger.Error($"Exception when SetReaderName: {ex.ToString()}");
                retCode = (int)eRetCode.E_UNEXPECTED;
                return false;
            }
            return true;
        }

        public string GetReaderName()
        {
            retCode = (int)eRetCode.SUCCESS;
            return readerName;
        }

        /// <summary>
        /// Connects to readerName in shared mode allowing T=0 or T=1, writing CardHandle and
        /// activeProtocol. It needs the context from ConnectReader. ReConnectCard calls it in a
        /// retry loop.
        /// </summary>
        public bool ConnectCard()
        {
            retCode = (int)eRetCode.SUCCESS;
            retCode = Card.SCardConnect(ContextHandle, readerName, Card.ShareMode.SCARD_SHARE_SHARED, Card.Protocol.T0orT1, ref CardHandle, ref activeProtocol);
            Global.Logger.Debug("In ConnectCard, CardHandle is {0}", CardHandle);
            if (retCode != (int)eRetCode.SUCCESS)
            {
                Global.Logger.Error("CMD_ConnectCard ({0}) failed, Error={1}, readerName={2}", 31001, retCode, readerName);
            }
            return (retCode == (int)eRetCode.SUCCESS);
        }

        /// <summary>
        /// Disconnects CardHandle using SCARD_LEAVE_CARD and zeroes the handle only on success. A
        /// failure with code 6 while the handle is already zero gets a short log line; other
        /// failures log the handle.
        /// </summary>
        public bool DisConnectCard()
        {
            retCode = (int)eRetCode.SUCCESS;
            retCode = Card.SCardDisconnect(CardHandle, Card.Disposition.SCARD_LEAVE_CARD);
            if (retCode != (int)eRetCode.SUCCESS)
            {
                if (retCode == 6 && CardHandle == UIntPtr.Zero)
                {
                    Global.Logger.Error("Error 6"); 
                }
                else 
                {
                    Global.Logger.Error("CMD_DisConnectCard ({0}) failed, Error={1}, CardHandle = {2}", 31002, retCode, CardHandle);
                }
                
            }
            else
            {
                
                Global.Logger.Info("In DisConnectCard, CardHandle is {0}, and will be set to zero", CardHandle);
                CardHandle = UIntPtr.Zero;
            }
            return (retCode == (int)eRetCode.SUCCESS);
        }

        public int CheckCardInsert()
        {
            retCode = (int)eRetCode.SUCCESS;

            // With the current state UNAWARE, PC/SC reports the reader state at once instead of
            // waiting for a change.
            Card.SCARD_READERSTATE state = new Card.SCARD_READERSTATE();
            state.szReader = readerName;
            state.pvUserData = IntPtr.Zero;
            state.dwCurrentState = Card.State.SCARD_STATE_UNAWARE;
            Card.SCARD_READERSTATE[] states = { state };

            int status = (int)eCardCheckResult.FAIL;    //set initial value
            // Returns CARD_PRESENT or CARD_NOT_PRESENT when the call succeeds. If the call fails,
            // it returns FAIL and leaves the PC/SC code in retCode.
            retCode = Card.SCardGetStatusChange(ContextHandle, 5000, states, 1);
            if (retCode == (int)eRetCode.SUCCESS)
            {
                if ((states[0].dwEventState & Card.State.SCARD_STATE_PRESENT) > 0)
                    status = (int)eCardCheckResult.CARD_PRESENT;
                else
                    status = (int)eCardCheckResult.CARD_NOT_PRESENT;
            }
            return status;
        }

        /// <summary>
        /// 設定是否為確認讀卡機或驗證讀卡機
        /// </summary>
        /// <param name="isConfirmReader">true為確認讀卡機，false為驗證讀卡機</param>
        public bool SetConfirmReader(bool isConfirmReader)
        {
            // Overrides the name-based choice. A later SetReaderName call recomputes sg_reader and
            // replaces this value.
            retCode = (int)eRetCode.SUCCESS;
            sg_reader = isConfirmReader;
            return true;
        }

        /// <summary>
        /// 設定驅動程式與晶片卡之指令回應通道代號
        /// </summary>
        /// <param name="str">設定驅動程式與晶片卡之指令回應通道代號</param>
        public bool SetCardHandle(string str)
        {
            // Parses hex text, padded on the right with '0' to at least 8 characters, as the new
            // CardHandle. Example: '1a2b' becomes '1a2b0000', that is 0x1A2B0000. Null, non-hex or
            // over-16-digit input sets E_INVALID_HANDLE and keeps the old handle.
            retCode = (int)eRetCode.SUCCESS;
            try
            {
                var v = Convert.ToUInt64(str.PadRight(8, '0'), 16);
                CardHandle = new UIntPtr(v);

                Global.Logger.Debug("SetCardHandle: {0}", CardHandle.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Global.Logger.Error("Input: {0}, Exception: {1}", str, ex.ToString());
                retCode = (int)eRetCode.E_INVALID_HANDLE;
                return false;
            }
        }

        /// <summary>
        /// 取得目前卡片通道代號
        /// </summary>
        public string GetCardHandle()
        {
            retCode = (int)eRetCode.SUCCESS;
            // Formats the handle as at least 8 uppercase hex digits, keeps the first 8 and
            // lowercases them, the form SetCardHandle reads back. Example: 0x1A2B0000 gives
            // '1a2b0000'. For a handle wider than 8 digits, only the leading 8 are kept.
            return ((ulong)CardHandle).ToString("X8").Substring(0, 8).ToLower();
        }

        /// <summary>
        /// 增加通道釋放方法
        /// </summary>
        public bool ReleaseCard(string str)
        {
            // Disconnects a connection given as hex text without touching CardHandle. Unlike
            // SetCardHandle, it pads on the left to 16 digits, so '1a2b' means 0x1A2B, not
            // 0x1A2B0000.
            retCode = (int)eRetCode.SUCCESS;
            try
            {
                var v = Convert.ToUInt64(str.PadLeft(16, '0'), 16);
                UIntPtr cardHanle = new UIntPtr(v);

                retCode = Card.SCardDisconnect(cardHanle, Card.Disposition.SCARD_LEAVE_CARD);
                return (retCode == (int)eRetCode.SUCCESS);
            }
            catch
            {
                retCode = (int)eRetCode.E_INVALID_HANDLE;
                return false;
            }
        }

        public bool SetDisConnectCardOnLeave(bool isEnabled)
        {
            retCode = (int)eRetCode.SUCCESS;
            isDisConnectCardOnLeave = isEnabled;
            return true;
        }

        /// <summary>
        /// 驗證 `dllReader.CardHandle` 是否為財金卡，這是一個 side effect method; 
        /// 內部會重設讀卡機指令回應的通道代號
        /// </summary>
        /// <returns>成功且合法回傳 true，否則回傳 false</returns>
        public bool ValidFiscCard()
        {
            // Sends a fixed 14-byte command through IFD_T1Transmit, then selects file 10 80
            // through FISC_Api. For the first step only the driver return code is checked. For the
            // second, the status word must also be 0x9000, and uiSW12 is left holding it.
            retCode = (int)eRetCode.SUCCESS;

            //選取財金卡
            byte[] select_chip =
            {
                0x00,0xA4,0x04,0x00,0x08, 0xA0,0x00, 0x00, 0x01, 0x72, 0x95, 0x00, 0x01, 0x00
            };
            int send_length = 14;
            byte[] select_rec_buff = new byte[512];
            int select_rec_length = select_rec_buff.Length;

            //fisc file prefix
            byte[] FISC_PRE_EF = { 0x10, 0x80 };

            retCode = IFD_Api.IFD_T1Transmit(CardHandle, select_chip, send_length, ref select_rec_buff, ref select_rec_length);
            if (retCode != (int)eRetCode.SUCCESS)
                return false;

            // A driver success with any status other than 0x9000 still returns false.
            retCode = FISC_Api.FISC_SelectEF(CardHandle, FISC_PRE_EF, ref uiSW12);
            if (retCode != (int)eRetCode.SUCCESS)
                return false;

            if (uiSW12 != 0x9000)
                return false;

            return true;
        }

        /// <summary>
        /// 列出「所有」轉出帳號的資訊
        /// </summary>
        /// <returns>回傳電文的非結構化字串，可能為 NULL </returns>
        public string FiscListAccounts()
        {
            // Returns the ';'-separated records of file 10 01 from record 3 onward, as built by
            // get_all_records, or null on failure.
            retCode = (int)eRetCode.SUCCESS;
            byte[] fiscPath = { 0x10, 0x01 };

            byte[] ret = get_all_records(fiscPath, 3);
            if (ret == null)
                return null;

            ret[255] = 0;
            return Util.BytesToString(ret);
        }

        /// <summary>
        /// Same as FiscListAccounts but for file 10 02, starting at record 1.
        /// </summary>
        public string FiscListAccountsIn()
        {
            retCode = (int)eRetCode.SUCCESS;
            byte[] fiscPath = { 0x10, 0x02 };

            byte[] ret = get_all_records(fiscPath, 1);
            if (ret == null)
                return null;

            ret[255] = 0;
            return Util.BytesToString(ret);
        }

        /// <summary>
        /// 取得說目前財金卡發卡行代碼
        /// </summary>
        /// <returns>回傳財金卡發卡行代碼</returns>
        public string GetIssueNo()
        {
            // Reads at most 8 bytes of record 1 in file 10 01, the same value FillCardInfo stores
            // as baIssueNo.
            retCode = (int)eRetCode.SUCCESS;

            byte[] fiscPath = { 0x10, 0x01 };

            var ret = get_record(fiscPath, 1, 8);
            if (ret == null)
                return null;

            return Util.BytesToString(ret);
        }

        /// <summary>
        /// Requires at least one account record, then shows DLG_CHANGEPW with the accounts and
        /// remark. It verifies the old PIN from the reply, checks the new PIN is 6 to 12 digits,
        /// and writes it packed as record 1 of file 00 C2 with length 8. The old PIN is checked on
        /// the card before the new one is validated, so a malformed new PIN is only rejected after
        /// the old one was accepted.
        /// </summary>
        public bool ChangePassword(string remark_utf8)
        {
            retCode = (int)eRetCode.SUCCESS;
            string accounts = "";

            //read the accounts
            accounts = FiscListAccounts();
            if (string.IsNullOrEmpty(accounts))
                return false;

            JsonData msg = new JsonData();
            msg["accounts"] = accounts;
            msg["remark"] = remark_utf8;

            //wait user input
            JsonData dlg_RepJson;
            if (!WaitDialogReply(DLG_CHANGEPW, msg, false, out dlg_RepJson))
                return false;

            string old_pin = (string)dlg_RepJson["data"]["old_pin"];
            if (!VerifyPIN(old_pin))
                return false;

            string new_pin = (string)dlg_RepJson["data"]["new_pin"];
            int len = new_pin.Length;
            if ((len < 6) || (len > 12) || !Util.Verify_NumberStr(new_pin))
            {
                retCode = (int)eRetCode.E_WRONG_PARAM;
                return false;
            }

            byte[] fiscPath = { 0x00, 0xC2 };
            byte[] inbuf = Util.pack(Util.pad_password(new_pin));

            // Both the select and the update must succeed with status 0x9000 for the change to
            // count.
            retCode = FISC_Api.FISC_SelectEF(CardHandle, fiscPath, ref uiSW12);
            if (retCode != (int)eRetCode.SUCCESS)
                return false;

            if (uiSW12 != 0x9000)
                return false;

            retCode = FISC_Api.FISC_UpdateRecord(CardHandle, 1, 8, inbuf, ref uiSW12);
            if (retCode != (int)eRetCode.SUCCESS)
                return false;

            if (uiSW12 != 0x9000)
                return false;

            return true;
        }

        /// <summary>
        /// 讀取卡號; 財金卡發卡行代號(7 byte) + 隨機亂數(9 byte)
        /// </summary>
        /// <returns></returns>
        public string ReadBinary()
        {
            // Reads 16 bytes at offset 0 and returns them unpacked to a string.
            // WaitDialogReply_ReInsert compares two such reads to detect a card swap. Returns null
            // on a driver error or any status other than 0x9000.
            retCode = (int)eRetCode.SUCCESS;
            byte outlen = 0;
            byte[] recBuff = new byte[16];

            retCode = FISC_Api.FISC_ReadBinary(CardHandle, 0, 16, ref recBuff, ref outlen, ref uiSW12);
            Global.Logger.Debug("In ReadBinary, CardHandle is {0}", CardHandle.ToString());
            if (retCode != (int)eRetCode.SUCCESS)
                return null;

            if (uiSW12 != 0x9000)
                return null;

            return Util.unpack(recBuff, 16);
        }

        /// <summary>
        /// 取得一次性密碼
        /// </summary>
        /// <param name="verify_type">驗證方式: 2-電文驗證, 3-GEMALTO讀卡機驗證, 7-GD讀卡機驗證</param>
        /// <returns></returns>
        public TradeOutInfo GetOTP(
            byte verify_type,
            bool verify_pass,
            string remark_utf8
            )
        {
            // Requires a non-empty account list and optionally shows DLG_GETOTP with PIN
            // verification. It then writes the 8 bytes of 'BAROCARD' to file 11 02 (or 11 03 when
            // verify_type is 7) with SNUMTAC and reads the 30-byte remark. The reply is read at
            // fixed offsets: 8 bytes from byte 1 form ic_sno and 8 bytes from byte 11 form tac.
            // These are the positions ReadTradeOut computes for an 8-byte serial and an 8-byte
            // TAC.
            retCode = (int)eRetCode.SUCCESS;
            byte[] baOptions = { 0x10, 0x01 }; //create_command
            byte[] baPre_EF = { 0x11, 0x02 };

            //caculate for SNUMTAC, must be 8 bytes
            byte[] baBuf = Util.StringToBytes("BAROCARD");

            //result of WriteRecordWithSNUMTAC
            byte[] baRBuf = new byte[32];
            byte bRLen = 0x00;  //real buff length

            //read the remark field
            string accounts = FiscListAccounts();
            // A null or empty account list stops the OTP before any dialog or card write.
            if (string.IsNullOrEmpty(accounts))
                return null;

            if (verify_pass)
            {
                //hint client to insert card and read msg
                JsonData msg = new JsonData();
                msg["accounts"] = accounts;
                msg["remark"] = remark_utf8;
                if (!WaitDialogReply(DLG_GETOTP, msg, true))
                    return null;
            }

            // 07 is an ordinary decimal literal in C#, so this matches verify_type 7. Because the
            // target is file 11 02 or 11 03, not 10 80, no hint dialog is shown for this write.
            if (verify_type == 07)
                baPre_EF[1] = 0x03;

            //sign up and get one-time password
            if (!WriteRecordWithSNUMTAC(baPre_EF, 0x08, baBuf, ref baRBuf, ref bRLen))
                return null;

            //read the remark field
            byte[] remark = get_record(baOptions, 2, 30);
            if (remark == null)
                return null;

            return new TradeOutInfo()
            {
                ic_sno = Util.BytesToString(baRBuf, 1, 8),
                tac = Util.unpack(Util.SubArray(baRBuf, 11, 8), 8),
                memo = Util.unpack(remark, 30)
            };
        }

        /// <summary>
        /// Same steps as GetOTP, with the dialog replaced by a direct VerifyPIN on the supplied
        /// pin. Only a null account list fails here; unlike GetOTP, an empty string is accepted.
        /// </summary>
        public TradeOutInfo GetOTPByPin(byte verify_type, string pin)
        {
            retCode = (int)eRetCode.SUCCESS;
            byte[] baOptions = { 0x10, 0x01 }; //create_command
            byte[] baPre_EF = { 0x11, 0x02 };

            //caculate for SNUMTAC, must be 8 bytes
            byte[] baBuf = Util.StringToBytes("BAROCARD");

            //result of WriteRecordWithSNUMTAC
            byte[] baRBuf = new byte[32];
            byte bRLen = 0x00;  //real buff length

            //read the remark field
            string accounts = FiscListAccounts();

            // VerifyPIN runs only when the accounts were read, because || short-circuits. Its
            // retCode, such as E_WRONG_PARAM for a malformed PIN, is what the caller sees.
            if (accounts == null || !VerifyPIN(pin))
                return null;

            if (verify_type == 07)
                baPre_EF[1] = 0x03;

            //sign up and get one-time password
            if (!WriteRecordWithSNUMTAC(baPre_EF, 0x08, baBuf, ref baRBuf, ref bRLen))
                return null;

            //read the remark field
            byte[] remark = get_record(baOptions, 2, 30);
            if (remark == null)
                return null;

            return new TradeOutInfo()
            {
                ic_sno = Util.BytesToString(baRBuf, 1, 8),
                tac = Util.unpack(Util.SubArray(baRBuf, 11, 8), 8),
                memo = Util.unpack(remark, 30)
            };
        }

        /// <summary>
        /// 財金卡 餘額查詢
        /// </summary>
        /// <returns></returns>
        private TradeOutInfo Inquiry(FISC_Inquiry_IN inquiry_In)
        {
            // Refreshes card_info1 from the card, including the account in record 3. It then
            // regenerates the check code from the current time, overwriting the caller's
            // baIFD_Chk_Code, and writes 2500 followed by the check code and the account.
            retCode = (int)eRetCode.SUCCESS;
            inquiry_In.card_info1 = FillCardInfo(inquiry_In.card_info1, 1, true);
            if (inquiry_In.card_info1 == null)
                return null;

            //允許為 NULL 的 request 欄位，原本是 MTAC，但已拿掉

            byte[] baPre_EF = { 0x10, 0x80 };

            byte[] baRBuf = new byte[64];   //result
            byte bRLen = 0;

            string date_time;
            get_date_time_and_chk_code(out date_time, out inquiry_In.baIFD_Chk_Code);

            var dataToSend = "2500" + inquiry_In.baIFD_Chk_Code + inquiry_In.card_info1.baAccount1;
            var bytData = Encoding.Default.GetBytes(dataToSend);

            // 0x1c = 28 = 4 for '2500' + 8 for the check code + 16 for the account, so this length
            // assumes a 16-byte account record.
            if (!WriteRecordWithSNUMTAC(baPre_EF, 0x1c, bytData, ref baRBuf, ref bRLen))
                return null;

            return ReadTradeOut(baRBuf, inquiry_In.card_info1, "2500", date_time, inquiry_In.baIFD_Chk_Code);
        }

        /// <summary>
        /// 跨行查詢帳戶餘額
        /// </summary>
        /// <param name="_bk">發卡行代號</param>
        /// <param name="_acno">帳號</param>
        /// <param name="reinsert">需要重新插卡: true; 不需要: false</param>
        /// <returns>成功回傳交易結果; 失敗回傳 null</returns>
        public TradeOutInfo FiscCardInquiry(string _bk, string _acno, bool reinsert, string remark_utf8)
        {
            // Shows DLG_INQUIRY either with card re-insertion or in place. In place, the host
            // verifies the PIN only on a regular reader, because verifyPIN is passed as
            // !sg_reader. _bk and _acno only appear in the dialog; the account actually queried is
            // read from the card by Inquiry.
            retCode = (int)eRetCode.SUCCESS;
            //extern fun need to create object by hand.
            FISC_Inquiry_IN inquiry_In = new FISC_Inquiry_IN();

            JsonData jData = new JsonData();
            jData["bk"] = _bk;
            jData["acno"] = _acno;
            jData["remark"] = remark_utf8;

            //need to reinsert card.
            if (reinsert)
            {
                if (!WaitDialogReply_ReInsert(DLG_INQUIRY, jData))
                    return null;
            }
            else if (!WaitDialogReply(DLG_INQUIRY, jData, !sg_reader))  //verifyPIN
                return null;

            // The check code set here is replaced by a timestamp-based one inside Inquiry.
            inquiry_In.baIFD_ID = "8899    ";
            inquiry_In.baIFD_Chk_Code = Util.make_random_b64_string(8);

            return Inquiry(inquiry_In);
        }

        /// <summary>
        /// 財金卡 跨行繳交生活費(稅款、資源回收費、規費….等生活費，代收代繳)
        /// </summary>
        /// <returns></returns>
        public TradeOutInfo PayTax(FISC_TAX_IN tax_in, bool bReadOutAcnoFromCard = true)
        {
            // p_code is 2532 when the agency number equals the card issuer number, otherwise 2531.
            // The write length 0x55 = 85 fits an 8-character IFD_ID, 5-digit payment type and
            // 16-character account and cancel number: 4 + 14 + 8 + 8 + 14 + 5 + 16 + 16 = 85. The
            // 14 is the amount as built by FiscCardTax.
            retCode = (int)eRetCode.SUCCESS;
            tax_in.card_info1 = FillCardInfo(tax_in.card_info1, 1, bReadOutAcnoFromCard);
            if (tax_in.card_info1 == null)
                return null;

            //允許為 NULL 的 request 欄位，原本是 MTAC，但已拿掉

            byte[] baPre_EF = { 0x10, 0x80 };

            //serverd PCODE
            string p_code = "";
            if (tax_in.baAagency_No == tax_in.card_info1.baIssueNo)
                p_code = "2532";    // 代繳稅款
            else
                p_code = "2531";    // 代繳補充保險費

            string date_time;
            // The caller's check code is overwritten, and the same date_time goes into both the
            // write and the returned record.
            get_date_time_and_chk_code(out date_time, out tax_in.baIFD_Chk_Code);

            string sTaxBuff = "";   //Hex secondwrite(8)
            sTaxBuff += p_code;                    //AGENCY(4)
            sTaxBuff += tax_in.baMoney;                 //AMOUNT(12)
            sTaxBuff += tax_in.baIFD_ID;                //SERVER-No(12)
            sTaxBuff += tax_in.baIFD_Chk_Code;          //XMN(8), using srand(atoi(1st 3))      
            sTaxBuff += date_time;                      //DT28(14)
            sTaxBuff += tax_in.baPaymentType;           //1=Direct debit, 2=Prepayment(All tax)
            sTaxBuff += tax_in.card_info1.baAccount1;   //DRIN(16)
            sTaxBuff += tax_in.baCancelNo;              //SHLF(16), will be NULL if "baPaymentType" = 2

            // Encoding.Default turns these ASCII fields into one byte per character, which the
            // fixed length passed below relies on.
            byte[] baWriteBuf = Encoding.Default.GetBytes(sTaxBuff);
            byte[] baRBuf = new byte[64];    //result
            byte bRLen = 0;

            if (!WriteRecordWithSNUMTAC(baPre_EF, 0x55, baWriteBuf, ref baRBuf, ref bRLen))
                return null;

            return ReadTradeOut(baRBuf, tax_in.card_info1, p_code, date_time, tax_in.baIFD_Chk_Code);
        }

        /// <summary>
        /// 跨行繳交生活費(稅款、資源回收費..)
        /// </summary>
        /// <param name="_bk">繳款財政部國庫署所屬中部、區國稅局</param>
        /// <param name="_acno">帳號</param>
        /// <param name="_tax_kind">1-直接扣款  2-預繳稅款</param>
        /// <param name="_cancel_no">申報書號碼(10 bytes)</param>
        /// <param name="_amt">金額</param>
        /// <param name="remark_utf8">備註, 代號為 970 的線上平台要輸入，其他平台不用輸入</param>
        /// <returns>成功傳回交易結果, 失敗傳回 null</returns>
        public TradeOutInfo FiscCardTax(
            string _bk,
            string _acno,
            string _tax_kind,
            string _cancel_no,
            string _amt,
            string remark_utf8
            )
        {
            // Validates input, runs the re-insert confirmation with DLG_PAYTAX, then pays from the
            // account read off the card. _tax_kind must be exactly 5 digits and _amt 1 to 12
            // digits and not zero. long.Parse only runs after Verify_NumberStr has accepted the
            // amount. _bk and _acno are shown in the dialog but not used for the payment.
            retCode = (int)eRetCode.SUCCESS;

            //財金卡繳納稅款
            FISC_TAX_IN tax_In = new FISC_TAX_IN();
            //check input validation
            if (!Util.formatCancelNo(_cancel_no) ||
                !Util.Verify_NumberStr(_tax_kind, 5, 5) ||
                !Util.Verify_NumberStr(_amt, 1, 12) ||
                long.Parse(_amt) == 0)
            {
                retCode = (int)eRetCode.E_WRONG_PARAM;
                return null;
            }

            JsonData jData = new JsonData();
            jData["bk"] = _bk;
            jData["acno"] = _acno;
            jData["amt"] = _amt;
            jData["tax_kind"] = _tax_kind;
            jData["cancel_no"] = _cancel_no;
            jData["remark"] = remark_utf8;

            if (!WaitDialogReply_ReInsert(DLG_PAYTAX, jData))
                return null;

            tax_In.baPaymentType = _tax_kind;
            tax_In.baCancelNo = _cancel_no;
            tax_In.baAagency_No = "14700000";
            tax_In.baIFD_ID = "8899    ";
            tax_In.baIFD_Chk_Code = Util.make_random_b64_string(8);
            // Left-pads the amount to 12 digits and appends two zeros, so '1500' becomes
            // '00000000150000' (14 characters).
            tax_In.baMoney = _amt.PadLeft(12, '0') + "00";

            return PayTax(tax_In); //取讀卡機輸入的帳號(已被 FillCardInfo 更新)
        }

        /// <summary>
        /// Variant of FiscCardTax where the caller supplies the paying account and terminal id.
        /// Both are normalized in place by Util.formatAccount and formatTermId. PayTax is told not
        /// to read the account from the card.
        /// </summary>
        public TradeOutInfo FiscCardTax2(
            string _bk,
            string _acno,
            string _tax_kind,
            string _cancel_no,
            string _amt,
            string _term_id,
            string remark_utf8)
        {
            retCode = (int)eRetCode.SUCCESS;

            //財金卡繳納稅款
            FISC_TAX_IN tax_In = new FISC_TAX_IN();
            //check input validation
            if (!Util.formatAccount(ref _acno) ||
                !Util.formatCancelNo(_cancel_no) ||
                !Util.Verify_NumberStr(_tax_kind, 5, 5) ||
                !Util.Verify_NumberStr(_amt, 1, 12) ||
                long.Parse(_amt) == 0 ||
                !Util.formatTermId(ref _term_id))
            {
                retCode = (int)eRetCode.E_WRONG_PARAM;
                return null;
            }

            JsonData jData = new JsonData();
            jData["bk"] = _bk;
            jData["acno"] = _acno;
            jData["amt"] = _amt;
            jData["tax_kind"] = _tax_kind;
            jData["cancel_no"] = _cancel_no;
            jData["remark"] = remark_utf8;

            if (!WaitDialogReply_ReInsert(DLG_PAYTAX, jData))
                return null;

            tax_In.baPaymentType = _tax_kind;
            tax_In.baCancelNo = _cancel_no;

            // This account survives FillCardInfo because PayTax is called with
            // bReadOutAcnoFromCard false.
            tax_In.card_info1.baAccount1 = _acno;
            tax_In.baIFD_ID = _term_id;
            tax_In.baAagency_No = "14700000";
            tax_In.baIFD_Chk_Code = Util.make_random_b64_string(8);
            tax_In.baMoney = _amt.PadLeft(12, '0') + "00";

            return PayTax(tax_In, false); //帳號已經提供
        }

        /// <summary>
        /// 財金卡 跨行轉帳 共用函式
        /// </summary>
        /// <param name="transfer_in"></param>
        /// <param name="tfr_type">一般的帳號: 0, IC卡: 1 </param>
        /// <returns></returns>
        public TradeOutInfo Transfer(FISC_Transfer_IN transfer_in, int tfr_type, bool bReadOutAcnoFromCard = true)
        {
            // The processing code comes from comparing the agency number, the receiving bank and
            // the card's issuer number. With tfr_type 256X, its third digit becomes 6 and the
            // destination account is left out. Example: agency and receiving bank both 14700000
            // with a card issued elsewhere give 2522, or 2562 for 256X.
            retCode = (int)eRetCode.SUCCESS;
            transfer_in.card_info1 = FillCardInfo(transfer_in.card_info1, 1, bReadOutAcnoFromCard);
            if (transfer_in.card_info1 == null)
                return null;

            //允許為 NULL 的 request 欄位，原本是 MTAC，但已拿掉

            byte[] baPre_EF = { 0x10, 0x80 };

            //serverd PCODE
            string p_code = "";
            // The cases are tried in order, so when all three numbers are equal the first two fail
            // and 2523 is chosen.
            if (transfer_in.baAagency_No == transfer_in.baAccept_NO &&
                transfer_in.baAagency_No != transfer_in.card_info1.baIssueNo)
            {
                p_code = "2522";        //向他行提出現金抽取請求
            }
            else if (transfer_in.baAagency_No == transfer_in.card_info1.baIssueNo &&
                transfer_in.baAagency_No != transfer_in.baAccept_NO)
            {
                p_code = "2521";        //從他行轉出款項
            }
            else if (transfer_in.baAccept_NO == transfer_in.card_info1.baIssueNo)
            {
                p_code = "2523";        //從他行讀出帳號進行現金存入
            }
            else   //is ic card
            {
                p_code = "2524";        //從他行讀出IC卡餘額進行現金存入
            }

            //fisc need different messages' id and length(has added 2 byte)
            if (tfr_type == TFR_TYPE_256X)	//gen_IC_Card,
                p_code = p_code.Substring(0, 2) + "6" + p_code.Substring(3);

            string date_time;
            //calc the Check Code(IDF_CHK_CODE)
            get_date_time_and_chk_code(out date_time, out transfer_in.baIFD_Chk_Code);

            // The fields are concatenated as text in fixed order, and the byte length given below
            // must match their total.
            string sTfrOutBuff = ""; //Hex secondwrite(8)
            sTfrOutBuff += p_code;                              //160 = AGENCY(4)
            sTfrOutBuff += transfer_in.baMoney;                 //in buff = AMOUNT(12)
            sTfrOutBuff += transfer_in.baIFD_ID;                //in buff = SERVER-No(12)
            sTfrOutBuff += transfer_in.baIFD_Chk_Code;          //180 = XMN(8), using srand(atoi(1st 3))
            sTfrOutBuff += date_time;                           //188 = DT28(14)
            if (tfr_type == TFR_TYPE_252X)
                sTfrOutBuff += transfer_in.baImport_Account;    //202 = TRLP(16), 轉入帳號
            sTfrOutBuff += transfer_in.card_info1.baAccount1;   //218 = DRIN(16), 轉出帳號

            // 0x50 = 80 = 4 + 14 + 8 + 8 + 14 + 16 + 16 for 252X, using the 8-character IFD_ID and
            // 14-digit amount the wrappers set. 256X drops the 16-byte destination account, giving
            // 0x40 = 64.
            byte bLen = (tfr_type == TFR_TYPE_252X) ? (byte)0x050 : (byte)0x040;
            byte[] baWriteBuf = Util.StringToBytes(sTfrOutBuff);
            byte[] baRBuf = new byte[64];    //result
            byte bRLen = 0;

            // The data is longer than 4 bytes and targets file 10 80, so a confirm reader shows
            // the transfer hint during this write.
            if (!WriteRecordWithSNUMTAC(baPre_EF, bLen, baWriteBuf, ref baRBuf, ref bRLen))
                return null;

            return ReadTradeOut(baRBuf, transfer_in.card_info1, p_code, date_time, transfer_in.baIFD_Chk_Code);
        }

        /// <summary>
        /// 跨行轉帳完整函式
        /// </summary>
        /// <param name="_out_bk">轉出帳號IC卡</param>
        /// <param name="_out_acno">轉出帳號</param>
        /// <param name="_in_bk">轉入帳號銀行</param>
        /// <param name="_in_acno">轉入帳號</param>
        /// <param name="_amt">金額</param>
        /// <param name="tfr_type">一般的帳號: 0, IC卡: 1 </param>
        /// <param name="remark_utf8"></param>
        /// <returns></returns>
        public TradeOutInfo FiscCardTransfer(string _out_bk, string _out_acno, string _in_bk, string _in_acno, string _amt, byte tfr_type, string remark_utf8)
        {
            // Normalizes the destination bank and account in place and requires a nonzero amount
            // of 1 to 12 digits. It confirms through DLG_TRANSFER with card re-insertion, then
            // transfers from the account stored on the card. _out_bk and _out_acno only appear in
            // the dialog.
            retCode = (int)eRetCode.SUCCESS;

            FISC_Transfer_IN transfer_in = new FISC_Transfer_IN();

            if (!Util.formatIssueNo(ref _in_bk) ||
                !Util.formatAccount(ref _in_acno) ||
                !Util.Verify_NumberStr(_amt, 1, 12) ||
                long.Parse(_amt) == 0)
            {
                retCode = (int)eRetCode.E_WRONG_PARAM;
                return null;
            }

            JsonData jData = new JsonData();
            jData["out_bk"] = _out_bk;
            jData["out_acno"] = _out_acno;
            jData["amt"] = _amt;
            jData["in_bk"] = _in_bk;
            jData["in_acno"] = _in_acno;
            jData["remark"] = remark_utf8;

            if (!WaitDialogReply_ReInsert(DLG_TRANSFER, jData))
                return null;

            transfer_in.baAccept_NO = _in_bk;
            transfer_in.baImport_Account = _in_acno;

            transfer_in.baAagency_No = "14700000";
            transfer_in.baIFD_ID = "8899    ";
            transfer_in.baIFD_Chk_Code = Util.make_random_b64_string(8);
            // Same amount format as the tax path: '1500' becomes '00000000150000'.
            transfer_in.baMoney = _amt.PadLeft(12, '0') + "00";

            return Transfer(transfer_in, tfr_type); //帳號由讀卡機輸入，(已被 FillCardInfo 更新)
        }

        /// <summary>
        /// Like FiscCardTransfer, but the source account and terminal id come from the caller and
        /// are normalized by the Util format helpers. Transfer keeps them instead of reading the
        /// account from the card.
        /// </summary>
        public TradeOutInfo FiscCardTransfer2(
            string _out_bk,
            string _out_acno,
            string _in_bk,
            string _in_acno,
            string _amt,
            byte tfr_type,
            string _term_id,
            string remark_utf8
            )
        {
            retCode = (int)eRetCode.SUCCESS;

            FISC_Transfer_IN transfer_in = new FISC_Transfer_IN();

            if (!Util.formatAccount(ref _out_acno) ||
                !Util.formatAccount(ref _in_acno) ||
                !Util.formatIssueNo(ref _in_bk) ||
                !Util.Verify_NumberStr(_amt, 1, 12) ||
                long.Parse(_amt) == 0 ||
                !Util.formatTermId(ref _term_id))
            {
                retCode = (int)eRetCode.E_WRONG_PARAM;
                return null;
            }

            JsonData jData = new JsonData();
            jData["out_bk"] = _out_bk;
            jData["out_acno"] = _out_acno;
            jData["amt"] = _amt;
            jData["in_bk"] = _in_bk;
            jData["in_acno"] = _in_acno;
            jData["remark"] = remark_utf8;

            if (!WaitDialogReply_ReInsert(DLG_TRANSFER, jData))
                return null;

            transfer_in.baAccept_NO = _in_bk;
            transfer_in.baImport_Account = _in_acno;
            transfer_in.card_info1.baAccount1 = _out_acno;
            transfer_in.baIFD_ID = _term_id;

            transfer_in.baAagency_No = "14700000";
            transfer_in.baIFD_Chk_Code = Util.make_random_b64_string(8);
            transfer_in.baMoney = _amt.PadLeft(12, '0') + "00";

            return Transfer(transfer_in, tfr_type, false); //帳號已經提供
        }

        /// <summary>
        /// cht pre-pay use. deposit to the user's card automatically,
        /// don't need to take that card from reader.
        /// </summary>
        /// <param name="_out_bk"></param>
        /// <param name="_out_acno"></param>
        /// <param name="_in_acno"></param>
        /// <param name="_amt"></param>
        /// <param name="tfr_type"></param>
        /// <param name="remark_utf8"></param>
        /// <returns></returns>
        public TradeOutInfo FiscCardPayCHT(string _out_bk, string _out_acno, string _in_acno, string _amt, byte tfr_type, string remark_utf8)
        {
            // Transfers to a fixed receiving bank: in_bk, baAccept_NO and baAagency_No are all
            // 14700000. Transfer therefore picks 2522 when the card was issued elsewhere and 2523
            // when its issuer number is also 14700000; 256X turns these into 2562 and 2563.
            retCode = (int)eRetCode.SUCCESS;

            FISC_Transfer_IN transfer_in = new FISC_Transfer_IN();

            if (!Util.formatAccount(ref _in_acno) ||
                !Util.Verify_NumberStr(_amt, 1, 12) ||
                long.Parse(_amt) == 0)
            {
                retCode = (int)eRetCode.E_WRONG_PARAM;
                return null;
            }

            JsonData jData = new JsonData();
            jData["out_bk"] = _out_bk;
            jData["out_acno"] = _out_acno;
            jData["amt"] = _amt;
            jData["in_bk"] = "14700000";
            jData["in_acno"] = _in_acno;
            jData["remark"] = remark_utf8;

            if (!WaitDialogReply_ReInsert(DLG_PAYCHT, jData))
                return null;

            transfer_in.baImport_Account = _in_acno;
            transfer_in.baAccept_NO = "14700000";
            transfer_in.baAagency_No = "14700000";
            transfer_in.baIFD_ID = "8899    ";
            transfer_in.baIFD_Chk_Code = Util.make_random_b64_string(8);
            transfer_in.baMoney = _amt.PadLeft(12, '0') + "00";

            return Transfer(transfer_in, tfr_type); //帳號由讀卡機輸入，(已被 FillCardInfo 更新)
        }

        /// <summary>
        /// Variant of FiscCardPayCHT with a caller-supplied source account and terminal id. It uses
        /// the same fixed bank numbers, and its validation matches FiscCardTransfer2 except for the
        /// receiving bank.
        /// </summary>
        public TradeOutInfo FiscCardPayCHT2(
            string _out_bk,
            string _out_acno,
            string _in_acno,
            string _amt,
            byte tfr_type,
            string _term_id,
            string remark_utf8
            )
        {
            retCode = (int)eRetCode.SUCCESS;

            FISC_Transfer_IN transfer_in = new FISC_Transfer_IN();

            if (!Util.formatAccount(ref _out_acno) ||
                !Util.formatAccount(ref _in_acno) ||
                !Util.Verify_NumberStr(_amt, 1, 12) ||
                long.Parse(_amt) == 0 ||
                !Util.formatTermId(ref _term_id))
            {
                retCode = (int)eRetCode.E_WRONG_PARAM;
                return null;
            }

            JsonData jData = new JsonData();
            jData["out_bk"] = _out_bk;
            jData["out_acno"] = _out_acno;
            jData["amt"] = _amt;
            jData["in_bk"] = "14700000";
            jData["in_acno"] = _in_acno;
            jData["remark"] = remark_utf8;

            if (!WaitDialogReply_ReInsert(DLG_PAYCHT, jData))
                return null;

            transfer_in.baImport_Account = _in_acno;
            transfer_in.baAagency_No = "14700000";
            transfer_in.baAccept_NO = "14700000";
            transfer_in.card_info1.baAccount1 = _out_acno;
            transfer_in.baIFD_ID = _term_id;
            transfer_in.baIFD_Chk_Code = Util.make_random_b64_string(8);
            transfer_in.baMoney = _amt.PadLeft(12, '0') + "00";

            return Transfer(transfer_in, tfr_type, false); //帳號已經提供
        }

        /// <summary>
        /// If a confirm-reader hint dialog is on screen, switches it to its disconnect display on
        /// the UI thread. Taking the lock makes this wait while WriteRecordWithSNUMTAC is creating
        /// or closing the dialog.
        /// </summary>
        public void NotifyConnectClosed()
        {
            lock (hintDialog_Lock)
            {
                if (hintDialog != null)
                    hintDialog.Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)hintDialog.ShowDisconnect);
            }
        }
        #endregion


    }

}
