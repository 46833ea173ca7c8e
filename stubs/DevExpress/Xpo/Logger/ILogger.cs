// Stand-in for DevExpress.Xpo.Logger.ILogger (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.Logger;

public interface ILogger
{
    int Count { get; }
    int LostMessageCount { get; }
    bool IsServerActive { get; }
    bool Enabled { get; set; }
    int Capacity { get; }
    void ClearLog();
    void Log(LogMessage message);
    void Log(LogMessage[] messages);
}
