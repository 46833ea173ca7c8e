// Stand-in for DevExpress.Xpo.Logger.LogMessage (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.Logger;

public class LogMessage
{
    public LogMessage() { }
    public LogMessage(string category, string messageText) { Category = category; MessageText = messageText; }
    public DateTime Date { get; set; } = DateTime.Now;
    public string Category { get; set; }
    public string MessageText { get; set; }
    public TimeSpan Duration { get; set; }
    public override string ToString() => Date.ToString("O") + " " + Category + ": " + MessageText;
}
