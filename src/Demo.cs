/*
 * Builds made-up diagnostic data for four charging scenarios. Create assembles a Snapshot of
 * machine, battery and device facts plus a first reading. Prefill generates the opening five
 * minutes of readings, and Sample computes one reading for any scenario and elapsed time. Sample
 * depends only on scenario, start and seconds, so stepping t by StepSeconds extends the same
 * timeline and repeats the same values for the same t. Parse, Title and Next map between typed
 * text, display titles and the cycling order of scenarios.
 */
using System;
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.Charging
{
    /// <summary>
    /// Baked-in sample machines and readings, one per typical charging
    /// complaint, so the whole window can be shown without real hardware.
    /// </summary>
    static class Demo
    {
        /// <summary>
        /// 300 seconds at one reading every StepSeconds gives Prefill 151 readings, at t = 0, 2, …,
        /// 300.
        /// </summary>
        public const int PrefillSeconds = 300;
        public const int StepSeconds = 2;

        /// <summary>
        /// Cycling order used by Next; Weak comes first, so it is also where Next lands for a value
        /// not in this list.
        /// </summary>
        public static readonly DemoScenario[] Order =
        {
            DemoScenario.Weak, DemoScenario.Loose, DemoScenario.Limit, DemoScenario.Missing
        };

        // Seconds on and off the charger in turn for the loose-connector scenario.
        static readonly int[] loosePattern = { 52, 4, 71, 2, 38, 6, 64, 3, 45, 0 };

        /// <summary>
        /// Trims and lower-cases before matching, so " LOOSE " reads as Loose, and null is treated
        /// as empty. The digit aliases skip 3, so "3" and any unknown text fall back to Weak.
        /// </summary>
        public static DemoScenario Parse(string s)
        {
            switch ((s ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "limit":
                case "1":
                    return DemoScenario.Limit;
                case "loose":
                case "intermittent":
                case "2":
                    return DemoScenario.Loose;
                case "missing":
                case "nobattery":
                case "4":
                    return DemoScenario.Missing;
                default:
                    return DemoScenario.Weak;
            }
        }

        public static DemoScenario Next(DemoScenario s)
        {
            // IndexOf gives -1 for a value not in Order, which wraps to index 0; the modulo takes
            // Missing, the last entry, back to Weak.
            int i = Array.IndexOf(Order, s);
            return Order[(i + 1) % Order.Length];
        }

        /// <summary>
        /// Any scenario other than the three named cases gets the draining-while-plugged-in title.
        /// </summary>
        public static string Title(DemoScenario s)
        {
            switch (s)
            {
                case DemoScenario.Limit:
                    return "plugged in, not charging (charge limit)";
                case DemoScenario.Loose:
                    return "charging keeps cutting out";
                case DemoScenario.Missing:
                    return "battery not detected";
                default:
                    return "draining while plugged in";
            }
        }

        public static Snapshot Create(DemoScenario s, DateTime start)
        {
            var snap = new Snapshot();
            snap.Scenario = s;

            var machine = new MachineInfo();
            machine.IsLaptop = true;
            // Only the Missing scenario reports a machine without a battery.
            machine.HasBattery = s != DemoScenario.Missing;
            machine.OsName = "Microsoft Windows 11 Home";
            machine.OsBuild = 22631;
            machine.OsDisplayVersion = "23H2";

            var battery = new BatteryFacts();
            // Count is set before the switch; the Missing branch replaces the whole object, so
            // this value does not carry over there.
            battery.Count = 1;

            switch (s)
            {
                case DemoScenario.Limit:
                    machine.Manufacturer = "LENOVO";
                    machine.Model = "82LM";
                    machine.Family = "IdeaPad 5 14ALC05";
                    machine.ProductVersion = "IdeaPad 5 14ALC05";
                    machine.ProductCode = "82LM00M5US";
                    battery.DesignWh = 57;
                    battery.FullWh = 54.2;
                    battery.Cycles = 143;
                    battery.Chemistry = "Lithium polymer";
                    battery.Maker = "SMP";
                    battery.PartName = "L19M4PF4";
                    battery.WindowsStatus = 2;
                    snap.PowerPlan = "Balanced";
                    snap.CareApps.Add("Lenovo Vantage");
                    snap.Devices.Add(new DeviceFact("battery", "Microsoft ACPI-Compliant Control Method Battery", 0));
                    snap.Devices.Add(new DeviceFact("adapter", "Microsoft AC Adapter", 0));
                    snap.Devices.Add(new DeviceFact("ucsi", "UCM-UCSI ACPI Device", 0));
                    snap.Devices.Add(new DeviceFact("composite", "Microsoft Composite Battery", 0));
                    break;

                case DemoScenario.Loose:
                    machine.Manufacturer = "HP";
                    machine.Model = "HP Pavilion Laptop 15-eh1xxx";
                    machine.ProductCode = "3E3D4EA";
                    battery.DesignWh = 41;
                    battery.FullWh = 28.6;
                    battery.Cycles = 388;
                    battery.Chemistry = "Lithium-ion";
                    battery.Maker = "Hewlett-Packard";
                    battery.PartName = "HT03041XL";
                    battery.WindowsStatus = 6;
                    snap.PowerPlan = "Balanced";
                    snap.CareApps.Add("HP support software");
                    snap.Devices.Add(new DeviceFact("battery", "Microsoft ACPI-Compliant Control Method Battery", 0));
                    snap.Devices.Add(new DeviceFact("adapter", "Microsoft AC Adapter", 0));
                    snap.Devices.Add(new DeviceFact("composite", "Microsoft Composite Battery", 0));
                    break;

                case DemoScenario.Missing:
                    machine.Manufacturer = "ASUSTeK COMPUTER INC.";
                    machine.Model = "VivoBook 15 X512DA";
                    machine.ProductCode = "X512DA";
                    battery = new BatteryFacts();
                    snap.PowerPlan = "Balanced";
                    snap.CareApps.Add("MyASUS");
                    snap.Devices.Add(new DeviceFact("battery", "Microsoft ACPI-Compliant Control Method Battery", 10));
                    snap.Devices.Add(new DeviceFact("adapter", "Microsoft AC Adapter", 0));
                    snap.Devices.Add(new DeviceFact("composite", "Microsoft Composite Battery", 0));
                    break;

                default:
                    machine.Manufacturer = "Dell Inc.";
                    machine.Model = "XPS 15 9510";
                    machine.ProductCode = "0A61";
                    battery.DesignWh = 86;
                    battery.FullWh = 79.4;
                    battery.Cycles = 96;
                    battery.Chemistry = "Lithium polymer";
                    battery.Maker = "SMP";
                    battery.PartName = "DELL 8FKWX";
                    battery.WindowsStatus = 1;
                    snap.PowerPlan = "Balanced";
                    snap.Devices.Add(new DeviceFact("battery", "Microsoft ACPI-Compliant Control Method Battery", 0));
                    snap.Devices.Add(new DeviceFact("adapter", "Microsoft AC Adapter", 0));
                    snap.Devices.Add(new DeviceFact("ucsi", "UCM-UCSI ACPI Device", 0));
                    snap.Devices.Add(new DeviceFact("composite", "Microsoft Composite Battery", 0));
                    break;
            }

            snap.Machine = machine;
            snap.Battery = battery;
            // The snapshot's first reading is Sample at t = 0, the same reading Prefill puts
            // first.
            snap.First = Sample(s, start, 0);
            return snap;
        }

        /// <summary>The readings of the first few minutes, so the timeline isn't empty on start.</summary>
        public static List<PowerSample> Prefill(DemoScenario s, DateTime start)
        {
            var list = new List<PowerSample>();
            for (int t = 0; t <= PrefillSeconds; t += StepSeconds)
                list.Add(Sample(s, start, t));
            return list;
        }

        /// <summary>
        /// t is seconds since start and may be fractional. Every scenario sets AcKnown, and
        /// HasBattery stays true except in Missing.
        /// </summary>
        public static PowerSample Sample(DemoScenario s, DateTime start, double t)
        {
            var p = new PowerSample();
            p.Time = start.AddSeconds(t);
            p.AcKnown = true;
            p.HasBattery = true;

            switch (s)
            {
                case DemoScenario.Limit:
                    p.OnAc = true;
                    // Charges at 59 % for the first 46 seconds with a tapering rate: t = 0 gives
                    // 7.5 W, t = 40 gives 3.5 W and t = 44 gives 3.1 W. After that it holds at 60
                    // % with 0 W.
                    if (t < 46)
                    {
                        p.Charging = true;
                        p.Percent = 59;
                        p.RateW = Math.Round(7.5 - t / 10, 1);
                    }
                    else
                    {
                        p.Percent = 60;
                        p.RateW = 0;
                    }
                    // Remaining energy is the percent of the 54.2 Wh FullWh given in Create; 60 %
                    // gives 32.52 Wh.
                    p.RemainingWh = Math.Round(54.2 * p.Percent / 100, 2);
                    break;

                case DemoScenario.Loose:
                    int cycle = 0;
                    // Sums the pattern into one full cycle of 285 seconds; pos is where t falls
                    // inside that cycle.
                    foreach (int part in loosePattern) cycle += part;
                    double pos = t % cycle;
                    bool plugged = true;
                    double edge = 0;
                    // Walks the cumulative edges until pos falls below one. Even indices are spans
                    // on the charger and odd ones are spans off it. Example: pos = 53 passes the
                    // 52 edge and stops at 56, so i = 1 and the reading is unplugged.
                    for (int i = 0; i < loosePattern.Length; i++)
                    {
                        edge += loosePattern[i];
                        if (pos < edge)
                        {
                            plugged = i % 2 == 0;
                            break;
                        }
                    }
                    p.OnAc = plugged;
                    p.Charging = plugged;
                    p.Discharging = !plugged;
                    // Percent climbs one point every 75 s whatever the plug state, so t = 300
                    // gives 35.
                    p.Percent = 31 + (int)(t / 75);
                    // Plugged readings swing between about +29 and +37 W. Unplugged ones swing
                    // between about −8.5 and −10.5 W, with the sign marking drain.
                    p.RateW = plugged
                        ? Math.Round(33 + 4 * Math.Sin(t / 9), 1)
                        : -Math.Round(9.5 + Math.Sin(t / 5), 1);
                    p.RemainingWh = Math.Round(28.6 * p.Percent / 100, 2);
                    break;

                case DemoScenario.Missing:
                    p.OnAc = true;
                    p.HasBattery = false;
                    // Percent is -1, and RateW and RemainingWh are left unset, for a machine with
                    // no battery.
                    p.Percent = -1;
                    break;

                default:
                    p.OnAc = true;
                    p.Discharging = true;
                    // On AC yet discharging: percent drops one point every 140 s, so t = 300 gives
                    // 50. RateW stays negative, between about −8.2 and −16.8 W.
                    p.Percent = 52 - (int)(t / 140);
                    p.RateW = -Math.Round(12.5 + 3.2 * Math.Sin(t / 23) + 1.1 * Math.Sin(t / 7), 1);
                    p.RemainingWh = Math.Round(79.4 * p.Percent / 100, 2);
                    break;
            }
            return p;
        }
    }
}
