/*
 * Run turns a Snapshot and the live PowerSample log into one Diagnosis. Measure walks the log
 * first: it fills LogStats and appends timeline events to the Diagnosis. An ordered cascade of
 * tests then picks one Verdict, with tone, headline, summary and fix links. After that,
 * BuildChecks adds the facts list and BuildSteps adds the ranked steps, and both read the verdict,
 * stats and care advice that Run already set, so that order must be kept. Report later flattens a
 * finished Diagnosis and its events into copyable plain text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Charging {
    /// <summary>Turns facts + the live log into one plain-English verdict and a prioritised list of fixes.</summary>
    static class Analyzer {
        /// <summary>
        /// Watt threshold below which a positive charge rate counts as slow. Run also requires the
        /// 30-second average to be missing or under it, while BuildChecks looks only at the current
        /// rate. For example, 7.5 W at 55% is slow in both places.
        /// </summary>
        public const double SlowChargeW = 10.0;
        /// <summary>
        /// Used in Report for step numbers and timestamps, so the text does not change with the
        /// user's regional format.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Dereferences snap.Machine only after null checks, but reads snap.CareApps, snap.Devices,
        /// snap.Battery and the log without checks, so those must be non-null. The first branch
        /// that matches wins, so the order of the if/else chain below is the priority of the
        /// verdicts.
        /// </summary>
        public static Diagnosis Run(Snapshot snap, IList<PowerSample> log) {
            Diagnosis d = new Diagnosis();
            // The newest log sample is the "current" state. When the log is empty, the snapshot's
            // own first reading stands in for it.
            PowerSample cur = log.Count > 0 ? log[log.Count - 1] : snap.First;
            // Must run before any st.* field is read below. As a side effect it fills d.Events,
            // which Report later prints.
            d.Stats = Measure(log, d.Events);
            // Needed before the LimitHolding branch (Matches, Setting) and BuildChecks/BuildSteps
            // (Setting, Where) use it.
            d.Care = CareAdvice.For(snap.Machine);

            LogStats st = d.Stats;
            string model = snap.Machine == null ? null : snap.Machine.FriendlyModel;
            int pct = cur.Percent;
            bool hasCare = snap.CareApps.Count > 0;
            // True when a device of kind "battery" is listed, even if no live reading came from
            // it.
            bool haveDevice = snap.Devices.Any(x => x.Kind == "battery");
            // Only battery, adapter and composite devices with a non-zero error count here. The
            // drivers row in BuildChecks also reports kinds such as "ucsi".
            bool deviceProblem = snap.Devices.Any(x => (x.Kind == "battery" || x.Kind == "adapter" || x.Kind == "composite") && x.ErrorCode != 0);

            // Both the live sample and the detailed battery read must show nothing before the
            // missing-battery verdicts apply.
            if (!cur.HasBattery && snap.Battery.Count == 0) {
                // No battery seen either live or in the detail read.
                bool expectBattery = snap.Machine != null && snap.Machine.IsLaptop && !snap.Machine.IsVirtualMachine;
                // A plain "no battery" verdict needs the machine to be unknown, not a laptop, or a
                // virtual machine, and no battery device listed. It returns early, so Checks and
                // Steps stay empty and the device-problem note below is skipped.
                if (!expectBattery && !haveDevice) {
                    d.Verdict = Verdict.NoBattery;
                    d.Tone = Tone.Info;
                    d.Headline = "No laptop battery on this PC";
                    d.Summary = "This PC has no battery to charge, so there is nothing to diagnose here.";
                    return d;
                }
                // Reached when a battery is expected (a physical laptop) or a battery device
                // exists but gave no reading.
                d.Verdict = Verdict.NotDetected;
                d.Tone = Tone.Bad;
                d.Glyph = "\uE7BA";
                d.Headline = "Windows doesn't see the battery";
                d.Summary = deviceProblem
                    ? "The battery device has a driver problem, so Windows can't read the battery or charge it. This is often fixed by reinstalling the battery driver; if not, the battery or its connector may have failed."
                    : "This laptop reports no battery. The battery may be disconnected inside, completely worn out, or its driver may need a restart.";
                d.Primary = Fix.Battery; d.PrimaryText = "Find a replacement battery";
                d.Secondary = Fix.NotChargingGuide; d.SecondaryText = "Not-charging guide";
            }
            else if (st.ShortDrops >= 2 || (st.ShortDrops >= 1 && st.ChargeFlaps >= 2) || st.ChargeFlaps >= 4) {
                d.Verdict = Verdict.Intermittent;
                d.Tone = Tone.Bad;
                d.Glyph = "\uE83E";
                d.Headline = "Charging keeps cutting out";
                // Short drops are named in preference to flips whenever there is at least one.
                string what = st.ShortDrops > 0
                    ? "The charger dropped out " + Fmt.Plural(st.ShortDrops, "time", "times") + " for a few seconds"
                    : "Charging switched off and on " + Fmt.Plural(st.ChargeFlaps, "time", "times") + " while plugged in";
                d.Summary = what + " in " + Fmt.Duration(st.Watched) + ". That points to a loose plug, a damaged cable or a worn charging port, not to the battery.";
                d.Primary = Fix.Charger; d.PrimaryText = "Find a charger that fits";
                if (snap.HasUsbC) { d.Secondary = Fix.Cable; d.SecondaryText = "USB-C charging cables"; }
                else { d.Secondary = Fix.NotChargingGuide; d.SecondaryText = "Not-charging guide"; }
            }
            else if (cur.OnAc && st.DrainOnAc) {
                d.Verdict = Verdict.DrainingOnAc;
                d.Tone = Tone.Bad;
                d.Glyph = "\uE945";
                d.Headline = "Draining while plugged in: the charger is too weak";
                d.Summary = "The charger is connected, but the battery is still discharging" +
                    (st.DrainW != null ? " at about " + Fmt.Watts(st.DrainW.Value) : "") +
                    ". The laptop needs more power than this charger (or cable) delivers. Use the original charger or one with at least its wattage.";
                d.Primary = Fix.Charger; d.PrimaryText = "Find a charger that fits";
                if (snap.HasUsbC) { d.Secondary = Fix.Cable; d.SecondaryText = "100 W USB-C cables"; }
                else { d.Secondary = Fix.NotChargingGuide; d.SecondaryText = "Not-charging guide"; }
            }
            else if (!cur.OnAc) {
                d.Verdict = Verdict.OnBattery;
                d.Tone = Tone.Info;
                d.Glyph = "\uE83E";
                d.Headline = "On battery: plug in the charger";
                d.Summary = "Charging Doctor is watching live. Plug in the charger and keep this window open for a minute: the log below shows whether charging starts, stops or cuts out.";
            }
            else if (cur.Charging) {
                // All conditions must hold: a positive rate under 10 W, a known level under 80%,
                // and the recent 30-second average either absent or also under 10 W. For example,
                // a 6 W reading at 45% with ChargeW at 18 W is judged normal, because the recent
                // average shows real charging.
                bool slow = cur.RateW != null && cur.RateW.Value > 0 && cur.RateW.Value < SlowChargeW && pct >= 0 && pct < 80 && (st.ChargeW == null || st.ChargeW.Value < SlowChargeW);
                if (slow) {
                    d.Verdict = Verdict.SlowCharging;
                    d.Tone = Tone.Warn;
                    d.Glyph = "\uE823";
                    d.Headline = "Charging, but slowly";
                    d.Summary = "The battery takes only " + Fmt.Watts(cur.RateW.Value) + ". Laptops usually charge at 20–60 W below 80%. A low-power charger, a thin USB-C cable, a hot battery or a heavy load (games, video calls) slows charging down.";
                    d.Primary = Fix.Charger; d.PrimaryText = "Find a charger that fits";
                } else {
                    d.Verdict = Verdict.Charging;
                    d.Tone = Tone.Good;
                    d.Glyph = "\uE850";
                    d.Headline = "Charging normally";
                    d.Summary = "The charger is connected and the battery is charging" +
                        (cur.RateW != null && cur.RateW.Value > 0 ? " at " + Fmt.Watts(cur.RateW.Value) : "") +
                        ". If charging stops or cuts out, keep this window open: the live log catches it.";
                }
            }
            else if (pct >= 95 || pct < 0) {
                d.Verdict = Verdict.Full;
                d.Tone = Tone.Good;
                d.Glyph = "\uE73E";
                // With an unknown level the headline avoids claiming "Full", and the summary says
                // "a full charge" instead of a number.
                d.Headline = pct >= 0 ? "Full: not charging is normal" : "Plugged in, not charging";
                d.Summary = "At " + (pct >= 0 ? pct + "%" : "a full charge") + " the laptop stops charging and runs straight from the charger. Windows shows “Plugged in, not charging” or “Fully charged”; this protects the battery. Charging starts again when the level drops a little.";
            }
            else if (pct >= 40) {
                bool matches = d.Care.Matches(pct);
                d.Verdict = Verdict.LimitHolding;
                d.Tone = (matches || hasCare) ? Tone.Info : Tone.Warn;
                d.Glyph = "\uEA18";
                d.Headline = "Plugged in, not charging at " + pct + "%: probably a charge limit";
                // Only the first installed care app is named. The closing sentence depends on
                // whether the level matches a typical limit.
                d.Summary = (hasCare ? snap.CareApps[0] + " is installed, and its " : "A ") + "battery-care setting (" + d.Care.Setting + ") most likely stops charging here on purpose, to make the battery last longer. Nothing is broken" + (matches ? ": " + pct + "% is a typical limit." : ". If you never turned on such a limit, follow the steps below.");
                d.Primary = Fix.ChargeLimitGuide; d.PrimaryText = "How charge limits work";
                d.Secondary = Fix.BatterySettings; d.SecondaryText = "Battery settings";
            } else {
                // Below 40% on AC with no charging: a limit is judged unlikely, so this is the
                // hard failure case.
                d.Verdict = Verdict.NotCharging;
                d.Tone = Tone.Bad;
                d.Glyph = "\uE7BA";
                d.Headline = "Plugged in, not charging at " + pct + "%";
                d.Summary = "The charger is detected but the battery doesn't take any charge. Charge limits rarely stop this low, so check the charger, the battery driver and the battery itself with the steps below.";
                d.Primary = Fix.Charger; d.PrimaryText = "Find a charger that fits";
                d.Secondary = Fix.Battery; d.SecondaryText = "Find a battery";
            }

            // A driver error lowers a Good or Info verdict to Warn and appends a note, but never
            // changes a verdict that is already Bad.
            if (deviceProblem && d.Tone != Tone.Bad) {
                d.Tone = Tone.Warn;
                d.Summary += " Also, a battery or charger device reports a driver problem (see below).";
            }

            // Checks must be built before steps. Both read d.Verdict, and the checks list also
            // reads d.Stats and d.Care.
            BuildChecks(d, snap, cur);
            BuildSteps(d, snap, cur, model);
            return d;
        }

        // ---- measurements ---------------------------------------------------------

        static LogStats Measure(IList<PowerSample> log, List<LogEvent> events) {
            // An empty log yields all-zero stats and no events.
            var st = new LogStats();
            if (log.Count == 0) return st;
            // Assumes samples are in time order. The span is simply the newest time minus the
            // oldest.
            st.Watched = log[log.Count - 1].Time - log[0].Time;

            PowerSample prev = null;
            // Paired with the next reconnect to measure how long the charger was away. It is reset
            // after each reconnect, so one unplug pairs with one reconnect.
            DateTime? unplugged = null;   // when AC was last lost (to catch quick re-plugs)
            DateTime? drainStart = null;
            for (int i = 0; i < log.Count; i++) {
                PowerSample s = log[i];
                // An AC change counts only when both samples know the AC state. A sample with
                // unknown AC neither counts as a change nor clears the pending unplug time.
                if (prev != null && s.AcKnown && prev.AcKnown && s.OnAc != prev.OnAc) {
                    if (!s.OnAc) { st.Unplugs++; unplugged = s.Time; events.Add(new LogEvent(s.Time, Tone.Warn, "Charger disconnected" + (s.Percent >= 0 ? " at " + s.Percent + "%" : ""))); }
                    else {
                        string txt = "Charger connected";
                        if (unplugged != null) {
                            TimeSpan gap = s.Time - unplugged.Value;
                            // A reconnect within 30 s is a short drop. A 4.4 s gap prints "4 s",
                            // and a 0.3 s gap rounds to 0 but Math.Max shows "1 s".
                            if (gap.TotalSeconds <= 30) { st.ShortDrops++; txt = "Charger back after " + Math.Max(1, (int)Math.Round(gap.TotalSeconds)) + " s (short drop)"; }
                            else txt = "Charger connected again after " + Fmt.Duration(gap);
                        }
                        // The gap is tested again for the tone: Bad for a short drop, Good for a
                        // longer gap or for a connect with no earlier unplug in the log.
                        events.Add(new LogEvent(s.Time, unplugged != null && (s.Time - unplugged.Value).TotalSeconds <= 30 ? Tone.Bad : Tone.Good, txt));
                        unplugged = null;
                    }
                }
                else if (prev != null && s.OnAc && prev.OnAc && s.HasBattery && prev.Charging != s.Charging) {
                    // Flips at 95% or above are left out of the count, because a full battery
                    // normally stops and restarts. They still appear in the event log.
                    if (s.Percent < 95) st.ChargeFlaps++;
                    events.Add(new LogEvent(s.Time, s.Charging ? Tone.Good : Tone.Neutral, (s.Charging ? "Charging started" : "Charging stopped") + (s.Percent >= 0 ? " at " + s.Percent + "%" : "")));
                }
                // Only the first sample of each unbroken draining run adds an event. RateW is
                // negative while draining, so it is negated to show a positive wattage.
                if (s.DrainOnAc) { if (drainStart == null) { drainStart = s.Time; events.Add(new LogEvent(s.Time, Tone.Bad, "Draining while plugged in" + (s.RateW != null ? " (" + Fmt.Watts(-s.RateW.Value) + ")" : ""))); } }
                else drainStart = null;
                prev = s;
            }

            // "Plugged in, but draining", right now (two or more reads in a row, OR a level that
            // has clearly fallen since plugging in, at least 90 s ago).
            PowerSample last = log[log.Count - 1];
            // Two consecutive draining reads at the end of the log count as draining right now.
            int n = log.Count;
            bool twoReadsDrain = n >= 2 && log[n - 1].DrainOnAc && log[n - 2].DrainOnAc;
            // Walks back from the newest sample while the previous one is on AC with a known
            // state, to find where the current plugged-in stretch began. For example, with 10
            // samples where 6 to 9 are on AC, onAcStart ends at 6.
            int onAcStart = n - 1;
            while (onAcStart > 0 && log[onAcStart - 1].OnAc && log[onAcStart - 1].AcKnown) onAcStart--;
            if (last.OnAc) {
                st.PluggedStretch = last.Time - log[onAcStart].Time;
                // Clamped at zero so a rising level never gives a negative drop. For example, 64%
                // at plug-in and 61% now gives 3.
                if (log[onAcStart].Percent >= 0 && last.Percent >= 0) st.PercentDropOnAc = Math.Max(0, log[onAcStart].Percent - last.Percent);
            }
            bool levelFell = last.OnAc && st.PercentDropOnAc >= 2 && !last.Charging;
            // For example, a 3-point drop while not charging over a 120 s plugged stretch marks
            // draining even without two draining reads in a row. The same drop after only 60 s
            // does not.
            st.DrainOnAc = twoReadsDrain || (levelFell && st.PluggedStretch.TotalSeconds >= 90);
            // Averages draining rates only inside the current plugged-in stretch, as positive
            // watts. Samples without a rate are left out, and DrainW stays null if none remain.
            List<double> drains = log.Skip(onAcStart)
                .Where(s => s.DrainOnAc && s.RateW.HasValue).Select(s => -s.RateW.Value).ToList();
            if (drains.Count > 0) st.DrainW = drains.Average();

            // Average charging rate over the last half minute (the freshest numbers).
            DateTime recent = last.Time.AddSeconds(-30);
            // The window is measured from the newest sample's time, not the clock. Only positive
            // rates while charging on AC are counted.
            List<double> ch = log.Where(s => s.Time >= recent && s.OnAc && s.Charging && s.RateW.HasValue && s.RateW.Value > 0).Select(s => s.RateW.Value).ToList();
            if (ch.Count > 0) st.ChargeW = ch.Average();

            // Is the level steady? (last minute)
            DateTime minute = last.Time.AddSeconds(-60);
            List<int> lv = log.Where(s => s.Time >= minute && s.Percent >= 0).Select(s => s.Percent).ToList();
            // Steady needs at least 60 s of watching and a level spread of at most 1 point over
            // the last minute, ignoring unknown levels. For example, readings of 72, 73 and 72 are
            // steady.
            st.Steady = st.Watched.TotalSeconds >= 60 && lv.Count > 0 && lv.Max() - lv.Min() <= 1;
            return st;
        }

        // ---- the facts list that appears under the verdict ------------------------

        static void BuildChecks(Diagnosis d, Snapshot snap, PowerSample cur) {
            LogStats st = d.Stats;
            // Under 10 s of watching the text says "a few seconds" instead of a formatted
            // duration.
            string watched = st.Watched.TotalSeconds >= 10 ? Fmt.Duration(st.Watched) : "a few seconds";

            // Charger
            if (!cur.AcKnown) d.Checks.Add(new Finding(Tone.Neutral, "Charger", "Windows doesn't report whether a charger is connected.") { Value = "Unknown", Glyph = "\uE83E" });
            else if (cur.OnAc) d.Checks.Add(new Finding(Tone.Good, "Charger", "Windows sees the charger as connected.") { Value = "Connected" });
            else d.Checks.Add(new Finding(Tone.Neutral, "Charger", "Running on battery. Plug in the charger to test it.") { Value = "Not connected", Glyph = "\uE83E" });

            // Battery
            if (cur.HasBattery) {
                Finding bf;
                // Order of priority: draining on AC, then charging, then idle on AC, then
                // discharging on battery. Idle on AC is Info when at least 95% or under a likely
                // limit, and Warn otherwise.
                if (cur.OnAc && cur.DrainOnAc) bf = new Finding(Tone.Bad, "Battery", "Discharging although the charger is connected: the charger delivers less power than the laptop uses.") { Value = "Draining on charger" };
                else if (cur.Charging) bf = new Finding(Tone.Good, "Battery", "Taking charge from the charger.") { Value = "Charging" };
                else if (cur.OnAc) bf = new Finding(cur.Percent >= 95 || d.Verdict == Verdict.LimitHolding ? Tone.Info : Tone.Warn, "Battery", cur.Percent >= 95 ? "Full, so the laptop runs from the charger." : "The charger powers the laptop but the battery is not charging.") { Value = "Not charging" };
                else bf = new Finding(Tone.Neutral, "Battery", "Powering the laptop.") { Value = "Discharging" };
                // The level and battery-saver chips are added to whichever finding was chosen. An
                // unknown level adds no chip.
                if (cur.Percent >= 0) bf.Chip(cur.Percent + "%");
                if (cur.BatterySaver) bf.Chip("Battery saver on", Tone.Info);
                d.Checks.Add(bf);
            }

            // Charge / discharge power
            if (cur.HasBattery) {
                // Rates from -0.2 to 0.2 W inclusive fall through to the "0 W" row further down.
                if (cur.RateW == null) d.Checks.Add(new Finding(Tone.Neutral, "Charging power", "This battery doesn't report its charge rate to Windows. The level in the log still shows whether it charges.") { Value = "Not reported" });
                else if (cur.RateW.Value > 0.2) {
                    // Unlike Run's slow test, this one ignores the 30-second average. So this row
                    // can show Warn while the verdict is "Charging normally".
                    bool slow = cur.RateW.Value < SlowChargeW && cur.Percent >= 0 && cur.Percent < 80;
                    d.Checks.Add(new Finding(slow ? Tone.Warn : Tone.Good, "Charging power", slow ? "Slow for a laptop below 80%. Typical: 20–60 W. Charging also slows down above 80% and when the battery is warm." : "Power going into the battery. It drops near 100% and under heavy load; that is normal.") { Value = "+" + Fmt.Watts(cur.RateW.Value) });
                } else if (cur.RateW.Value < -0.2) {
                    // A negative rate is shown as a minus sign with its magnitude. It is Bad only
                    // when it happens on AC.
                    d.Checks.Add(new Finding(cur.OnAc ? Tone.Bad : Tone.Neutral, "Power from the battery", cur.OnAc ? "The laptop uses more than the charger supplies; the difference comes from the battery." : "What the laptop draws from the battery right now.") { Value = "−" + Fmt.Watts(-cur.RateW.Value) });
                } else d.Checks.Add(new Finding(Tone.Neutral, "Charging power", "No power goes into or out of the battery.") { Value = "0 W" });
            }

            // Connection stability (live observation)
            Finding cf;
            // Order of priority: any short drop, then two or more flips, otherwise stable. A
            // single flip with no drops still reads "Stable".
            if (st.ShortDrops > 0) cf = new Finding(Tone.Bad, "Connection stability", "The charger dropped out briefly " + Fmt.Plural(st.ShortDrops, "time", "times") + " in " + watched + ". Gently wiggle the plug while watching the log: if it drops when you move it, the cable, plug or port is worn.") { Value = Fmt.Plural(st.ShortDrops, "drop", "drops") };
            else if (st.ChargeFlaps >= 2) cf = new Finding(Tone.Warn, "Connection stability", "Charging switched on and off " + Fmt.Plural(st.ChargeFlaps, "time", "times") + " while plugged in. A weak contact or an overheating charger can do this.") { Value = Fmt.Plural(st.ChargeFlaps, "switch", "switches") };
            else cf = new Finding(Tone.Good, "Connection stability", "No drop-outs in " + watched + " of watching. Wiggle the plug gently now to test it; drops show up in the log.") { Value = "Stable" };
            // Unplugs that were not short drops are ordinary unplugs. For example, 3 unplugs with
            // 1 short drop adds "Unplugged 2 times".
            if (st.Unplugs > st.ShortDrops) cf.Chip("Unplugged " + Fmt.Plural(st.Unplugs - st.ShortDrops, "time", "times"));
            d.Checks.Add(cf);

            // Charge limit
            Finding lf = new Finding(d.Verdict == Verdict.LimitHolding ? Tone.Info : Tone.Neutral, "Charge limit (" + d.Care.Setting + ")", d.Care.Where) {
                Value = d.Verdict == Verdict.LimitHolding ? "Probably on" : (snap.CareApps.Count > 0 ? "App found" : "Not seen")
            };
            // Each installed care app gets its own chip, in snapshot order.
            foreach (string app in snap.CareApps) lf.Chip(app, Tone.Info);
            if (snap.CareApps.Count == 0) lf.Chip("No battery-care app found");
            d.Checks.Add(lf);

            // Battery health
            BatteryFacts b = snap.Battery;
            // Wear is the fraction of design capacity lost. At 0.4 or more it is Bad and adds a
            // battery link, from 0.2 it is Warn, and below that Good. For example, w = 0.25 gives
            // Warn with a value of 0.75 of new, formatted by Fmt.Percent.
            if (b.Wear != null) {
                double w = b.Wear.Value;
                Finding bh = new Finding(w >= 0.4 ? Tone.Bad : (w >= 0.2 ? Tone.Warn : Tone.Good), "Battery health", w >= 0.4 ? "Heavily worn: it holds much less than when new and may stop charging, jump in percentage or shut down early." : (w >= 0.2 ? "Some wear, normal for an older battery. It doesn't stop charging by itself." : "Good: wear doesn't explain a charging problem.")) { Value = Fmt.Percent(1 - w, 0) + " of new" };
                bh.Chip(Fmt.WattHours(b.FullWh.Value) + " of " + Fmt.WattHours(b.DesignWh.Value));
                // The cycle chip appears only when the battery reports a cycle count.
                if (b.Cycles != null) bh.Chip(Fmt.Plural(b.Cycles.Value, "cycle", "cycles"));
                if (w >= 0.4) bh.Action("Find a battery", Fix.Battery);
                d.Checks.Add(bh);
            } else if (cur.HasBattery) d.Checks.Add(new Finding(Tone.Neutral, "Battery health", "This battery doesn't report its capacity to Windows.") { Value = "Not reported" });

            // Drivers
            List<DeviceFact> bad = snap.Devices.Where(x => x.ErrorCode != 0 && x.Kind != "other").ToList();
            bool haveBattery = snap.Devices.Any(x => x.Kind == "battery");
            Finding di;
            // Order of priority: a device error, then a laptop with no battery device, then an
            // empty device list, otherwise OK.
            if (bad.Count > 0) di = new Finding(Tone.Bad, "Battery and charger drivers", bad[0].Name + ": " + DeviceFact.ErrorText(bad[0].ErrorCode)) { Value = "Problem" };
            else if (!haveBattery && snap.Machine != null && snap.Machine.IsLaptop) di = new Finding(Tone.Bad, "Battery and charger drivers", "The ACPI battery device is missing from Device Manager. Windows can't talk to the battery.") { Value = "Battery missing" };
            else if (snap.Devices.Count == 0) di = new Finding(Tone.Neutral, "Battery and charger drivers", "No battery devices are listed.") { Value = "None" };
            else di = new Finding(Tone.Good, "Battery and charger drivers", "All battery and charger devices work.") { Value = "OK" };
            // One chip per non-"other" device, green with no error and red with one.
            foreach (DeviceFact x in snap.Devices.Where(x => x.Kind != "other")) di.Chip(ShortKind(x), x.ErrorCode == 0 ? Tone.Good : Tone.Bad);
            d.Checks.Add(di);

            // Power plan / battery saver
            string plan = snap.PowerPlan ?? "Unknown";
            Finding pf = new Finding(Tone.Neutral, "Power plan and battery saver", "Power plans and battery saver change speed and screen settings; they don't stop charging. A maker's own power mode can include a charge limit.") { Value = plan, PlainValue = true };
            // The battery-saver chip is always added, on or off, so this row always carries one
            // chip.
            pf.Chip(cur.BatterySaver ? "Battery saver on" : "Battery saver off", cur.BatterySaver ? Tone.Info : Tone.Neutral);
            pf.Action("Power settings", Fix.PowerSettings);
            d.Checks.Add(pf);
        }

        /// <summary>
        /// Maps the device kind strings to short chip labels. Any kind not listed becomes "Device".
        /// </summary>
        static string ShortKind(DeviceFact x) {
            switch (x.Kind) {
                case "battery": return "Battery";
                case "adapter": return "AC adapter";
                case "ucsi": return "USB-C charging";
                case "composite": return "Battery driver";
                default: return "Device";
            }
        }

        // ---- the ranked fix steps -------------------------------------------------

        static void BuildSteps(Diagnosis d, Snapshot snap, PowerSample cur, string model) {
            List<Finding> steps = d.Steps;
            // Falls back to a generic phrase when no friendly model name is known.
            string who = string.IsNullOrEmpty(model) ? "your laptop" : model;

            // Steps depend only on the verdict. NoBattery returns from Run before this runs, so of
            // the verdicts Run can produce, only Charging falls to the default case.
            switch (d.Verdict) {
                case Verdict.LimitHolding:
                    steps.Add(new Finding(Tone.Info, "Check the charge limit", d.Care.Where).Action("Battery settings", Fix.BatterySettings));
                    steps.Add(new Finding(Tone.Info, "Need 100% today?", "Turn the limit off (or pick “full capacity”) before a trip, then turn it back on. Staying at 60–80% while plugged in really does help the battery last longer."));
                    steps.Add(new Finding(Tone.Info, "No limit set anywhere?", "Shut down, unplug the charger for 30 seconds, plug it back in and start again. Then watch the log: if it still holds at the same level with no limit set, follow the not-charging guide.").Action("Not-charging guide", Fix.NotChargingGuide));
                    break;
                case Verdict.DrainingOnAc:
                    steps.Add(new Finding(Tone.Info, "Use the original charger", "Check the wattage printed on the charger (for example 65 W or 90 W). A charger with fewer watts than the original can't keep up when the laptop works hard."));
                    // The USB-C advice and cable link replace the barrel-plug advice when the
                    // snapshot reports USB-C.
                    if (snap.HasUsbC) steps.Add(new Finding(Tone.Info, "USB-C: check the charger and the cable", "Phone chargers (5–30 W) and thin cables (60 W) are not enough for many laptops. Use a USB-C PD charger with at least the original wattage and a 100 W cable, plugged into the port marked for charging.").Action("100 W USB-C cables", Fix.Cable));
                    else steps.Add(new Finding(Tone.Info, "Check the plug and cable", "Make sure the plug is pushed fully in. A bent tip or a damaged cable can limit the power the laptop gets."));
                    steps.Add(new Finding(Tone.Info, "Lighten the load for a test", "Close games and heavy apps, lower the screen brightness and watch the log: if the battery starts charging, the charger is simply too weak for full load."));
                    steps.Add(new Finding(Tone.Info, "Get a charger that fits", "Look for one with the same connector, voltage and at least the same wattage as the original for " + who + ".").Action("Find a charger", Fix.Charger));
                    break;
                case Verdict.Intermittent:
                    steps.Add(new Finding(Tone.Info, "Wiggle test", "With this window open, gently move the plug at the laptop and at the charger. A drop in the log each time you move it means a worn cable, plug or port."));
                    steps.Add(new Finding(Tone.Info, "Check the whole charger", "Look for kinks or frayed spots on the cable, a loose wall plug and a charger light that flickers. Try another wall socket and remove extension cords."));
                    if (snap.HasUsbC) steps.Add(new Finding(Tone.Info, "Try another USB-C port and cable", "Fluff in the port or a worn cable causes drop-outs. Blow the port clean and try a known-good 100 W cable.").Action("USB-C cables", Fix.Cable));
                    else steps.Add(new Finding(Tone.Info, "Check the charging port", "If the plug feels loose in the laptop, or only charges at a certain angle, the charging port may need a repair."));
                    steps.Add(new Finding(Tone.Info, "Replace the charger", "If another charger works without drop-outs, the old one is worn. Choose one made for " + who + ".").Action("Find a charger", Fix.Charger));
                    break;
                // A battery that is missing and one that won't charge share the same five steps,
                // ordered from a simple power cycle to replacing the battery.
                case Verdict.NotDetected:
                case Verdict.NotCharging:
                    steps.Add(new Finding(Tone.Info, "Power-cycle the laptop", "Shut down (not restart), unplug the charger for 30 seconds, plug it back in and start the laptop. This resets the charging controller."));
                    steps.Add(new Finding(Tone.Info, "Reinstall the battery driver", "Open Device Manager → Batteries, right-click “Microsoft ACPI-Compliant Control Method Battery” → Uninstall device, then restart. Windows puts the driver back by itself."));
                    steps.Add(new Finding(Tone.Info, "Update BIOS and chipset drivers", "Charging is controlled by the laptop's firmware. Install the maker's BIOS update and Windows' optional driver updates.").Action("Windows Update", Fix.WindowsUpdate));
                    steps.Add(new Finding(Tone.Info, "Try another charger", "If the battery charges with a different (original-spec) charger, the old charger is the problem."));
                    steps.Add(new Finding(Tone.Info, "Replace the battery", "If nothing helps, the battery has probably failed. A worn-out battery often stops taking charge or isn't detected at all.").Action("Find a battery", Fix.Battery));
                    break;
                case Verdict.SlowCharging:
                    steps.Add(new Finding(Tone.Info, "Check the charger's wattage", "It's printed on the charger. Phone and travel chargers (5–45 W) charge many laptops slowly or not at all under load."));
                    steps.Add(new Finding(Tone.Info, "Let it cool down", "Laptops charge slowly when the battery is warm. Close heavy apps and keep the vents free."));
                    steps.Add(new Finding(Tone.Info, "Use a charger that fits", "One with the original wattage for " + who + " restores full charging speed.").Action("Find a charger", Fix.Charger));
                    break;
                case Verdict.Full:
                    steps.Add(new Finding(Tone.Good, "Nothing to fix", "A full battery doesn't charge; the laptop runs from the charger. Charging starts again a few percent lower."));
                    steps.Add(new Finding(Tone.Info, "Stays plugged in a lot?", "A charge limit around 80% makes the battery last longer.").Action("How charge limits work", Fix.ChargeLimitGuide));
                    break;
                case Verdict.OnBattery:
                    steps.Add(new Finding(Tone.Info, "Plug in the charger", "Keep this window open. Within a few seconds the log shows whether the charger is detected and the battery starts charging."));
                    steps.Add(new Finding(Tone.Info, "If nothing happens", "Check the charger light, try another wall socket and push the plug fully in. If Windows still doesn't see it, the charger or its cable has probably failed.").Action("Find a charger", Fix.Charger));
                    break;
                default:
                    steps.Add(new Finding(Tone.Good, "Nothing to fix right now", "Keep the window open while you use the laptop: drop-outs, stops and draining show up in the log."));
                    steps.Add(new Finding(Tone.Info, "Stays plugged in a lot?", "A charge limit around 80% makes the battery last longer.").Action("How charge limits work", Fix.ChargeLimitGuide));
                    break;
            }
        }

        // ---- copyable report ------------------------------------------------------

        public static string Report(Snapshot snap, Diagnosis d, IList<PowerSample> log) {
            // Sections come in a fixed order: title, laptop, diagnosis, checks, steps, optional
            // live log, and a closing link.
            StringBuilder sb = new StringBuilder();
            // The title marks demo data so a shared report can't pass for a real reading.
            sb.AppendLine(AppInfo.ProductName + " " + AppInfo.Version + " report" + (snap.Demo ? " (demo data)" : ""));
            if (snap.Machine != null) sb.AppendLine("Laptop: " + snap.Machine.DisplayName);
            sb.AppendLine();
            sb.AppendLine("Diagnosis: " + d.Headline);
            sb.AppendLine(d.Summary);
            sb.AppendLine();
            sb.AppendLine("Checks:");
            // A null Value prints as empty. Chips are listed by their Key text, in brackets, only
            // when there are any.
            foreach (Finding f in d.Checks) sb.AppendLine("- " + f.Title + ": " + (f.Value ?? "") + (f.Chips.Count > 0 ? " (" + string.Join(", ", f.Chips.Select(c => c.Key).ToArray()) + ")" : ""));
            sb.AppendLine();
            sb.AppendLine("What to try:");
            int i = 1;
            // Steps are numbered from 1 in the order BuildSteps added them.
            foreach (Finding f in d.Steps) sb.AppendLine((i++).ToString(C) + ". " + f.Title + ": " + f.Detail);
            if (d.Events.Count > 0) {
                sb.AppendLine();
                sb.AppendLine("Live log (" + Fmt.Duration(d.Stats.Watched) + "):");
                // Only the last 20 events are printed, oldest first. Times show hours, minutes and
                // seconds only, without the date.
                foreach (LogEvent ev in d.Events.Skip(Math.Max(0, d.Events.Count - 20))) sb.AppendLine(ev.Time.ToString("HH:mm:ss", C) + "  " + ev.Text);
            }
            sb.AppendLine();
            sb.AppendLine("https://vendor.example/apps/charging-doctor");
            return sb.ToString();
        }
    }
}
