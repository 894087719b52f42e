using System.IO;

namespace Valrolio
{
    /// <summary>
    /// Enumerates the constants that are used with WINTRUST_DATA.
    /// </summary>
    enum UiChoice : int
    {	// dwUIChoice (min_val 1, max_val 4)
        All = 1,    // WTD_UI_ALL
        NoUI,       // WTD_UI_NONE
        NoBad,      // WTD_UI_NOBAD
        NoGood      // WTD_UI_NOGOOD
    };

    /// <summary>
    /// Enumerates the constants that are used with WINTRUST_DATA.
    /// </summary>
    enum RevocationCheckFlags : int
    {
        None = 0x00000000, // WTD_REVOKE_NONE
        WholeChain = 0x00000001 // WTD_REVOKE_WHOLECHAIN
    };

    /// <summary>
    /// Selects which union member of WINTRUST_DATA is filled; File (1) means a file-info pointer is
    /// supplied.
    /// </summary>
    enum UnionChoice : int
    {	// dwUnionChoice
        File = 1,   // WTD_CHOICE_FILE
        Catalog,    // WTD_CHOICE_CATALOG
        Blob,       // WTD_CHOICE_BLOB
        Signer,     // WTD_CHOICE_SIGNER
        Cert,       // WTD_CHOICE_CERT
    };

    /// <summary>
    /// Verify opens a state handle that must later be released by a call with Close.
    /// </summary>
    enum StateAction : int
    {	// dwStateAction
        Ignore = 0x00000000,   //WTD_STATEACTION_IGNORE
        Verify = 0x00000001,   //WTD_STATEACTION_VERIFY
        Close = 0x00000002,   //WTD_STATEACTION_CLOSE
        AutoCache = 0x00000003,   //WTD_STATEACTION_AUTO_CACHE 
        AutoCacheFlush = 0x00000004,   //WTD_STATEACTION_AUTO_CACHE_FLUSH 
    };

    /// <summary>
    /// Bit flags that may be combined with bitwise OR.
    /// </summary>
    enum TrustProviderFlags : int
    {
        UseIE4Trust = 0x00000001,   //WTD_USE_IE4_TRUST_FLAG
        NoIE4Chain = 0x00000002,   //WTD_NO_IE4_CHAIN_FLAG
        NoPolicyUsage = 0x00000004,   //WTD_NO_POLICY_USAGE_FLAG
        RevocationCheckNone = 0x00000010,   //WTD_REVOCATION_CHECK_NONE
        RevocationCheckEndCert = 0x00000020,   //WTD_REVOCATION_CHECK_END_CERT
        RevocationCheckChain = 0x00000040,   //WTD_REVOCATION_CHECK_CHAIN
        RevocationCheckChainExcludeRoot = 0x00000080,   //WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
        Safer = 0x00000100,   //WTD_SAFER_FLAG
        HashOnly = 0x00000200,   //WTD_HASH_ONLY_FLAG
        UseDefaultOSVerCheck = 0x00000400,   //WTD_USE_DEFAULT_OSVER_CHECK
        LifetimeSigning = 0x00000800    //WTD_LIFETIME_SIGNING_FLAG
    };

    enum UIContext : int
    {	// dwUIContext (min_val 0, max_val 1)
        Execute = 0,
        Install = 1
    };
}
