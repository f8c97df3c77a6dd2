using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanleNia.Tests {
  /// <summary>
  /// Runs a form's message loop on its own STA thread, as Program does, so a test can drive it.
  /// </summary>
  sealed class Ui : IDisposable {
    readonly Thread thread;
    internal Form Form;
    readonly ManualResetEventSlim shown = new ManualResetEventSlim();

    internal Ui(Func<Form> create) {
      thread = new Thread(() => { Form = create(); Form.Shown += delegate { shown.Set(); }; Application.Run(Form); });
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      Assert.True(shown.Wait(30000), "the window did not open");
    }

    internal T Do<T>(Func<T> action) { return (T)Form.Invoke(action); }
    internal void Do(Action action) { Form.Invoke(action); }
    internal T Find<T>(string name) where T : Control { return Do(() => (T)Form.Controls.Find(name, true)[0]); }
    internal bool Closed(int milliseconds) { return thread.Join(milliseconds); }

    public void Dispose() {
      if (thread.IsAlive) try { Form.BeginInvoke(new Action(Form.Close)); } catch (InvalidOperationException) { }
      thread.Join(10000);
    }
  }
}
