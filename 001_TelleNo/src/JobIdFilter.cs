/// <summary>
/// A Hangfire server filter that stores the running job's id and its RecurringJobId parameter in
/// async-local slots. The static properties read these slots on that job's flow, and both are
/// cleared once the job is performed.
/// </summary>
public class JobIdFilter : Hangfire.Server.IServerFilter
{
    private static readonly System.Threading.AsyncLocal<string> _currentJobId = new System.Threading.AsyncLocal<string>();
    private static readonly System.Threading.AsyncLocal<string> _currentRecurringJobId = new System.Threading.AsyncLocal<string>();

    public static string CurrentJobId => _currentJobId.Value;
    public static string CurrentRecurringJobId => _currentRecurringJobId.Value;

    public void OnPerforming(Hangfire.Server.PerformingContext context)
    {
        _currentJobId.Value = context?.BackgroundJob?.Id;
        _currentRecurringJobId.Value = context?.GetJobParameter<string>("RecurringJobId");
    }

    public void OnPerformed(Hangfire.Server.PerformedContext context)
    {
        _currentJobId.Value = null!;
        _currentRecurringJobId.Value = null!;
    }
}
