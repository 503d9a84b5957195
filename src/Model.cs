using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Charging
{
    /// <summary>What Analyzer concludes; the first branch that matches in Analyzer.Run wins.</summary>
    internal enum Verdict
    {
        NoBattery, NotDetected, Intermittent, DrainingOnAc, OnBattery, SlowCharging, Charging, Full,
        LimitHolding, NotCharging
    }

    /// <summary>A guided fix that MainWindow.Do carries out: a page on the site or a Windows
    /// Settings page.</summary>
    internal enum Fix
    {
        None, Charger, Battery, Cable, ChargeLimitGuide, NotChargingGuide, BatterySettings, PowerSettings,
        WindowsUpdate
    }

    /// <summary>The demo examples. The numbers are the ones Demo.Parse accepts on the command line.</summary>
    internal enum DemoScenario
    {
        Weak = 0, Loose = 2, Limit = 1, Missing = 4
    }

    /// <summary>One change seen in the live log.</summary>
    internal sealed class LogEvent
    {
        public DateTime Time;
        public Tone Tone;
        public string Text;

        public LogEvent(DateTime time, Tone tone, string text)
        {
            Time = time; Tone = tone; Text = text;
        }
    }

    /// <summary>Everything read once at the start of a log: the machine, the battery, its devices,
    /// the battery-care apps, the power plan and the first reading.</summary>
    internal sealed class Snapshot
    {
        public PowerSample First;
        public MachineInfo Machine;
        public BatteryFacts Battery = new BatteryFacts();
        public List<DeviceFact> Devices = new List<DeviceFact>();
        public List<string> CareApps = new List<string>();
        public string PowerPlan;
        /// <summary>Set by Demo.Create only; null for this PC.</summary>
        public DemoScenario? Scenario;

        public bool Demo { get { return Scenario != null; } }

        /// <summary>Windows lists a USB-C connector manager (UCSI) among the battery devices.</summary>
        public bool HasUsbC { get { return Devices.Any(d => d.Kind == "ucsi"); } }
    }

    /// <summary>A device of Device Manager's Batteries class.</summary>
    internal sealed class DeviceFact
    {
        /// <summary>"battery", "adapter", "ucsi", "composite" or "other".</summary>
        public string Kind;
        public string Name;
        /// <summary>Device Manager's problem code; 0 means working.</summary>
        public int ErrorCode;

        public DeviceFact(string kind, string name, int errorCode)
        {
            Kind = kind; Name = name; ErrorCode = errorCode;
        }

        public string KindLabel
        {
            get
            {
                switch (Kind)
                {
                    case "battery": return "Battery";
                    case "adapter": return "AC adapter";
                    case "ucsi": return "USB-C charging controller";
                    case "composite": return "Battery driver";
                    default: return "Other device";
                }
            }
        }

        /// <summary>What Device Manager says for a problem code.</summary>
        public static string ErrorText(int code)
        {
            switch (code)
            {
                case 0: return "Working properly.";
                case 1: return "Not configured correctly (code 1).";
                case 3: return "The driver may be corrupted, or the PC is low on memory (code 3).";
                case 10: return "This device cannot start (code 10).";
                case 12: return "Not enough free resources for this device (code 12).";
                case 14: return "Works only after the PC restarts (code 14).";
                case 18: return "The drivers need to be reinstalled (code 18).";
                case 19: return "Its configuration in the registry is damaged (code 19).";
                case 22: return "The device is disabled (code 22).";
                case 24: return "The device is not present or has no driver (code 24).";
                case 28: return "No driver is installed (code 28).";
                case 31: return "Windows cannot load the driver (code 31).";
                case 32: return "The driver's service is disabled (code 32).";
                case 37: return "Windows cannot start the driver (code 37).";
                case 39: return "The driver is missing or corrupted (code 39).";
                case 43: return "Windows stopped this device because it reported problems (code 43).";
                case 45: return "The device is not connected (code 45).";
                case 52: return "Windows cannot verify the driver's signature (code 52).";
                default: return "Windows reports a problem with this device (code " + code + ").";
            }
        }
    }

    /// <summary>The maker's battery-care setting: what it is called, where to turn it off and the
    /// levels it holds the charge at.</summary>
    internal sealed class CareAdvice
    {
        public string Setting;
        public string Where;
        private int[] levels;

        /// <summary>A level within one point of a typical limit counts, since Windows rounds.</summary>
        public bool Matches(int percent)
        {
            return levels.Any(l => Math.Abs(percent - l) <= 1);
        }

        public static CareAdvice For(MachineInfo machine)
        {
            string maker = (machine == null ? null : machine.Manufacturer) ?? "";
            if (Has(maker, "lenovo"))
                return Make("Conservation Mode", "In Lenovo Vantage → Device → Power → Battery settings, turn off Conservation Mode (on ThinkPads: the custom charge threshold) to charge to 100%.", 55, 60, 80);
            if (Has(maker, "dell"))
                return Make("Primarily AC use", "In Dell Power Manager or Dell Optimizer → Battery, or in the BIOS under Battery Charge Configuration, choose Standard or Adaptive instead of Primarily AC use or Custom.", 50, 55, 80);
            if (Has(maker, "hp") || Has(maker, "hewlett"))
                return Make("Battery Health Manager", "In the BIOS setup (F10 at start) → Advanced → Power Management Options, set Battery Health Manager to Maximize my battery duration.", 80);
            if (Has(maker, "asus"))
                return Make("Battery Health Charging", "In MyASUS → Device settings → Power & performance, set Battery Health Charging to Full Capacity Mode.", 60, 80);
            if (Has(maker, "microsoft"))
                return Make("Battery Limit", "In Windows Settings → System → Power & battery, turn off Smart charging; on older Surfaces, turn off Battery Limit mode in the Surface UEFI.", 50, 80);
            if (Has(maker, "samsung"))
                return Make("Battery Life Extender", "In Samsung Settings → Battery, turn off Protect battery (Battery Life Extender).", 80, 85);
            if (Has(maker, "micro-star") || Has(maker, "msi"))
                return Make("Battery Master", "In MSI Center → Feature Sets → Battery Master, choose Best for Mobility.", 60, 80);
            if (Has(maker, "acer"))
                return Make("Battery charge limit", "In Acer Care Center (or AcerSense) → Battery, turn off the battery charge limit.", 80);
            return Make("battery charge threshold", "Look in the laptop maker's own app or in the BIOS setup for a battery care, conservation or charge-limit setting, and turn it off to charge to 100%.", 50, 55, 60, 80);
        }

        private static bool Has(string maker, string word)
        {
            return maker.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static CareAdvice Make(string setting, string where, params int[] levels)
        {
            return new CareAdvice { Setting = setting, Where = where, levels = levels };
        }
    }
}
