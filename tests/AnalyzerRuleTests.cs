/*
 * Tests the diagnosis rules on hand-built logs, with no WMI involved. At builds a sample a given
 * number of seconds after a fixed start, with AC known, a battery present and discharging set
 * exactly when off AC. Laptop builds a one-battery laptop snapshot, and Run feeds the samples to
 * Analyzer against it. Each test pins a threshold by placing values on both sides of it.
 */
using System;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Charging.Tests
{
    /// <summary>The rules the live diagnosis rests on: verdict order, drops, flaps, drain, wear and charge limits.</summary>
    public class AnalyzerRuleTests
    {
        /// <summary>
        /// A fixed start means sample times differ only by the seconds passed to At.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 3, 1, 12, 0, 0);

        private static PowerSample At(double seconds, bool ac, bool charging, int percent = 50, double? rate = null)
        {
            // Discharging is always !ac, so on AC a drain can only come from a negative rate or a
            // falling level.
            return new PowerSample
            {
                Time = T0.AddSeconds(seconds), AcKnown = true, OnAc = ac, HasBattery = true, Charging = charging,
                Discharging = !ac, Percent = percent, RateW = rate
            };
        }

        private static Snapshot Laptop(params DeviceFact[] devices)
        {
            var snap = new Snapshot { Machine = new MachineInfo { Manufacturer = "LENOVO", IsLaptop = true } };
            snap.Battery.Count = 1;
            snap.Devices.AddRange(devices);
            return snap;
        }

        private static Diagnosis Run(params PowerSample[] log)
        {
            return Analyzer.Run(Laptop(), log.ToList());
        }

        [Fact]
        public void VerdictOrder_FirstMatchWins()
        {
            // No battery on a desktop beats a flapping charger.
            var desktop = new Snapshot { Machine = new MachineInfo() };
            // Each sample is marked batteryless so the log agrees with the desktop snapshot.
            var none = new[] { At(0, true, false), At(2, false, false), At(4, true, false) };
            foreach (PowerSample s in none) s.HasBattery = false;
            Assert.Equal(Verdict.NoBattery, Analyzer.Run(desktop, none.ToList()).Verdict);
            // Cut-outs beat draining on the charger.
            Assert.Equal(Verdict.Intermittent, Run(At(0, true, true), At(2, false, false), At(4, true, true), At(6, false, false),
                At(8, true, false, 50, -12), At(10, true, false, 50, -12)).Verdict);
            // Plugged in and not charging: the level decides between full, a limit and a fault.
            Assert.Equal(Verdict.Full, Run(At(0, true, false, 96)).Verdict);
            // At 60% on AC without charging the verdict is a limit holding; at 30% it is a fault;
            // at 96% it is full.
            Assert.Equal(Verdict.LimitHolding, Run(At(0, true, false, 60)).Verdict);
            Assert.Equal(Verdict.NotCharging, Run(At(0, true, false, 30)).Verdict);
            // A driver problem raises a good verdict to a warning.
            Diagnosis d = Analyzer.Run(Laptop(new DeviceFact("adapter", "Microsoft AC Adapter", 43)), new[] { At(0, true, false, 96) });
            Assert.Equal(Tone.Warn, d.Tone);
        }

        [Fact]
        public void SlowCharging_NeedsTheReadingAndTheHalfMinuteAverageUnder10WattsBelow80Percent()
        {
            Assert.Equal(Verdict.SlowCharging, Run(At(0, true, true, 50, 6), At(2, true, true, 50, 6)).Verdict);
            // The latest 6 W alone isn't enough: the earlier 25 W lifts the half-minute average to
            // 15.5 W, above 10 W. At 85% the slow rule doesn't apply.
            Assert.Equal(Verdict.Charging, Run(At(0, true, true, 50, 25), At(2, true, true, 50, 6)).Verdict);
            Assert.Equal(Verdict.Charging, Run(At(0, true, true, 85, 6), At(2, true, true, 85, 6)).Verdict);
        }

        [Fact]
        public void Drops_CountReplugsWithin30SecondsOnlyBetweenKnownReads()
        {
            // Unplugged at 2 s, back at 32 s: 30 s counts as a short drop, while 31 s in the next
            // line doesn't.
            Assert.Equal(1, Run(At(0, true, true), At(2, false, false), At(32, true, true)).Stats.ShortDrops);
            Assert.Equal(0, Run(At(0, true, true), At(2, false, false), At(33, true, true)).Stats.ShortDrops);
            PowerSample unknown = At(4, true, true);
            unknown.AcKnown = false;
            // The unknown read between unplug and replug breaks the pair: the unplug still counts,
            // but no short drop is measured.
            Diagnosis d = Run(At(0, true, true), At(2, false, false), unknown, At(6, true, true));
            Assert.Equal(new[] { 1, 0 }, new[] { d.Stats.Unplugs, d.Stats.ShortDrops });
        }

        [Fact]
        public void Flaps_FourSwitchesCutOutButToppingOffAt95DoesNot()
        {
            Assert.Equal(Verdict.Intermittent, Run(At(0, true, true), At(2, true, false), At(4, true, true), At(6, true, false),
                At(8, true, true, 50, 30)).Verdict);
            // At 96% the same four switches count as topping off, so ChargeFlaps stays 0 while all
            // four still appear as events.
            Diagnosis full = Run(At(0, true, true, 96), At(2, true, false, 96), At(4, true, true, 96), At(6, true, false, 96), At(8, true, true, 96));
            Assert.Equal(0, full.Stats.ChargeFlaps);
            Assert.Equal(4, full.Events.Count);
        }

        [Fact]
        public void Drain_OneReadIsNotEnoughButTwoOrAFallingLevelAre()
        {
            // A single negative rate after a zero isn't enough to call it draining.
            Assert.Equal(Verdict.NotCharging, Run(At(0, true, false, 30, 0), At(2, true, false, 30, -8)).Verdict);
            Diagnosis two = Run(At(0, true, false, 30, -8), At(2, true, false, 30, -10));
            Assert.Equal(Verdict.DrainingOnAc, two.Verdict);
            // The two rates average to -9, reported as a 9 W drain.
            Assert.Equal(9, two.Stats.DrainW);
            // A fall from 30% to 28% counts as draining over 100 s but not over 60 s in the next
            // line.
            Assert.Equal(Verdict.DrainingOnAc, Run(At(0, true, false, 30, 0), At(100, true, false, 28, 0)).Verdict);
            Assert.Equal(Verdict.NotCharging, Run(At(0, true, false, 30, 0), At(60, true, false, 28, 0)).Verdict);
        }

        [Fact]
        public void Wear_FromCapacityNowAgainstNew_AndHeavyWearOffersABattery()
        {
            // 40 Wh of a 50 Wh design gives 0.2 wear; more than new gives 0; a 1 Wh design gives
            // no figure.
            Assert.Equal(0.2, new BatteryFacts { DesignWh = 50, FullWh = 40 }.Wear.Value, 6);
            Assert.Equal(0, new BatteryFacts { DesignWh = 50, FullWh = 55 }.Wear);
            Assert.Null(new BatteryFacts { DesignWh = 1, FullWh = 1 }.Wear);
            Snapshot snap = Laptop();
            snap.Battery.DesignWh = 50;
            snap.Battery.FullWh = 27;
            Finding health = Analyzer.Run(snap, new[] { At(0, true, true, 50, 30) }).Checks.Single(f => f.Title == "Battery health");
            // 27 of 50 Wh is 54% of new, low enough for a bad tone and the battery fix.
            Assert.Equal(new object[] { Tone.Bad, "54% of new", Fix.Battery }, new object[] { health.Tone, health.Value, health.Fix });
        }

        [Fact]
        public void CareAdvice_MatchesTheMakersLimitsWithinAPoint()
        {
            CareAdvice lenovo = CareAdvice.For(new MachineInfo { Manufacturer = "LENOVO" });
            Assert.Equal("Conservation Mode", lenovo.Setting);
            // Readings within a point of 60 or 80 match; 70 doesn't.
            Assert.True(lenovo.Matches(60) && lenovo.Matches(59) && lenovo.Matches(81));
            Assert.False(lenovo.Matches(70));
            Assert.False(CareAdvice.For(new MachineInfo { Manufacturer = "HP" }).Matches(60));
            // With no machine, 55 still matches.
            Assert.True(CareAdvice.For(null).Matches(55));
        }
    }
}
