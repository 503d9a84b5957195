/*
 * Tests watching the PC through a StandIn whose data is edited while a Log or a MainWindow reads
 * it. Each test opens a StandIn in a using block so its data lasts only for that test. Changes
 * made with Plug, Unplug, Set and NoBattery take effect on the next reading. The log tests then
 * read the Diagnosis directly, and the window tests drive buttons and wait with Window.Pump.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Charging.Tests
{
    /// <summary>Watching this PC through Probe on the WMI stand-in, with its data edited as the log runs.</summary>
    public class RealModeTests
    {
        [Fact]
        public void LiveLog_TwoShortDrops_ChargingKeepsCuttingOut()
        {
            using (var data = new StandIn())
            {
                var log = new Log();
                // In both drops the asserted duration equals the number passed to the After call
                // that follows Plug, so 4 here and 6 below.
                data.Unplug(); log.After(2);
                data.Plug(); log.After(4);
                data.Unplug(); log.After(20);
                data.Plug(); log.After(6);
                Diagnosis d = log.Diagnosis;
                Assert.Equal("Charging keeps cutting out", d.Headline);
                Assert.Equal(new[] { "Charger disconnected at 64%", "Charger back after 4 s (short drop)",
                    "Charger disconnected at 64%", "Charger back after 6 s (short drop)" }, d.Events.Select(e => e.Text));
                Assert.Equal(Fix.Cable, d.Secondary);    // the sample laptop charges over USB-C
            }
        }

        [Fact]
        public void LiveLog_LongUnplugStopAndDrainOnTheCharger_ShowUpAsEvents()
        {
            using (var data = new StandIn())
            {
                var log = new Log();
                data.Unplug(); log.After(2);
                // Seventy seconds is expected as "1 min 10 s" and, unlike the four- and six-second
                // gaps above, is not counted as a short drop.
                data.Plug(); log.After(70);
                data.Set(StandIn.Wmi, "BatteryStatus", "Charging", false, "ChargeRate", 0); log.After(2);
                // After returns the log, so the calls can be chained. The DischargeRate of 12400
                // is expected to appear as 12.4 W in the event text.
                data.Set(StandIn.Wmi, "BatteryStatus", "Discharging", true, "DischargeRate", 12400); log.After(2).After(2);
                Diagnosis d = log.Diagnosis;
                Assert.Equal(new[] { "Charger disconnected at 64%", "Charger connected again after 1 min 10 s",
                    "Charging stopped at 64%", "Draining while plugged in (12.4 W)" }, d.Events.Select(e => e.Text));
                Assert.Equal(Verdict.DrainingOnAc, d.Verdict);
                Assert.Equal(0, d.Stats.ShortDrops);
            }
        }

        [Fact]
        public void NoBattery_DesktopAndVirtualMachine_ShowTheirMessageWithCheckAgainAndShowDemo()
        {
            using (var data = new StandIn())
            {
                // The first argument false gives the plain no-battery case, and the window shows
                // the desktop message.
                data.NoBattery(false, null);
                using (MainWindow w = Window.Open(false, null))
                {
                    Assert.Equal("No laptop battery on this PC", Window.Message(w));
                    Assert.Null(Window.Button(w, "Copy report"));
                    // Only the machine's manufacturer and model change here, so the virtual
                    // machine message can only come from re-reading after "Check again".
                    data.Set(StandIn.Cimv2, "Win32_ComputerSystem", "Manufacturer", "innotek GmbH", "Model", "VirtualBox");
                    Window.Click(w, "Check again");
                    // The re-read is not finished when Click returns, so the test pumps messages
                    // until the new text appears.
                    Window.Pump(() => Window.Message(w) == "No battery in this virtual machine");
                    Window.Click(w, "Show demo");
                    Assert.Equal(Verdict.DrainingOnAc, Window.Diagnosis(w).Verdict);
                    Assert.NotNull(Window.Button(w, "Copy report"));
                }
            }
        }

        [Fact]
        public void BatteryWindowsDoesNotSee_NamesTheDevicesProblem()
        {
            using (var data = new StandIn())
            {
                // The true argument and code 10 are expected to surface in the drivers check as
                // "cannot start (code 10).".
                data.NoBattery(true, 10);
                Diagnosis d = new Log().Diagnosis;
                Assert.Equal("Windows doesn't see the battery", d.Headline);
                Assert.Contains(d.Checks, f => f.Title == "Battery and charger drivers" && f.Detail.EndsWith("cannot start (code 10)."));
            }
        }

        [Fact]
        public void ProbeFailure_TryAgainRecoversOnceTheDataIsThere()
        {
            using (var data = new StandIn())
            {
                // With no data path in the environment the first read fails, so the window opens
                // on its error message.
                Environment.SetEnvironmentVariable("WMI_STANDIN_DATA", null);
                using (MainWindow w = Window.Open(false, null))
                {
                    Assert.Equal("Could not read the charging state", Window.Message(w));
                    // The path is restored before clicking, and "Try again" must read the
                    // environment again to recover.
                    Environment.SetEnvironmentVariable("WMI_STANDIN_DATA", data.File);
                    Window.Click(w, "Try again");
                    Window.Pump(() => Window.Diagnosis(w) != null);
                    Assert.Equal(Verdict.Charging, Window.Diagnosis(w).Verdict);
                }
            }
        }

        [Fact]
        public void RestartLog_ButtonAndF5_ReadEverythingAgainAndStartANewLog()
        {
            using (var data = new StandIn())
            using (MainWindow w = Window.Open(false, null))
            {
                // This is the window's own list, fetched once and kept. Assert.Single below only
                // passes if restarting empties this same list rather than replacing it.
                var samples = Window.Get<System.Collections.Generic.List<PowerSample>>(w, "samples");
                Window.Pump(() => samples.Count > 1);    // the first tick
                data.Set(StandIn.Cimv2, "Win32_ComputerSystem", "Manufacturer", "HP", "Model", "HP EliteBook 840 G8");
                Window.Click(w, "Restart log");
                // The new manufacturer showing in the snapshot proves the restart re-read the
                // machine facts and did not only clear the samples.
                Window.Pump(() => Window.Get<Snapshot>(w, "snap").Machine.Manufacturer == "HP");
                Assert.Single(samples);
                Window.Pump(() => samples.Count > 1);
                data.Set(StandIn.Cimv2, "Win32_ComputerSystem", "Manufacturer", "Dell Inc.");
                // F5 goes where the message loop sends keys: to the focused control, which hands it up to the window.
                Control focused = w.ActiveControl;
                Assert.True(focused.Focused, "no control has the keyboard focus");
                var f5 = Message.Create(focused.Handle, 0x100, (IntPtr)Keys.F5, IntPtr.Zero);    // WM_KEYDOWN
                // PreProcessMessage runs the control's key preprocessing, which passes F5 up to
                // the window the same way a real key press would.
                focused.PreProcessMessage(ref f5);
                Window.Pump(() => Window.Get<Snapshot>(w, "snap").Machine.Manufacturer == "Dell Inc.");
                Assert.Single(samples);
            }
        }

        [Fact]
        public void Facts_ReadByProbe_ReachTheChecksAndTheReport()
        {
            using (new StandIn())
            {
                var log = new Log();
                BatteryFacts b = log.Snap.Battery;
                // Objects are compared with Equals, so the types must match too: 57.0 and 51.3 are
                // doubles and 212 is an int.
                Assert.Equal(new object[] { 57.0, 51.3, 212, "Lithium polymer", "SMP", "5B10W13975", "Charging" },
                    new object[] { b.DesignWh, b.FullWh, b.Cycles, b.Chemistry, b.Maker, b.PartName, BatteryFacts.StatusText(b.WindowsStatus) });
                Assert.Equal(new[] { "battery", "adapter", "ucsi", "composite" }, log.Snap.Devices.Select(x => x.Kind));
                Assert.True(log.Snap.HasUsbC && log.Snap.Machine.IsLaptop && !log.Snap.Demo);
                string report = Analyzer.Report(log.Snap, log.Diagnosis, log.Samples);
                // Removing carriage returns lets the "\n" match whatever line endings the report
                // uses.
                Assert.Contains("Laptop: Lenovo ThinkPad X1 Carbon Gen 9\n", report.Replace("\r", ""));
                Assert.Contains("- Charge limit (Conservation Mode): App found (Lenovo Vantage)", report);
                // The health figure is 51.3 Wh of 57 Wh, which is 0.9, shown as 90%, together with
                // the 212 cycles read above.
                Assert.Contains("- Battery health: 90% of new (51.3 Wh of 57 Wh, 212 cycles)", report);
                Assert.Contains("- Power plan and battery saver: Balanced (Battery saver off)", report);
                Assert.Contains("- Battery: Charging (64%)", report);
            }
        }
    }
}
