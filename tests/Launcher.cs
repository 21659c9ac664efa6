using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One window and one stand-in server on the settings' port at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the real launcher window, BetaLauncher's private nested LauncherWindow, by reflection.
internal static class Launcher
{
    internal static readonly Type Program = Type.GetType("BetaLauncher, BetaLauncher", true);

    internal static string InstallRoot
    {
        get { return (string)Program.GetField("InstallRoot", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
    }

    internal static string TempFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    // Mono's WinForms synchronization context posts to the first thread that made a window, so every
    // window is made on this one thread, where the update's progress and continuation arrive.
    private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

    static Launcher()
    {
        // Installs go to a fresh folder instead of the user's; set before BetaLauncher reads InstallRoot.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempFolder());
        var thread = new Thread(delegate() { foreach (Action work in Work.GetConsumingEnumerable()) work(); });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    // Creates and shows the window as Main does and hands it to body, on the UI thread.
    internal static void Run(Action<Form> body)
    {
        Exception failure = null;
        using (var done = new ManualResetEventSlim()) {
            Work.Add(delegate() {
                try {
                    using (var window = (Form)Activator.CreateInstance(Program.GetNestedType("LauncherWindow", BindingFlags.NonPublic), true)) {
                        window.Show();
                        body(window);
                    }
                } catch (Exception error) { failure = error; }
                done.Set();
            });
            done.Wait();
        }
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    internal static T Field<T>(Form window, string name)
    {
        return (T)window.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    internal static void PumpUntil(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(60);
        while (!done()) {
            if (DateTime.UtcNow > end) throw new TimeoutException("The launcher did not get there in time.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
