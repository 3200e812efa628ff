namespace elvezo.Helper
{
    /// <summary>
    /// Kind of a log or message entry. The callers of the different parts name the same kinds in
    /// several spellings; each name they use is here.
    /// </summary>
    public enum LogEventType
    {
        None = 0,
        Normal,
        Basic,
        BLANK,
        NoLevel,

        Information,
        Info,
        INFO,
        INFORMATION,
        Informational,
        eInformation,
        MESSAGE_INFO,
        Message,
        Notice,
        Notify,
        Status,
        Statud,
        Event,
        Operation,
        Result,
        Intermediate,
        MODIFY,
        SYSTEM,
        Confirm,

        Success,
        SUCCESS,
        Ok,

        Debug,
        DEBUG,
        Verbose,

        Warning,
        Warn,
        WARNING,
        eWarning,
        MESSAGE_WARN,
        Alert,

        Error,
        ERROR,
        eError,
        Exception,
        Fatal,
        CriticalError,
        CRITICAL,
    }
}
