using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace ScreenShot.Tests
{
    /// <summary>Runs test bodies on the one UI thread, and reaches the forms' private parts.</summary>
    internal static class Ui
    {
        // Mono's X11 driver posts some messages to the thread that first used it, so every test
        // shares one UI thread, as the program does.
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            Thread t = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                if (!done.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("the UI thread did not finish");
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Pumps messages until the condition holds; false when the time runs out.</summary>
        public static bool Pump(Func<bool> until, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!until())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Real key presses through the X server, as a user types them.</summary>
        public static void Xdotool(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })) p.WaitForExit();
        }

        /// <summary>A key as the form's own key handling (ProcessCmdKey) takes it.</summary>
        public static void Key(Form form, Keys k)
        {
            Message m = new Message();
            form.GetType().GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { m, k });
        }

        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static object Call(object target, string name, params object[] args)
        {
            Type t = target as Type ?? target.GetType();
            return t.GetMethod(name, Any).Invoke(target is Type ? null : target, args);
        }

        public static T Get<T>(object target, string name)
        {
            FieldInfo f = target.GetType().GetField(name, Any);
            return (T)(f != null ? f.GetValue(target) : target.GetType().GetProperty(name, Any).GetValue(target));
        }
    }
}
