using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace ScreenShot.Tests
{
    /// <summary>Runs test bodies on a UI thread of their own, and reaches the forms' private parts.</summary>
    internal static class Ui
    {
        public static void Run(Action body)
        {
            Exception error = null;
            Thread t = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            if (!t.Join(TimeSpan.FromMinutes(3))) throw new TimeoutException("the UI thread did not finish");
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
