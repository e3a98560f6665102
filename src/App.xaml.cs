/*
 * Starts the program either in screenshot mode, which skips the single-instance check and queues
 * the screenshot run on the dispatcher, or normally, where a named mutex decides whether this is
 * the first instance. A later start signals a named event and shuts down. The first instance shows
 * its main window and starts a background thread that waits on that event and brings the window to
 * front. OnExit disposes the event and releases the mutex, and three handlers log unhandled
 * errors.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Astronomy.Infrastructure;

namespace Astronomy;

/// <summary>
/// Programmet. Det körs i en enda instans – en andra start visar i stället fönstret som redan är öppet.
/// Med "--skarmbilder [mapp]" tas skärmbilder i stället för att huvudfönstret öppnas.
/// </summary>
public partial class App : Application
{
    private const string MutexName = "Local\\Astronomy-EnInstans-A57E0B21";
    private const string ShowEventName = "Local\\Astronomy-Visa-A57E0B21";

    private Mutex _mutex;
    private EventWaitHandle _showEvent;

    /// <summary>Sant när programmet körs för att ta skärmbilder.</summary>
    public static bool ScreenshotMode { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        var screenshotIndex = Array.IndexOf(e.Args, "--skarmbilder");
        if (screenshotIndex >= 0)
        {
            ScreenshotMode = true;
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // With arguments "--skarmbilder ut" the folder is "ut"; if the flag is the last
            // argument, "skarmbilder" is used.
            var dir = screenshotIndex + 1 < e.Args.Length ? e.Args[screenshotIndex + 1] : "skarmbilder";
            DispatcherUnhandledException += (_, ex) =>
            {
                Log.Error("Fel i skärmbildsläget", ex.Exception);
                ex.Handled = true;
            };
            Dispatcher.InvokeAsync(() => Screenshots.RunAsync(dir));
            return;
        }

        // With initiallyOwned true, this thread gets ownership only when createdNew is true;
        // otherwise another running instance holds the mutex.
        _mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            // En instans körs redan – be den visa sitt fönster och avsluta.
            try
            {
                // If the first instance has not created the event yet, this throws and the catch
                // drops the request.
                using var showEvent = EventWaitHandle.OpenExisting(ShowEventName);
                showEvent.Set();
            }
            catch
            {
            }
            // Disposed without release because this instance never owned it.
            _mutex.Dispose();
            _mutex = null;
            Shutdown();
            return;
        }

        base.OnStartup(e);
        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += OnFatalException;
        TaskScheduler.UnobservedTaskException += OnTaskException;

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        ListenForSecondStart(window);
    }

    private void ListenForSecondStart(Window window)
    {
        try
        {
            var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            _showEvent = showEvent;
            Action bringToFront = null;
            new Thread(() =>
            {
                try
                {
                    // Each Set from a later start wakes one wait, since the event resets itself
                    // after releasing a waiter.
                    while (showEvent.WaitOne())
                    {
                        bringToFront ??= () => Native.BringToFront(window);
                        // The window must be touched on the UI thread, so the call is queued on
                        // the dispatcher.
                        Dispatcher.BeginInvoke(bringToFront);
                    }
                }
                catch
                {
                }
            })
            {
                // As a background thread it does not keep the process alive after exit.
                IsBackground = true,
                Name = "Astronomy – visa fönster"
            }.Start();
        }
        catch (Exception ex)
        {
            Log.Error("Kunde inte lyssna efter en andra start", ex);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _showEvent?.Dispose();
        try
        {
            // ReleaseMutex must run on the owning thread, which is the UI thread that created the
            // mutex in OnStartup.
            _mutex?.ReleaseMutex();
        }
        catch
        {
        }
        _mutex?.Dispose();
        base.OnExit(e);
    }

    private static void OnUiException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Oväntat fel", e.Exception);
        MessageBox.Show(
            "Ett oväntat fel inträffade:\n\n" + e.Exception.Message + "\n\nFelet har sparats i loggen:\n" + Log.FilePath,
            AppInfo.Name + " " + AppInfo.DisplayVersion,
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        // Marking it handled keeps the program running after the message.
        e.Handled = true;
    }

    private static void OnTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error("Fel i bakgrunden", e.Exception);
        // Marks the exception as observed so the unobserved-task policy does not escalate it.
        e.SetObserved();
    }

    private static void OnFatalException(object sender, UnhandledExceptionEventArgs e)
    {
        // If the thrown object is not an Exception, null is logged.
        Log.Error("Allvarligt fel – programmet stängs", e.ExceptionObject as Exception);
    }
}
