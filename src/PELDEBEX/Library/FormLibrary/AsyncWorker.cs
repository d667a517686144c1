using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PELDEBEX.Library.FormLibrary;

/// <summary>
///     Runs _Run off the UI thread and waits for it while the UI thread keeps pumping messages.
/// </summary>
public abstract class AsyncWorker<TArg, TResult>
{
    protected abstract TResult _Run(TArg arg);

    /// <summary>
    ///     The result of _Run; its exception is rethrown here. With ifWaitCursor the owner shows the
    ///     wait cursor meanwhile. Cancelling is not offered, whatever ifCancel says.
    /// </summary>
    public TResult Run(TArg arg, bool ifWaitCursor, bool ifCancel, Form owner)
    {
        var waitCursorOwner = ifWaitCursor ? owner : null;
        if (waitCursorOwner != null)
        {
            waitCursorOwner.UseWaitCursor = true;
        }

        try
        {
            var task = Task.Run(() => _Run(arg));
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                ((IAsyncResult)task).AsyncWaitHandle.WaitOne(10);
            }

            return task.GetAwaiter().GetResult();
        }
        finally
        {
            if (waitCursorOwner != null)
            {
                waitCursorOwner.UseWaitCursor = false;
            }
        }
    }
}
