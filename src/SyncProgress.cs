// IProgress<T> that invokes the callback synchronously on the reporting thread.
internal sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> _report;

    public SyncProgress(Action<T> report)
    {
        _report = report;
    }

    /// <summary>
    /// Runs the callback directly, with no marshalling to a captured context.
    /// </summary>
    public void Report(T value)
    {
        _report(value);
    }
}
