using System;

namespace elvezo.License;

/// <summary>
/// Module bit-flags.  
/// Each module is one bit, so up to 32 flags fit in a normal int.  
/// Change to <c>long</c> (or <c>ulong</c>) if you ever need > 32.
/// </summary>
[Flags]
public enum LICENSE_FLAGS
{
    /// <summary>
    /// Empty combination; HasFlag(None) returns true for any value, so compare with ==.
    /// </summary>
    None     = 0,
    NONE     = None,
    DSS      = 1 << 0,  // 0b0001
    TEAMS    = 1 << 1,  // 0b0010
    TWEAKER  = 1 << 2,  // 0b0100
    FUTURE_A = 1 << 3,
    FUTURE_B = 1 << 4,
    FUTURE_C = 1 << 5,

    // Names the LAN licence server uses for the same modules: the Teams add-on is TEAMS, and the
    // server (database sharing) add-on is DSS, as the key's legacy "YES"/"BOTH" values map to DSS.
    TEAMS_ADDON  = TEAMS,
    SERVER_ADDON = DSS
}
