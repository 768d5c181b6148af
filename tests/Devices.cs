/*
 * Gives tests a per-process temporary folder, named in the QUANOTRA_DEVICES environment variable,
 * and helpers that write input files into it and read back the .out files and stubs.log it holds.
 * Put and LogLine wait through WaitFor, which keeps forms answering while it polls every 10 ms and
 * throws after the timeout. Field reaches a form's controls by reflection so that Click can press
 * them. MessageBoxes closes message boxes while collecting their strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// The stand-ins' device folder (QUANOTRA_DEVICES) and what the tests do with it.
    /// </summary>
    public static class Devices
    {
        /// <summary>
        /// The process id in the name keeps test processes that run at the same time from sharing a
        /// folder.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "quanotra-devices-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        /// <summary>An empty device folder, named in QUANOTRA_DEVICES.</summary>
        public static void Fresh()
        {
            if (Directory.Exists(Dir))
                Directory.Delete(Dir, true);
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("QUANOTRA_DEVICES", Dir);
        }

        /// <summary>No device folder: the terminal without its hardware.</summary>
        public static void None()
        {
            Environment.SetEnvironmentVariable("QUANOTRA_DEVICES", null);
        }

        public static string PathOf(string file)
        {
            return Path.Combine(Dir, file);
        }

        /// <summary>Writes NAME.in once the device has taken what was there before.</summary>
        public static void Put(string file, string text)
        {
            // A file that is still present has not been taken yet; this waits up to WaitFor's
            // default of 10 s, then throws TimeoutException.
            WaitFor(() => !File.Exists(PathOf(file)));
            Write(file, text);
        }

        /// <summary>Writes a device file whole, so the stand-in never reads half of it.</summary>
        public static void Write(string file, string text)
        {
            // Delete does not throw when the file is absent, but Move throws if the target exists,
            // so the old file is removed before the rename.
            File.WriteAllText(PathOf(file + ".tmp"), text);
            File.Delete(PathOf(file));
            File.Move(PathOf(file + ".tmp"), PathOf(file));
        }

        public static string[] Log()
        {
            string p = PathOf("stubs.log");
            return File.Exists(p) ? File.ReadAllLines(p) : new string[0];
        }

        public static string LogLine(string start)
        {
            string line = null;
            // The lambda stores its match in line, so the line that ended the wait is the one
            // returned: the first matching line in the log.
            WaitFor(() => (line = Log().FirstOrDefault(l => l.StartsWith(start))) != null);
            return line;
        }

        public static byte[] Out(string device)
        {
            string p = PathOf(device + ".out");
            return File.Exists(p) ? File.ReadAllBytes(p) : new byte[0];
        }

        public static Bitmap Png(string file)
        {
            using (var s = new MemoryStream(File.ReadAllBytes(PathOf(file))))
                return new Bitmap(s);
        }

        /// <summary>Waits, keeping this thread's forms answering, until cond holds (fails after 10 s).</summary>
        public static void WaitFor(Func<bool> cond, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("condition not met");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Field<T>(object o, string name)
        {
            // GetField returns null for a missing name, so GetValue then throws
            // NullReferenceException; private fields declared in a base class are not found.
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        /// <summary>Clicks a form's button as a user would.</summary>
        public static void Click(Form f, string button)
        {
            Field<Button>(f, button).PerformClick();
        }

        /// <summary>Runs show, answering the message boxes it opens; returns their texts.</summary>
        public static List<string> MessageBoxes(Action show)
        {
            var texts = new List<string>();
            var tmr = new System.Windows.Forms.Timer { Interval = 200 };
            tmr.Tick += (s, e) =>
            {
                // ToArray copies the list first, because closing a form would change OpenForms
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.GetType().Name.Contains("MessageBox"))
                    {
                        foreach (FieldInfo fi in f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                            if (fi.FieldType == typeof(string) && fi.GetValue(f) != null)
                                texts.Add((string)fi.GetValue(f));
                        f.Close();
                    }
            };
            tmr.Start();
            // The timer ticks only while messages are pumped, as in a modal loop inside show;
            // finally stops the timer even if show throws.
            try { show(); }
            finally { tmr.Stop(); tmr.Dispose(); }
            return texts;
        }
    }
}
