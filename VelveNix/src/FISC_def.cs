/*
 * Plain data holders for three kinds of request: account inquiry, tax payment and transfer. Each
 * carries a stCard_Info for card details plus string fields for the PIN, reader ID and check code.
 * The classes have no behavior, and their public fields are set by whatever code builds the
 * request.
 */
using System;

namespace VelveNix
{
    public class stCard_Info
    {
        public string baIssueNo = "";
        /// <summary>
        /// A fixed 30-byte buffer is allocated for each instance and stays zero-filled until it is
        /// written.
        /// </summary>
        public Byte[] baRemark = new Byte[30];
        public string baAccount1 = "";
    }

    public class FISC_Inquiry_IN
    {
        public stCard_Info card_info1 = new stCard_Info();
        public string baIFD_Chk_Code = "";
        public string baPIN = "";               // T1
        public string baIFD_ID = "";                     // T2
    }

    public class FISC_TAX_IN
    {
        /// <summary>
        /// Unlike the other request classes, the string fields here have no initializer and start
        /// as null, so code that reads them must handle null.
        /// </summary>
        public string baAagency_No;  // 付款項目代號
        public string baPIN;             // T1
        public string baIFD_ID;                           // T2
        public string baIFD_Chk_Code;                     // T3
        public string baMoney;       // 付款金額
        public string baPaymentType; // 「1: 現金支付」或「2: 銷帳編號支付」
        public string baCancelNo;    // 銷帳編號
        public stCard_Info card_info1 = new stCard_Info();
    }
    public class FISC_Transfer_IN
    {
        public stCard_Info card_info1 = new stCard_Info();
        public string baAagency_No = "";
        public string baAccept_NO = "";
        public string baImport_Account = "";
        public string baPIN = "";               // T1
        public string baIFD_ID = "";                     // T2
        public string baIFD_Chk_Code = "";               // T3
        public string baMoney = "";
    }
}
