/*
 * Makes a runspace the default for the creating thread while Windows Forms runs. The constructor
 * saves the old default and installs a message filter that reapplies the runspace before each
 * message on that thread, without consuming any. Dispose removes the filter and restores the old
 * default.
 */
using System;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;

internal sealed class UiRunspaceScope : IMessageFilter, IDisposable {
    private readonly Runspace owner;
    private readonly Runspace previous;
    private readonly int thread;

    public UiRunspaceScope(Runspace runspace) {
        owner = runspace;
        previous = Runspace.DefaultRunspace;
        thread = Thread.CurrentThread.ManagedThreadId;
        Runspace.DefaultRunspace = owner;
        Application.AddMessageFilter(this);
    }

    public bool PreFilterMessage(ref Message message) {
        if (Thread.CurrentThread.ManagedThreadId == thread) Runspace.DefaultRunspace = owner;
        return false;
    }

    public void Dispose() {
        Application.RemoveMessageFilter(this);
        if (Thread.CurrentThread.ManagedThreadId == thread) Runspace.DefaultRunspace = previous;
    }
}
