namespace ModernCmd.Tests;

/// <summary>
/// Drives the window as a user would: pumps its message loop, and answers the modal dialogs that
/// an action opens, one step per dialog.
/// </summary>
internal static class UiDriver
{
    public static void Pump(Func<bool> done, int seconds = 60)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < deadline, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Runs an action that opens modal dialogs. Each step is offered the top modal dialog until it
    /// returns true; its work is posted to the dialog, so it runs outside the timer.
    /// </summary>
    public static void WithDialogs(Action action, params Func<Form, bool>[] steps)
    {
        int next = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && form.Visible);
            if (next < steps.Length && dialog is not null && steps[next](dialog))
            {
                next++;
            }
        };
        timer.Start();
        action();
        timer.Stop();
        Assert.Equal(steps.Length, next);
    }

    public static Func<Form, bool> Answer(DialogResult result) => form =>
    {
        // A message box is the toolkit's own form, not one of the program's dialogs.
        if (form.GetType().Namespace != typeof(MainForm).Namespace)
        {
            form.BeginInvoke(new Action(() => form.DialogResult = result));
            return true;
        }
        return false;
    };

    public static Func<Form, bool> Click<T>(string text) where T : Form => form =>
    {
        if (form is not T)
        {
            return false;
        }
        var button = Descendants(form).OfType<Button>().First(b => b.Text == text);
        form.BeginInvoke(new Action(button.PerformClick));
        return true;
    };

    public static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    /// <summary>
    /// As under Application.Run, the window's awaits resume on its own message loop until the
    /// result is disposed.
    /// </summary>
    public static IDisposable ResumeOn(Control window)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new LoopContext(window));
        return new Restore(() => SynchronizationContext.SetSynchronizationContext(previous));
    }

    private sealed class LoopContext(Control window) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => window.BeginInvoke(callback, state);
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
