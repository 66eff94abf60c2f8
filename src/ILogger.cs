namespace Autodesk.Revit.Config.Client
{
    /// <summary>
    /// Receives the library's log lines. The library's caller hands in an implementation.
    /// </summary>
    public interface ILogger
    {
        void LogMessage(string message);
    }
}
