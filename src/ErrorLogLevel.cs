namespace Gartetix.GartetixX.Log
{
    /// <summary>
    /// The levels a message can be logged with, and the levels logging can be set to.
    /// </summary>
    public enum ErrorLogLevel
    {
        All,
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
        Off
    }
}
