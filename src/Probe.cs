/*
 * Reads the PC through WMI to build a one-time Snapshot and a PowerSample on each tick.
 * ReadSnapshot gathers the machine, the battery facts, the battery-class devices, the active plan
 * and any matching care services, then takes its First sample through ReadSample. Every query goes
 * through Query, which turns the results into a list. Optional wraps Query so that a
 * ManagementException yields an empty list; the few queries that must answer call Query directly
 * and let failures escape. Text, Number and Flag turn raw property values into trimmed strings,
 * invariant-culture doubles or strict booleans, and SumWh adds mWh values and returns Wh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using LanmeLio.Kit;

namespace LanmeLio.Charging
{
    /// <summary>
    /// Reads this PC through WMI: the machine, the battery facts, the battery devices, the power plan
    /// and the battery-care apps once per log, and the charging state on every tick. It only reads,
    /// and reads nothing that names a person or a PC (no serial numbers, user or computer names).
    /// </summary>
    internal static class Probe
    {
        private const string Cimv2 = @"root\cimv2";
        private const string Wmi = @"root\wmi";
        private const string Power = @"root\cimv2\power";

        /// <summary>
        /// Matched in ReadMachine as case-insensitive substrings of manufacturer plus model; any
        /// single hit marks the machine as virtual.
        /// </summary>
        private static readonly string[] VirtualMakers =
        {
            "VMware", "VirtualBox", "innotek", "Virtual Machine", "KVM", "QEMU", "Xen", "Parallels", "Bochs"
        };

        // A service that a maker's battery-care app installs, and the app's name.
        private static readonly string[][] CareServices =
        {
            new[] { "Lenovo Vantage", "Lenovo Vantage" }, new[] { "ImControllerService", "Lenovo Vantage" },
            new[] { "ASUS Optimization", "MyASUS" }, new[] { "ASUS App Service", "MyASUS" },
            new[] { "HP App Helper", "HP support software" }, new[] { "HP System Info", "HP support software" },
            new[] { "Dell Power Manager", "Dell Power Manager" }, new[] { "Dell Optimizer", "Dell Optimizer" },
            new[] { "MSI Foundation", "MSI Center" }, new[] { "Samsung Settings", "Samsung Settings" }
        };

        /// <summary>
        /// The order at the end matters: HasBattery is set only after First is read, so a battery
        /// that appears only in the live status rows still counts.
        /// </summary>
        public static Snapshot ReadSnapshot()
        {
            var snap = new Snapshot();
            snap.Machine = ReadMachine();
            snap.Battery = ReadBattery();
            // Each battery-class device is kept with the kind KindOf gives its name; a missing or
            // unreadable error code becomes 0.
            foreach (ManagementBaseObject d in Optional(Cimv2, "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'Battery'"))
                snap.Devices.Add(new DeviceFact(KindOf(Text(d, "Name")), Text(d, "Name"), (int)(Number(d, "ConfigManagerErrorCode") ?? 0)));
            // FirstOrDefault over an empty list gives null, so PowerPlan is null when the power
            // namespace fails or no plan is active.
            snap.PowerPlan = Optional(Power, "SELECT ElementName FROM Win32_PowerPlan WHERE IsActive = TRUE")
                .Select(p => Text(p, "ElementName")).FirstOrDefault();
            foreach (ManagementBaseObject s in Optional(Cimv2, "SELECT Name, DisplayName FROM Win32_Service"))
            {
                // Name and display name are joined so that a care key can match either one.
                string id = Text(s, "Name") + " " + Text(s, "DisplayName");
                // Several services map to the same app, so the Contains check keeps each app name
                // listed once.
                foreach (string[] care in CareServices)
                    if (id.IndexOf(care[0], StringComparison.OrdinalIgnoreCase) >= 0 && !snap.CareApps.Contains(care[1]))
                        snap.CareApps.Add(care[1]);
            }
            snap.First = ReadSample(DateTime.Now);
            snap.Machine.HasBattery = snap.Battery.Count > 0 || snap.First.HasBattery;
            return snap;
        }

        /// <summary>The charging state now. Win32_Battery is asked without a safety net: it exists on
        /// every PC, so a failure there means WMI didn't answer and the tick is skipped.</summary>
        public static PowerSample ReadSample(DateTime time)
        {
            // Everything starts unknown: if the live status rows are missing, AcKnown stays false
            // and the AC, charging and rate fields keep their defaults.
            var p = new PowerSample { Time = time };
            List<ManagementBaseObject> batteries = Query(Cimv2, "SELECT EstimatedChargeRemaining FROM Win32_Battery");
            List<ManagementBaseObject> live = Optional(Wmi,
                "SELECT PowerOnline, Charging, Discharging, ChargeRate, DischargeRate, RemainingCapacity FROM BatteryStatus");
            p.HasBattery = batteries.Count > 0 || live.Count > 0;
            if (live.Count > 0)
            {
                p.AcKnown = true;
                // With several batteries, one battery reporting a flag is enough to set it for the
                // machine.
                p.OnAc = live.Any(s => Flag(s, "PowerOnline"));
                p.Charging = live.Any(s => Flag(s, "Charging"));
                p.Discharging = live.Any(s => Flag(s, "Discharging"));
                // mW into (+) or out of (−) each battery; one battery that doesn't report leaves the rate unknown.
                double? rate = 0;
                // Charging rows add ChargeRate, discharging rows subtract DischargeRate and idle
                // rows add 0. A missing rate makes Number return null, and adding null turns the
                // whole nullable sum null, so RateW becomes unknown. Example: one battery charging
                // at 38500 mW and one idle battery give 38500, so RateW is 38.5.
                foreach (ManagementBaseObject s in live)
                    rate += Flag(s, "Charging") ? Number(s, "ChargeRate") : Flag(s, "Discharging") ? -Number(s, "DischargeRate") : 0;
                p.RateW = rate / 1000;
                p.RemainingWh = SumWh(live, "RemainingCapacity");
            }
            // Rows with no readable level are dropped before averaging. Example: 80 and 71 average
            // to 75.5, which Math.Round's default to-even rounding takes to 76. With no rows,
            // Percent keeps its default.
            List<double> levels = batteries.Select(b => Number(b, "EstimatedChargeRemaining")).Where(n => n != null).Select(n => n.Value).ToList();
            if (levels.Count > 0) p.Percent = (int)Math.Round(levels.Average());
            // Battery saver comes from kernel32 on every sample, whatever WMI returned.
            p.BatterySaver = BatterySaverOn();
            return p;
        }

        /// <summary>Win32_ComputerSystem is asked without a safety net: when WMI can't answer it, the
        /// whole read fails.</summary>
        private static MachineInfo ReadMachine()
        {
            var m = new MachineInfo();
            // If several rows come back, the last one wins; an empty result leaves every field at
            // its default.
            foreach (ManagementBaseObject cs in Query(Cimv2, "SELECT Manufacturer, Model, SystemFamily, SystemSKUNumber, PCSystemType FROM Win32_ComputerSystem"))
            {
                m.Manufacturer = Text(cs, "Manufacturer");
                m.Model = Text(cs, "Model");
                m.Family = Text(cs, "SystemFamily");
                m.ProductCode = Text(cs, "SystemSKUNumber");
                m.IsLaptop = Number(cs, "PCSystemType") == 2;    // 2: mobile
            }
            foreach (ManagementBaseObject product in Optional(Cimv2, "SELECT Version FROM Win32_ComputerSystemProduct"))
                m.ProductVersion = Text(product, "Version");
            foreach (ManagementBaseObject os in Optional(Cimv2, "SELECT Caption, BuildNumber FROM Win32_OperatingSystem"))
            {
                m.OsName = Text(os, "Caption");
                // A missing or non-numeric build becomes 0.
                m.OsBuild = (int)(Number(os, "BuildNumber") ?? 0);
            }
            // Concatenation turns a null manufacturer or model into an empty piece, so the IndexOf
            // checks never see null.
            string id = m.Manufacturer + " " + m.Model;
            m.IsVirtualMachine = VirtualMakers.Any(v => id.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0);
            return m;
        }

        private static BatteryFacts ReadBattery()
        {
            var b = new BatteryFacts();
            List<ManagementBaseObject> batteries = Optional(Cimv2, "SELECT Name, Chemistry, BatteryStatus FROM Win32_Battery");
            List<ManagementBaseObject> data = Optional(Wmi, "SELECT DesignedCapacity, ManufactureName, DeviceName FROM BatteryStaticData");
            // Count takes the larger of the two sources, so a battery seen in either one counts.
            // Example: one Win32_Battery row and no static data gives 1.
            b.Count = Math.Max(batteries.Count, data.Count);
            // With no battery, every other fact keeps its default.
            if (b.Count == 0) return b;
            b.DesignWh = SumWh(data, "DesignedCapacity");
            b.FullWh = SumWh(Optional(Wmi, "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"), "FullChargedCapacity");
            // Only the first readable cycle count is kept; counts are not added across batteries.
            b.Cycles = (int?)Optional(Wmi, "SELECT CycleCount FROM BatteryCycleCount").Select(c => Number(c, "CycleCount")).FirstOrDefault(n => n != null);
            b.Maker = data.Select(d => Text(d, "ManufactureName")).FirstOrDefault(s => s != null);
            // Static-data device names come first, and Win32_Battery names are the fallback.
            b.PartName = data.Select(d => Text(d, "DeviceName")).Concat(batteries.Select(w => Text(w, "Name"))).FirstOrDefault(s => s != null);
            // Unknown codes map to null and are skipped, so the first known chemistry wins.
            b.Chemistry = batteries.Select(w => ChemistryName(Number(w, "Chemistry"))).FirstOrDefault(s => s != null);
            b.WindowsStatus = (int?)batteries.Select(w => Number(w, "BatteryStatus")).FirstOrDefault(n => n != null);
            return b;
        }

        /// <summary>
        /// The checks run in a fixed order, so a name containing both UCSI and Battery gives
        /// "ucsi". A null name gives "other".
        /// </summary>
        private static string KindOf(string name)
        {
            string n = name ?? "";
            if (n.IndexOf("UCSI", StringComparison.OrdinalIgnoreCase) >= 0) return "ucsi";
            if (n.IndexOf("Composite", StringComparison.OrdinalIgnoreCase) >= 0) return "composite";
            if (n.IndexOf("Adapter", StringComparison.OrdinalIgnoreCase) >= 0) return "adapter";
            if (n.IndexOf("Battery", StringComparison.OrdinalIgnoreCase) >= 0) return "battery";
            return "other";
        }

        /// <summary>Win32_Battery's chemistry codes.</summary>
        private static string ChemistryName(double? code)
        {
            // A null code becomes 0 and falls through to the default.
            switch ((int)(code ?? 0))
            {
                case 3: return "Lead acid";
                case 4: return "Nickel cadmium";
                case 5: return "Nickel metal hydride";
                case 6: return "Lithium-ion";
                case 7: return "Zinc air";
                case 8: return "Lithium polymer";
                default: return null;
            }
        }

        private static List<ManagementBaseObject> Query(string scope, string wql)
        {
            // The results are put into a list before the using blocks dispose the searcher and the
            // collection.
            using (var searcher = new ManagementObjectSearcher(scope, wql))
            using (ManagementObjectCollection results = searcher.Get())
                return results.Cast<ManagementBaseObject>().ToList();
        }

        /// <summary>A class this PC doesn't support (root\wmi's battery classes on a desktop) gives
        /// no instances.</summary>
        private static List<ManagementBaseObject> Optional(string scope, string wql)
        {
            // Only ManagementException is absorbed; any other exception still reaches the caller.
            try { return Query(scope, wql); }
            catch (ManagementException) { return new List<ManagementBaseObject>(); }
        }

        private static string Text(ManagementBaseObject o, string name)
        {
            object v = o[name];
            // Whitespace-only or empty text becomes null, which lets callers pick the first real
            // value with FirstOrDefault(s => s != null).
            string s = v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        private static double? Number(ManagementBaseObject o, string name)
        {
            double d;
            // Convert.ToString turns null into an empty string, which fails TryParse, so a
            // missing, null or non-numeric value gives null instead of throwing.
            return double.TryParse(Convert.ToString(o[name], CultureInfo.InvariantCulture), NumberStyles.Float,
                CultureInfo.InvariantCulture, out d) ? d : (double?)null;
        }

        private static bool Flag(ManagementBaseObject o, string name)
        {
            object v = o[name];
            // Only a boxed true counts; null or a value of any other type reads as false.
            return v is bool && (bool)v;
        }

        /// <summary>WMI's mWh added up over the batteries, in Wh; null when none reports it.</summary>
        private static double? SumWh(List<ManagementBaseObject> list, string name)
        {
            List<double> values = list.Select(o => Number(o, name)).Where(n => n != null).Select(n => n.Value).ToList();
            // Rows without the property are skipped. Example: 45000 and 41000 mWh give 86 Wh.
            return values.Count == 0 ? (double?)null : values.Sum() / 1000;
        }

        /// <summary>
        /// Sequential layout keeps the field order that GetSystemPowerStatus writes into.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemPowerStatus
        {
            public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
            public int BatteryLifeTime, BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

        /// <summary>Battery saver, from GetSystemPowerStatus where kernel32 exists (off elsewhere).</summary>
        private static bool BatterySaverOn()
        {
            try
            {
                SystemPowerStatus s;
                // A failing call reads as off.
                return GetSystemPowerStatus(out s) && s.SystemStatusFlag == 1;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }
}
