using System;
using System.IO;
using System.Reflection;
using System.Threading;

// Mono's WinForms is not safe with two forms' message loops on two threads at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
namespace NorsaTra.Tests
{
    /// <summary>
    /// Runs test bodies on an STA thread (WinForms needs it) and reaches LauncherForm's private
    /// members by name, the way the form's own handlers call them.
    /// </summary>
    internal static class Ui
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static void Sta(Action body)
        {
            Exception error = null;
            var t = new Thread(() => { try { body(); } catch (Exception ex) { error = ex; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>The repository's stubs folder, found upwards from the test binaries.</summary>
        public static string Stubs
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "stubs");
            }
        }

        public static string NewStateDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norsatra-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static T Get<T>(object o, string name)
        {
            Type type = o as Type ?? o.GetType();
            object target = o is Type ? null : o;
            FieldInfo f = type.GetField(name, All);
            if (f != null) return (T)f.GetValue(target);
            return (T)type.GetProperty(name, All).GetValue(target, null);
        }

        public static void Set(object o, string name, object value)
        {
            o.GetType().GetField(name, All).SetValue(o, value);
        }

        public static object Call(object o, string name, params object[] args)
        {
            Type type = o as Type ?? o.GetType();
            try { return type.GetMethod(name, All).Invoke(o is Type ? null : o, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>Raises a control's private click path, as a mouse click would.</summary>
        public static void Click(object control)
        {
            Call(control, "OnClick", EventArgs.Empty);
        }
    }
}
