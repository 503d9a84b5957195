/*
 * Support code for the window and rule tests. StandIn loads the sample laptop JSON, lets a test
 * edit instances, writes the result to a temp file and names that file in WMI_STANDIN_DATA. Log
 * builds a snapshot and later samples through Probe and runs Analyzer over them. Window opens
 * MainWindow, clicks its buttons, pumps the message loop and reads private state by reflection.
 * Browser records each address handed to xdg-open. StandIn and Browser both change process-wide
 * environment variables and restore them on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

// The stand-in's data file is named by one environment variable, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.Charging.Tests
{
    /// <summary>The WMI stand-in's data for one test: the shipped sample laptop, edited by the test.</summary>
    internal sealed class StandIn : IDisposable
    {
        public const string Cimv2 = @"root\cimv2", Wmi = @"root\wmi";
        /// <summary>
        /// GetTempFileName creates the file empty; the constructor fills it before publishing its
        /// path.
        /// </summary>
        public readonly string File = Path.GetTempFileName();
        private readonly Dictionary<string, object> data;

        public StandIn()
        {
            // Walks up parent directories from the test output until stubs/laptop-charging.json is
            // found.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!System.IO.File.Exists(Path.Combine(dir, "stubs", "laptop-charging.json"))) dir = Path.GetDirectoryName(dir);
            // DeserializeObject yields dictionaries for JSON objects and object arrays for JSON
            // arrays, which is what the casts in Set and NoBattery expect.
            data = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                System.IO.File.ReadAllText(Path.Combine(dir, "stubs", "laptop-charging.json")));
            // Saving first means the environment variable never names an empty file.
            Save();
            Environment.SetEnvironmentVariable("WMI_STANDIN_DATA", File);
        }

        /// <summary>Sets properties of a class's first instance: name, value, name, value, …</summary>
        public StandIn Set(string space, string cls, params object[] values)
        {
            // The layout is namespace, then class, then an array of instances; only instance 0 is
            // edited.
            var instance = (Dictionary<string, object>)((object[])((Dictionary<string, object>)data[space])[cls])[0];
            // Values come in name-value pairs, so an odd count throws at values[i + 1].
            for (int i = 0; i < values.Length; i += 2) instance[(string)values[i]] = values[i + 1];
            // Each edit is written out at once, so the file always matches the latest change.
            return Save();
        }

        public StandIn Unplug()
        {
            // Rates are in mW, as ReadSample expects; 9800 becomes a 9.8 W drain.
            return Set(Wmi, "BatteryStatus", "PowerOnline", false, "Charging", false, "Discharging", true, "ChargeRate", 0, "DischargeRate", 9800);
        }

        public StandIn Plug()
        {
            return Set(Wmi, "BatteryStatus", "PowerOnline", true, "Charging", true, "Discharging", false, "ChargeRate", 38500, "DischargeRate", 0);
        }

        /// <summary>No battery instances and no root\wmi battery classes; the battery device keeps the
        /// given problem code, or is gone with null.</summary>
        public StandIn NoBattery(bool laptop, int? batteryDeviceCode)
        {
            // Dropping the whole root\wmi entry together with the emptied Win32_Battery list
            // leaves no battery data in the file.
            data.Remove(Wmi);
            var cimv2 = (Dictionary<string, object>)data[Cimv2];
            cimv2["Win32_Battery"] = new object[0];
            // The device list is replaced rather than edited, so a null code leaves no battery
            // device at all.
            cimv2["Win32_PnPEntity"] = batteryDeviceCode == null ? new object[0] : new object[]
            {
                new Dictionary<string, object> { { "Name", "Microsoft ACPI-Compliant Control Method Battery" }, { "PNPClass", "Battery" }, { "ConfigManagerErrorCode", batteryDeviceCode.Value } }
            };
            // 2 marks a laptop, matching the mobile check in ReadMachine.
            return Set(Cimv2, "Win32_ComputerSystem", "PCSystemType", laptop ? 2 : 1);
        }

        public StandIn Save()
        {
            System.IO.File.WriteAllText(File, new JavaScriptSerializer().Serialize(data));
            return this;
        }

        public void Dispose()
        {
            System.IO.File.Delete(File);
            // Clearing the variable leaves no reference to the deleted file.
            Environment.SetEnvironmentVariable("WMI_STANDIN_DATA", null);
        }
    }

    /// <summary>The live log as MainWindow keeps it: a snapshot, then a sample per tick, and Analyzer over them.</summary>
    internal sealed class Log
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Snap and its First sample already
        /// exist when the constructor adds First as sample zero.
        /// </summary>
        public readonly Snapshot Snap = Probe.ReadSnapshot();
        public readonly List<PowerSample> Samples = new List<PowerSample>();

        public Log() { Samples.Add(Snap.First); }

        public Log After(double seconds)
        {
            // Each sample's time is the previous one plus the given seconds, not the clock, so the
            // gaps are exact.
            Samples.Add(Probe.ReadSample(Samples.Last().Time.AddSeconds(seconds)));
            return this;
        }

        /// <summary>
        /// Analyzer reruns over the whole log on every read.
        /// </summary>
        public Diagnosis Diagnosis { get { return Analyzer.Run(Snap, Samples); } }
    }

    /// <summary>Drives MainWindow under Xvfb as a user does, reading its state back through reflection.</summary>
    internal static class Window
    {
        public static MainWindow Open(bool demo, string scenario)
        {
            var w = new MainWindow(demo, scenario);
            w.Show();
            // The wait ends once a first card is shown that isn't the busy card.
            Pump(() => Shown(w).Length > 0 && !(Shown(w)[0] is BusyCard));
            return w;
        }

        /// <summary>Runs the message loop until the condition holds; fails after 10 s.</summary>
        public static void Pump(Func<bool> until)
        {
            var clock = Stopwatch.StartNew();
            while (!until())
            {
                // The assertion sits inside the loop so a condition that never holds fails the
                // test instead of hanging it.
                Assert.True(clock.ElapsedMilliseconds < 10000, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Get<T>(object o, string field)
        {
            // GetField with NonPublic doesn't return private fields declared on a base class, so
            // each base type is searched in turn.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(field);
        }

        public static object Call(object o, string method, params object[] args)
        {
            // Passing a Type calls a static method on it; any other object is used as the
            // instance.
            Type type = o as Type ?? o.GetType();
            for (Type t = type; t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                if (m != null) return m.Invoke(o is Type ? null : o, args);
            }
            throw new MissingMethodException(method);
        }

        public static CardBase[] Shown(AppWindow w) { return Get<CardBase[]>(w, "shown"); }
        public static Diagnosis Diagnosis(MainWindow w) { return Get<Diagnosis>(w, "diag"); }

        /// <summary>The title of the message shown in place of the cards, or null.</summary>
        public static string Message(AppWindow w)
        {
            CardBase[] shown = Shown(w);
            // A message is reported only when it is the single card shown.
            return shown.Length == 1 && shown[0] is MessageCard ? Get<string>(shown[0], "headline") : null;
        }

        public static FlatButton Button(Control root, string text)
        {
            // Hidden buttons are skipped, so a label that another button has replaced resolves to
            // the visible one.
            return All(root).OfType<FlatButton>().FirstOrDefault(b => b.Text == text && b.Visible);
        }

        public static void Click(Control root, string text)
        {
            FlatButton b = Button(root, text);
            Assert.True(b != null, "no button " + text);
            // OnClick is invoked directly, raising the click without mouse input.
            Call(b, "OnClick", EventArgs.Empty);
        }

        /// <summary>
        /// Depth-first over the whole control tree, parents before children.
        /// </summary>
        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control inner in All(c)) yield return inner;
            }
        }
    }

    /// <summary>An xdg-open first on PATH that writes down each address it is handed.</summary>
    internal sealed class Browser : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string path = Environment.GetEnvironmentVariable("PATH");
        private int seen;

        public Browser()
        {
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "xdg-open");
            // The script appends its first argument to "opened" in the same folder, one line per
            // call.
            System.IO.File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"" + Path.Combine(dir, "opened") + "\"\n");
            // The execute bit must be set before the shell will run the script from PATH.
            using (Process chmod = Process.Start("chmod", "+x " + script)) chmod.WaitForExit();
            // Prepending the folder makes it win over any other xdg-open on PATH.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        }

        /// <summary>The next address opened.</summary>
        public string Next()
        {
            string file = Path.Combine(dir, "opened");
            // seen counts the addresses already returned, so each call waits for exactly one more
            // line.
            Window.Pump(() => System.IO.File.Exists(file) && System.IO.File.ReadAllLines(file).Length > seen);
            return System.IO.File.ReadAllLines(file)[seen++];
        }

        public void Dispose()
        {
            // The original PATH is restored before the folder and its script are deleted.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }
}
