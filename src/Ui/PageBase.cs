using System.Windows.Controls;
using Daybreak.Core;

namespace Daybreak.Ui;

/// <summary>Everything one tick of the app tells a page.</summary>
public sealed class LiveData
{
    /// <summary>
    /// Rev and Now are only carried here; pages decide how to use them.
    /// </summary>
    public int Rev;
    public long Now;
    /// <summary>
    /// Read from the recorder when the object is created, so each tick sees the status as it was
    /// then.
    /// </summary>
    public RecorderStatus Status = Recorder.Status;
}

public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    /// <summary>
    /// Does nothing by default; pages that show live values override it.
    /// </summary>
    public virtual void Update(LiveData d) { }
    /// <summary>Called when the page is shown (after being built).</summary>
    public virtual void Shown() { }
    /// <summary>Put the page in its showcase sample view. True only if the page HAS drill-down
    /// views worth demonstrating.</summary>
    public virtual bool DemoDetail() => false;
}
