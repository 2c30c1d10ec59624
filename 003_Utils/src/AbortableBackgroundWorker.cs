/*
 * Runs BackgroundWorker work on a thread that Abort can interrupt. The DoWork thread is captured
 * on entry and cleared on exit, so Abort acts only while work is running.
 */
using System.ComponentModel;
using System.Threading;

namespace Utils
{
  public class AbortableBackgroundWorker : BackgroundWorker
  {
    private Thread workerThread = null!;

    protected override void OnDoWork(DoWorkEventArgs e)
    {
      workerThread = Thread.CurrentThread;
      try
      {
        base.OnDoWork(e);
      }
      catch (ThreadAbortException)
      {
        e.Cancel = true; //We must set Cancel property to true!
        Thread.ResetAbort(); //Prevents ThreadAbortException propagation
      }
      finally
      {
        // Cleared on every exit path, so a later Abort finds no thread and does nothing.
        workerThread = null!;
      }
    }

    public void Abort()
    {
      if (workerThread != null)
      {
        workerThread.Abort();
        workerThread = null!;
      }
    }
  }
}
