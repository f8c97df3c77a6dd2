/*
 * Runs every test form on one STA thread with a message loop, shared by all Ui instances. A hidden
 * Control on that thread is the Invoke target. Each Ui creates its form there and waits for Shown.
 * Do runs code on that thread and rethrows the original exception. The assembly attribute turns
 * off parallel tests so two tests never drive that thread at once.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanleNia.Tests {
  /// <summary>
  /// Opens a form on the one UI thread of the test run, as the program has one, so a test can
  /// drive it.
  /// </summary>
  sealed class Ui : IDisposable {
    /// <summary>
    /// Created once per run, the first time Ui is used.
    /// </summary>
    static readonly Control Loop = Start();
    internal readonly Form Form;
    readonly ManualResetEventSlim shown = new ManualResetEventSlim(), closed = new ManualResetEventSlim();

    static Control Start() {
      Control control = null;
      var ready = new ManualResetEventSlim();
      // Reading Handle forces the control's window to exist before ready is set, so Invoke has a
      // target. Application.Run with no form keeps the loop alive, and a background thread does
      // not hold the process open.
      var thread = new Thread(() => { control = new Control(); control.Handle.ToString(); ready.Set(); Application.Run(); }) { IsBackground = true };
      // WinForms needs a single-threaded apartment.
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      ready.Wait();
      return control;
    }

    internal Ui(Func<Form> create) {
      Form = Do(() => { var form = create(); form.Shown += delegate { shown.Set(); }; form.FormClosed += delegate { closed.Set(); }; form.Show(); return form; });
      // The test fails if Shown does not fire within 30 s.
      Assert.True(shown.Wait(30000), "the window did not open");
    }

    // Mono's Invoke wraps what the action throws.
    internal T Do<T>(Func<T> action) {
      // Rethrows the inner exception with its own stack. The bare throw after it is never reached.
      try { return (T)Loop.Invoke(action); } catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }
    internal void Do(Action action) { Do(() => { action(); return true; }); }
    /// <summary>
    /// Searches nested controls by name and takes the first match.
    /// </summary>
    internal T Find<T>(string name) where T : Control { return Do(() => (T)Form.Controls.Find(name, true)[0]); }
    internal bool Closed(int milliseconds) { return closed.Wait(milliseconds); }

    /// <summary>
    /// Closes the form only if it is still open, and does so on the UI thread.
    /// </summary>
    public void Dispose() { if (!closed.IsSet) Do(Form.Close); }
  }
}
