namespace Gartetix.GartetixX.Log
{
    /// <summary>
    /// Level of a log entry. The import files each use their own spelling of a level; those
    /// spellings are aliases of the six values below.
    /// </summary>
    public enum ErrorLogLevel
    {
        NotSet = 0,

        Debug = 1,
        DEBUG = Debug,
        DebugMode = Debug,
        Detail = Debug,
        DoTrace = Debug,
        Entry = Debug,
        Trace = Debug,
        TraceOverview = Debug,
        Verbose = Debug,

        Info = 2,
        INFO = Info,
        Info3 = Info,
        Information = Info,
        INFORMATION = Info,
        Informational = Info,
        Always = Info,
        Event = Info,
        Notice = Info,
        Notification = Info,
        NOTIFY_NEVER = Info,
        StatusMessage = Info,

        Warning = 3,
        High = Warning,

        Error = 4,
        ERROR = Error,
        BusinessRuleException = Error,
        MessageBoxError = Error,
        Normal = Error,
        SystemError = Error,

        Critical = 5,
        Fatal = Critical,
    }
}
