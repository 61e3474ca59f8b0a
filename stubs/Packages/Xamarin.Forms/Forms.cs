// Stand-in for Xamarin.Forms (not served by NuGet here): the platform's part (UI thread, timers, dialogs, modal stack). No renderer: nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static readonly object Gate = new object();
        static UiRun run;
        static readonly List<Exception> errors = new List<Exception>();

        internal static UiRun Run { get { lock (Gate) return run ?? (run = new UiRun()); } }

        /// <summary>Starts a new UI thread; everything of the previous run (timers, dialogs, modal stack, Errors, Application.Current) is dropped.</summary>
        public static void Init()
        {
            UiRun old;
            lock (Gate) { old = run; run = new UiRun(); }
            lock (errors) errors.Clear();
            Application.Current = null;
            old?.Stop();
        }

        public static T Invoke<T>(Func<T> f) => Run.Invoke(f);
        public static void Invoke(Action a) => Run.Invoke<object>(() => { a(); return null; });

        public static IReadOnlyList<Dialog> Dialogs { get { var r = Run; lock (r.Dialogs) return r.Dialogs.ToList(); } }
        public static Uri LastOpenedUri { get; internal set; }
        public static IReadOnlyList<Exception> Errors { get { lock (errors) return errors.ToList(); } }
        public static string DataFolder
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "WelraLin");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        /// <summary>Top of the modal stack, else Application.Current.MainPage.</summary>
        public static Page TopPage { get { var s = Run.ModalStack; lock (s) if (s.Count > 0) return s[s.Count - 1]; return Application.Current?.MainPage; } }

        internal static void ReportError(Exception e)
        {
            lock (errors) errors.Add(e);
            Console.Error.WriteLine("[Xamarin.Forms] unhandled exception on the UI thread: " + e);
        }

        internal static Task<string> ShowDialog(string title, string message, IEnumerable<string> buttons)
        {
            var r = Run;
            var d = new Dialog(r, title, message, buttons.Where(b => b != null).ToList());
            lock (r.Dialogs) r.Dialogs.Add(d);
            return d.Result.Task;
        }
    }

    /// <summary>An open alert or action sheet, answered by the host or a test.</summary>
    public class Dialog
    {
        readonly UiRun run;
        internal readonly TaskCompletionSource<string> Result = new TaskCompletionSource<string>();
        internal Dialog(UiRun run, string title, string message, IReadOnlyList<string> buttons) { this.run = run; Title = title; Message = message; Buttons = buttons; }
        public string Title { get; }
        public string Message { get; }
        /// <summary>Alert: accept then cancel. Action sheet: the buttons, then destruction, then cancel.</summary>
        public IReadOnlyList<string> Buttons { get; }
        public void Answer(string buttonText)
        {
            if (!Buttons.Contains(buttonText)) throw new ArgumentException($"'{buttonText}' is not a button of the dialog '{Title}' ({string.Join(", ", Buttons)})");
            lock (run.Dialogs) if (!run.Dialogs.Remove(this)) throw new InvalidOperationException("The dialog is not open any more.");
            run.Post(() => Result.TrySetResult(buttonText));
        }
        public override string ToString() => $"{Title}: {Message} [{string.Join(" | ", Buttons)}]";
    }

    /// <summary>One run of the app: a UI thread with a queue and a SynchronizationContext.</summary>
    sealed class UiRun
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        readonly UiContext context;
        readonly List<Timer> timers = new List<Timer>();
        volatile bool stopped;
        internal readonly List<Dialog> Dialogs = new List<Dialog>();
        internal readonly List<Page> ModalStack = new List<Page>();

        public UiRun()
        {
            context = new UiContext(this);
            thread = new Thread(Loop) { IsBackground = true, Name = "Xamarin.Forms UI" };
            thread.Start();
        }

        internal bool IsUiThread => Thread.CurrentThread == thread;

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            foreach (var work in queue.GetConsumingEnumerable())
            {
                if (stopped) break;
                try { work(); }
                catch (Exception e) { Forms.ReportError(e); }
            }
        }

        public void Post(Action work)
        {
            if (stopped) return;
            try { queue.Add(work); } catch (InvalidOperationException) { }
        }

        public T Invoke<T>(Func<T> f)
        {
            if (IsUiThread) return f();
            if (stopped) throw new InvalidOperationException("This UI run has ended (Forms.Init started a new one).");
            T result = default; ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { result = f(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
                while (!done.Wait(100)) if (stopped) throw new InvalidOperationException("This UI run has ended (Forms.Init started a new one).");
            }
            error?.Throw();
            return result;
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                bool again = false;
                try { again = callback(); }
                finally
                {
                    if (again && !stopped) timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else { lock (timers) timers.Remove(timer); timer.Dispose(); }
                }
            }));
            lock (timers) { if (stopped) return; timers.Add(timer); }
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            stopped = true;
            lock (timers) { foreach (var t in timers) t.Dispose(); timers.Clear(); }
            lock (Dialogs) Dialogs.Clear();
            lock (ModalStack) ModalStack.Clear();
            queue.CompleteAdding();
            if (!IsUiThread) thread.Join(TimeSpan.FromSeconds(5));
        }

        sealed class UiContext : SynchronizationContext
        {
            readonly UiRun run;
            public UiContext(UiRun run) { this.run = run; }
            public override void Post(SendOrPostCallback d, object state) => run.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => run.Invoke<object>(() => { d(state); return null; });
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        /// <summary>
        /// Fixed at Android in this stub; Xamarin.Forms reports the platform the app actually runs
        /// on.
        /// </summary>
        public static string RuntimePlatform => Android;

        /// <summary>Runs the callback on the UI thread after each interval while it returns true.</summary>
        public static void StartTimer(TimeSpan interval, Func<bool> callback) => Forms.Run.StartTimer(interval, callback);
        public static void BeginInvokeOnMainThread(Action action) => Forms.Run.Post(action);
        /// <summary>
        /// Only records the Uri in Forms.LastOpenedUri; Xamarin.Forms hands it to the platform to
        /// open.
        /// </summary>
        public static void OpenUri(Uri uri) => Forms.LastOpenedUri = uri;

        /// <summary>
        /// Returns fixed sizes that ignore targetElementType and the platform, unlike
        /// Xamarin.Forms, where the result depends on both.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }
    }
}
