namespace PatchScanner.Helper
{
    /// <summary>
    /// Operator of a prerequisite, bundle or applicability-rule group.
    /// </summary>
    public enum BAROperator
    {
        NONE = 0,
        AND,
        OR,
        NOT,
        TRUE,
        FALSE
    }

    /// <summary>
    /// CurrentState of a Component Based Servicing package.
    /// </summary>
    public enum CBS_STATE : long
    {
        CBS_STATE_UNINSTALL_PENDING = 0x05,
        CBS_STATE_STAGED = 0x40,
        CBS_STATE_SUPERSEDED = 0x50,
        CBS_STATE_INSTALLED = 0x70,
        CBS_STATE_LATEST = 0x80
    }

    /// <summary>
    /// Data type returned by SLGetWindowsInformation.
    /// </summary>
    public enum SLDATATYPE : uint
    {
        SL_DATA_NONE = 0,
        SL_DATA_SZ = 1,
        SL_DATA_BINARY = 3,
        SL_DATA_DWORD = 4,
        SL_DATA_MULTI_SZ = 7,
        SL_DATA_SUM = 100
    }

    /// <summary>
    /// Result codes of the licensing API.
    /// </summary>
    public enum HRESULT : uint
    {
        S_OK = 0,
        SL_E_VALUE_NOT_FOUND = 0xC004F012,
        SL_E_RIGHT_NOT_GRANTED = 0xC004F013,
        SL_E_DATATYPE_MISMATCHED = 0xC004F01E
    }
}
