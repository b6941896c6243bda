namespace VelveNix
{
    /// <summary>
    /// ReaderFunc.retCode values. The E_READER_UNAVAILABLE, E_NO_READERS_AVAILABLE,
    /// E_INVALID_HANDLE and E_UNEXPECTED values are winscard's, since they are compared with what
    /// the SCard calls return; the others are the helper's own.
    /// </summary>
    public enum eRetCode
    {
        SUCCESS = 0,
        E_INVALID_HANDLE = unchecked((int)0x80100003),
        E_READER_UNAVAILABLE = unchecked((int)0x80100017),
        E_UNEXPECTED = unchecked((int)0x8010001F),
        E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E),
        E_WRONG_PARAM = 0x2001,
        E_INVALID_IFD_FISCTXN = 0x2002,
        E_UNEXPECTED_HW_EVT = 0x2003,
    }

    /// <summary>
    /// What ReaderFunc.CheckCardInsert returns.
    /// </summary>
    public enum eCardCheckResult
    {
        FAIL = 0,
        CARD_PRESENT = 1,
        CARD_NOT_PRESENT = 2,
    }
}
