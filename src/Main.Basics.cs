/*
 * Runs a live charging diagnosis window: it loads a snapshot either by probing this PC in the
 * background or from built-in demo scenarios, then keeps appending power samples to a bounded log
 * on a two-second timer. Each new sample re-runs Analyzer over the snapshot and the whole log, and
 * Render refreshes the stat cards and timeline every time but refills the verdict, steps, checks,
 * devices, battery and notice cards only when the diagnosis key changes. A generation counter lets
 * each new load discard results from older probes that are still running. PowerSample and
 * BatteryFacts carry the per-tick readings and the battery details that the analysis and cards
 * read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Charging
{
    /// <summary>
    /// Charging Doctor — why won't my laptop charge?
    ///
    /// One window, one job: watch the charger and the battery live, name the problem and say what to
    /// do. Every tick is appended to a bounded in-memory log, so the diagnosis is built from how the
    /// charger and battery behave over time, not from a single reading.
    ///
    /// Facts are gathered in the background; the window is updated on the UI thread. Nothing is
    /// written, and the log lives only in this window's memory.
    /// </summary>
    internal sealed class MainWindow : AppWindow
    {
        /// <summary>
        /// Used as the timer interval. The timeline note in Render states "every 2 s" as literal
        /// text, so changing this value leaves that label out of step.
        /// </summary>
        private const int TickMs = 2000;
        /// <summary>
        /// Add trims the oldest samples beyond this count: 900 ticks × 2 s = 1800 s, which is the
        /// half hour of history the analysis sees.
        /// </summary>
        private const int MaxSamples = 900;       // ~30 min at one tick every two seconds

        // ---- state ---------------------------------------------------------
        private readonly List<PowerSample> samples = new List<PowerSample>();
        /// <summary>
        /// Picks the sample source in Tick: Demo.Sample when true, a background Probe.ReadSample
        /// when false. LoadReal and LoadDemo set it, and UpdateButtons reads it for the header
        /// labels.
        /// </summary>
        private bool demo;
        private DemoScenario scenario;
        /// <summary>
        /// Origin of the demo clock, set back in time by LoadDemo. Tick passes the seconds elapsed
        /// since it to Demo.Sample.
        /// </summary>
        private DateTime demoStart;
        /// <summary>
        /// Null until the first successful load. Tick returns early while it is null, so the timer
        /// can't add samples before Begin has run.
        /// </summary>
        private Snapshot snap;
        private Diagnosis diag;
        /// <summary>
        /// Diagnosis key from the last Render. Begin resets it to null so the first Render after a
        /// load always refills the content cards.
        /// </summary>
        private string lastKey;
        /// <summary>
        /// Set while a real probe is in flight, so a slow read is never overlapped by the next
        /// tick's read. Both the success and the error callback clear it.
        /// </summary>
        private bool tickBusy;
        /// <summary>
        /// Ensures ContentReady is called once from Render, on the first full card layout, and not
        /// again on later relayouts.
        /// </summary>
        private bool contentShown;
        /// <summary>
        /// Incremented by every load. Async callbacks compare the value they captured against it
        /// and drop their result if a newer load has started since.
        /// </summary>
        private int generation;

        // ---- cards ---------------------------------------------------------
        private readonly NoticeCard notice;
        private readonly VerdictCard verdict;
        private readonly StatCard chargerStat, batteryStat, powerStat, dropsStat;
        private readonly TimelineCard timeline;
        private readonly ItemsCard steps, checks, devices;
        private readonly KeyValueCard battery;
        private readonly CtaCard cta;
        private readonly ToolsCard tools;
        private readonly FlatButton demoButton, exitDemoButton, copyButton;
        private readonly System.Windows.Forms.Timer timer;

        /// <summary><paramref name="demoFlag"/> opens with sample data instead of scanning this PC.
        /// <paramref name="scenarioName"/> picks which sample.</summary>
        public MainWindow(bool demoFlag, string scenarioName)
            : base(MarkStyle.Charging)
        {
            demo = demoFlag;
            // The scenario is parsed even when demoFlag is false, so the Demo button and Restart
            // have a scenario to use later.
            scenario = Demo.Parse(scenarioName);
            InitialSize = new Size(1200, 860);
            MinimumWindowSize = new Size(820, 600);

            PrivacyText = "Charging Doctor reads the charger and battery state from Windows on this "
                     + "PC: plugged in or not, charge level, charging power, battery capacity and "
                     + "cycles, the battery and charger devices and the power plan. It never reads "
                     + "serial numbers, user or computer names, changes no settings and sends nothing "
                     + "anywhere. The live log stays in memory and is gone when you close the app. The "
                     + "only network use is opening lanmelio.com in your browser when you click a link.";

            AddHeaderButton("Restart log", "\uE72C", ButtonKind.Secondary,
                "Read everything again and start a new log (F5)", Restart);
            copyButton = AddHeaderButton("Copy report", "\uE8C8", ButtonKind.Secondary,
                "Copy the diagnosis as plain text", CopyReport);
            // Outside demo this opens the Weak scenario. Inside demo it advances to Demo.Next of
            // the current scenario, which is why UpdateButtons relabels it "Next example".
            demoButton = AddHeaderButton("Demo", "\uE768", ButtonKind.Secondary,
                "Show sample charging problems", () => LoadDemo(demo ? Demo.Next(scenario) : DemoScenario.Weak));
            exitDemoButton = AddHeaderButton("Exit demo", "\uE711", ButtonKind.Secondary,
                "Back to this PC", LoadReal);
            AddStandardButtons("/apps/charging-doctor");

            // ---- cards -----------------------------------------------------
            notice = new NoticeCard(T);
            verdict = new VerdictCard(T);

            chargerStat = new StatCard(T, "Charger"); chargerStat.Span = 3;
            batteryStat = new StatCard(T, "Battery"); batteryStat.Span = 3;
            powerStat = new StatCard(T, "Charging power"); powerStat.Span = 3;
            dropsStat = new StatCard(T, "Charger drop-outs"); dropsStat.Span = 3;

            timeline = new TimelineCard(T);
            steps = new ItemsCard(T, "What to try");
            checks = new ItemsCard(T, "What was checked");
            devices = new ItemsCard(T, "Battery and charger devices");
            devices.Span = 6; devices.EmptyText = "No battery or charger devices are listed.";
            battery = new KeyValueCard(T, "Battery"); battery.Span = 6; battery.AllowTwoColumns = false;
            cta = new CtaCard(T);
            tools = new ToolsCard(T, this);

            // ---- timer -----------------------------------------------------
            timer = new System.Windows.Forms.Timer();
            timer.Interval = TickMs;
            timer.Tick += (s, e) => Tick();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The initial load waits until the window is shown, so the busy or demo content is
            // drawn into a visible window.
            if (demo) { LoadDemo(scenario); return; }
            LoadReal();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopped before closing so no tick fires into a form that is being torn down.
            timer.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled at the form level so F5 restarts the log whichever control has focus.
            if (keyData == Keys.F5) { Restart(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Restart()
        {
            // Restart keeps the current mode: in demo it reloads the same scenario from a fresh
            // prefill instead of switching to this PC.
            if (demo) LoadDemo(scenario);
            else LoadReal();
        }

        // =====================================================================
        // Load
        // =====================================================================

        private void LoadReal()
        {
            // Bumping the generation and stopping the timer first makes any pending snapshot read
            // or tick probe from the earlier load discard its result.
            int gen = ++generation;
            timer.Stop();
            demo = false;
            UpdateButtons();
            SetSubtitle("Checking the charger and battery…");
            ShowBusy("Checking the charger and battery",
                     "Reading the charging state, the battery and its devices. This takes a few seconds.");

            // The snapshot is read off the UI thread. On success the log is replaced with just the
            // snapshot's first sample, so a restart always begins an empty history.
            RunAsync(Probe.ReadSnapshot,
                s =>
                {
                    if (gen != generation) return;
                    samples.Clear();
                    samples.Add(s.First);
                    Begin(s);
                },
                ex =>
                {
                    if (gen != generation) return;
                    KitProgram.LogError(ex);
                    // The error card offers a retry, which is a fresh LoadReal with its own
                    // generation, or the demo, so the window never stays stuck on the busy view.
                    var error = ShowMessage(Tone.Bad, "Could not read the charging state", ex.Message);
                    error.AddAction("Try again", ButtonKind.Primary, "\uE72C", LoadReal);
                    error.AddAction("Show demo", ButtonKind.Secondary, "\uE768", () => LoadDemo(DemoScenario.Weak));
                    Relayout();
                    ContentReady();
                });
        }

        private void LoadDemo(DemoScenario s)
        {
            // Demo loads run synchronously, but the generation still has to move so that a real
            // probe or tick still in flight is ignored when it completes.
            generation++;
            timer.Stop();
            demo = true;
            scenario = s;
            UpdateButtons();

            // Back-dated five minutes so the demo opens with a log already running.
            demoStart = DateTime.Now.AddSeconds(-Demo.PrefillSeconds);
            // Snapshot and prefill share one back-dated start, so the prefilled samples and the
            // live demo samples in Tick continue on a single timeline.
            var snapshot = Demo.Create(s, demoStart);
            samples.Clear();
            samples.AddRange(Demo.Prefill(s, demoStart));
            Begin(snapshot);
        }

        private void UpdateButtons()
        {
            Header.Relabel(demoButton, demo ? "Next example" : "Demo");
            exitDemoButton.Visible = demo;
            // Visible again on every load, because ShowNoBattery hides it when there is nothing to
            // report.
            copyButton.Visible = true;
            Header.LayoutButtons();
        }

        private void Begin(Snapshot s)
        {
            snap = s;
            lastKey = null;
            // A NoBattery verdict returns before the timer starts, so that view never ticks. Every
            // other verdict renders with first = true and starts the two-second loop.
            diag = Analyzer.Run(snap, samples);
            if (diag.Verdict == Verdict.NoBattery) { ShowNoBattery(); return; }
            Render(true);
            timer.Start();
        }

        // No battery means there's nothing to watch — say so plainly instead of an empty graph.
        private void ShowNoBattery()
        {
            var machine = snap.Machine;
            // Machine can be null; both the subtitle and the message fall back to generic text in
            // that case.
            bool vm = machine != null && machine.IsVirtualMachine;
            SetSubtitle((machine != null ? machine.DisplayName : "This PC") + " · no battery");
            // Hidden because the no-battery view has no diagnosis worth copying; UpdateButtons
            // shows it again on the next load.
            copyButton.Visible = false;
            Header.LayoutButtons();

            string text = vm
                ? "This looks like a virtual machine: it has no real battery or charger, so there is nothing to " +
                  "diagnose. Show demo opens sample laptops with typical charging problems: a charger that is too " +
                  "weak, a loose connection, a charge limit and a battery Windows can't see."
                : "Charging Doctor diagnoses laptop charging problems, and this PC has no battery. Run it on the " +
                  "laptop that won't charge, or open the demo to see how it finds a weak charger, a loose " +
                  "connection, a charge limit or a battery Windows can't see.";
            var card = ShowMessage(Tone.Info, vm ? "No battery in this virtual machine" : "No laptop battery on this PC", text);
            card.AddAction("Show demo", ButtonKind.Primary, "\uE768", () => LoadDemo(DemoScenario.Weak));
            card.AddAction("Check again", ButtonKind.Secondary, "\uE72C", LoadReal);
            Relayout();
            ContentReady();
        }

        // =====================================================================
        // Watching
        // =====================================================================

        private void Tick()
        {
            if (snap == null) return;
            if (demo)
            {
                // Elapsed seconds since the back-dated start. Right after LoadDemo this is about
                // Demo.PrefillSeconds, so new demo samples follow on from the prefill.
                double t = (DateTime.Now - demoStart).TotalSeconds;
                Add(Demo.Sample(scenario, demoStart, t));
                return;
            }
            // If the previous real read hasn't returned yet, this tick is skipped rather than
            // queued.
            if (tickBusy) return;
            tickBusy = true;
            int gen = generation;          // drop the sample if the log was restarted meanwhile
            RunAsync(() => Probe.ReadSample(DateTime.Now),
                s =>
                {
                    tickBusy = false;
                    // Checks !demo as well, so a real sample that arrives after switching to demo
                    // isn't mixed into the demo log.
                    if (gen == generation && !demo) Add(s);
                },
                ex => { tickBusy = false; KitProgram.LogError(ex); }, quiet: true);
        }

        private void Add(PowerSample s)
        {
            samples.Add(s);
            // Keeps at most MaxSamples entries, removing from the front. For example, the 901st
            // sample removes exactly one, the oldest.
            if (samples.Count > MaxSamples) samples.RemoveRange(0, samples.Count - MaxSamples);
            // The analysis runs over the whole log on every tick, so events and the verdict can
            // change as patterns emerge over time.
            diag = Analyzer.Run(snap, samples);
            Render(false);
        }

        private void Render(bool first)
        {
            // Falls back to the snapshot's first sample if the log is empty, so the stat cards
            // always have a current reading.
            PowerSample cur = samples.Count > 0 ? samples[samples.Count - 1] : snap.First;
            var machine = snap.Machine;
            string name = machine != null ? machine.DisplayName : "This laptop";

            SetSubtitle(name + (demo ? " · demo: " + Demo.Title(scenario) : " · watching live"));

            UpdateStats(cur);

            // Below 10 s of watching the note says "just started" instead of a near-zero duration.
            timeline.TitleNote = "every 2 s · " +
                (diag.Stats.Watched.TotalSeconds >= 10 ? Fmt.Duration(diag.Stats.Watched) + " so far" : "just started");
            // Captured before SetData so a change in the event count can trigger a relayout even
            // when the diagnosis key stays the same.
            int oldEvents = timeline.EventCount;
            timeline.SetData(samples, diag.Events);

            string key = diag.Key;
            // Only a key change refills the verdict, steps, checks, devices, battery, CTA and
            // notice cards. The stats and timeline update on every tick.
            bool changed = key != lastKey;
            bool hadNotice = notice.HasContent;
            if (changed)
            {
                lastKey = key;
                FillVerdict();
                FillSteps();
                FillChecks();
                FillDevices();
                FillBattery();
                FillCta();
                FillNotice();
            }

            // The notice card is in the card list only when it has content, so the whole list is
            // rebuilt whenever that flips, as well as on the first render after a load.
            if (first || hadNotice != notice.HasContent)
            {
                var list = new List<CardBase>();
                if (notice.HasContent) list.Add(notice);
                list.Add(verdict);
                list.Add(chargerStat); list.Add(batteryStat); list.Add(powerStat); list.Add(dropsStat);
                list.Add(timeline); list.Add(steps); list.Add(checks); list.Add(devices);
                list.Add(battery); list.Add(cta); list.Add(tools);
                ShowCards(first, list.ToArray());
                if (!contentShown) { contentShown = true; ContentReady(); }
            }
            else if (changed || oldEvents != timeline.EventCount)
            {
                // Same cards, new content: lay them out again.
                Relayout();
            }
        }

        private void UpdateStats(PowerSample cur)
        {
            LogStats st = diag.Stats;

            // Three charger states. Unknown AC takes precedence over OnAc, and the connected
            // duration appears only after 10 s plugged in.
            if (!cur.AcKnown)
                chargerStat.Set("Unknown", null, "Windows doesn't report it", Tone.Neutral);
            else if (cur.OnAc)
                chargerStat.Set("Connected", null,
                    st.PluggedStretch.TotalSeconds >= 10 ? "for " + Fmt.Duration(st.PluggedStretch) : "just now",
                    Tone.Good);
            else
                chargerStat.Set("Unplugged", null, "running on battery", Tone.Neutral);

            // A Percent below zero means no reading (PowerSample defaults it to -1) and is shown
            // the same as a missing battery.
            if (!cur.HasBattery || cur.Percent < 0)
            {
                batteryStat.Set("—", null, "no battery detected", Tone.Bad);
                batteryStat.Fraction = null;
            }
            else
            {
                // Order matters: draining on the charger wins over charging, and a plugged-in
                // battery that is neither draining nor charging counts as "not charging".
                string note = cur.DrainOnAc ? "draining on the charger"
                            : cur.Charging ? "charging"
                            : cur.OnAc ? "not charging"
                            : "on battery";
                // Plugged in but not charging is a warning only when the analyzer's verdict is
                // NotCharging. Otherwise, for example at a charge limit, it is informational.
                Tone tone = cur.DrainOnAc ? Tone.Bad
                          : cur.Charging ? Tone.Good
                          : cur.OnAc ? diag.Verdict == Verdict.NotCharging ? Tone.Warn : Tone.Info
                          : Tone.Neutral;
                batteryStat.Set(cur.Percent.ToString(), "%", note, tone);
                batteryStat.Fraction = cur.Percent / 100.0;
            }

            if (!cur.HasBattery)
                powerStat.Set("—", null, "no battery", Tone.Neutral);
            else if (cur.RateW == null)
                powerStat.Set("—", null, "not reported by this battery", Tone.Neutral);
            else if (cur.RateW.Value > 0.2)
                powerStat.Set("+" + Num(cur.RateW.Value), "W", "into the battery",
                              cur.RateW.Value < Analyzer.SlowChargeW && cur.Percent < 80 ? Tone.Warn : Tone.Good);
            else if (cur.RateW.Value < -0.2)
                powerStat.Set("−" + Num(-cur.RateW.Value), "W",
                              cur.OnAc ? "taken from the battery on the charger" : "taken from the battery",
                              cur.OnAc ? Tone.Bad : Tone.Neutral);
            else
                powerStat.Set("0", "W", "battery idle", Tone.Neutral);

            // Tone by drop-out count: 0 is Good, 1 is Warn, 2 or more is Bad.
            int drops = st.ShortDrops;
            dropsStat.Set(drops.ToString(), null,
                          "in " + (st.Watched.TotalSeconds >= 10 ? Fmt.Duration(st.Watched) : "a few seconds") + " of watching",
                          drops >= 2 ? Tone.Bad : drops == 1 ? Tone.Warn : Tone.Good);
        }

        private static string Num(double w)
        {
            // Invariant culture keeps the decimal point regardless of locale. For example, 65.43
            // gives "65.4" and 120.6 gives "121".
            return w >= 100 ? w.ToString("0", CultureInfo.InvariantCulture) : w.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // =====================================================================
        // Content
        // =====================================================================

        private void FillNotice()
        {
            // In demo the notice names the sample machine and scenario and offers a shortcut to
            // the next example.
            if (demo)
            {
                notice.Set(Tone.Info,
                    "Demo data — a sample " + snap.Machine.DisplayName + ": " + Demo.Title(scenario) +
                    ". “Next example” shows other charging problems; “Exit demo” checks this PC.",
                    "Next example", () => LoadDemo(Demo.Next(scenario)));
                return;
            }
            // The plug-in prompt appears only for the OnBattery verdict. Every other live verdict
            // sets a notice with no text.
            if (diag.Verdict == Verdict.OnBattery)
                notice.Set(Tone.Info,
                    "Plug in the charger and keep this window open: the live log shows within seconds whether it " +
                    "charges, stops or cuts out.", null, null);
            else
                notice.Set(Tone.Info, null, null, null);
        }

        private void FillVerdict()
        {
            // Action text is null when a fix is None, so the verdict card omits that button.
            verdict.Set(diag.Tone, diag.Glyph, VerdictLabel(diag), diag.Headline, diag.Summary,
                        diag.Primary == Fix.None ? null : diag.PrimaryText, Glyph(diag.Primary),
                        diag.Secondary == Fix.None ? null : diag.SecondaryText);
            // Copied into locals so the button actions run the fixes that belong to this
            // diagnosis, not whatever diag holds when clicked.
            var primary = diag.Primary; var secondary = diag.Secondary;
            verdict.PrimaryAction = () => Do(primary);
            verdict.SecondaryAction = () => Do(secondary);
        }

        private static string VerdictLabel(Diagnosis d)
        {
            // The label depends only on the diagnosis tone; any other tone gets the plain
            // "DIAGNOSIS".
            switch (d.Tone)
            {
                case Tone.Good: return "DIAGNOSIS · ALL GOOD";
                case Tone.Bad: return "DIAGNOSIS · PROBLEM FOUND";
                case Tone.Warn: return "DIAGNOSIS · WORTH A LOOK";
                default: return "DIAGNOSIS";
            }
        }

        private void FillSteps()
        {
            var items = new List<Item>();
            // Steps are numbered from 1 in the order the analyzer returns them.
            int n = 1;
            foreach (Finding f in diag.Steps)
            {
                var item = new Item(f.Tone, n + ". " + f.Title, f.Detail);
                n++;
                if (f.Fix != Fix.None) Attach(item, f);
                items.Add(item);
            }
            steps.SetItems(items);
        }

        private void FillChecks()
        {
            var items = new List<Item>();
            foreach (Finding f in diag.Checks)
            {
                var item = new Item(f.Tone, f.Title, f.Detail);
                item.Value = f.Value; item.PlainValue = f.PlainValue; item.Glyph = f.Glyph;
                // Each chip is added as a key/value pair from the finding.
                foreach (var c in f.Chips) item.Chip(c.Key, c.Value);
                if (f.Fix != Fix.None) Attach(item, f);
                items.Add(item);
            }
            checks.SetItems(items);
        }

        private void Attach(Item it, Finding f)
        {
            // Local copy so the item's action keeps this finding's fix.
            Fix fix = f.Fix;
            it.WithAction(f.FixText, Glyph(fix), () => Do(fix));
        }

        private void FillDevices()
        {
            var items = new List<Item>();
            foreach (DeviceFact d in snap.Devices)
            {
                // Error code 0 means working. Any other code shows as "Code n", with
                // DeviceFact.ErrorText supplying the explanation.
                var it = new Item(d.ErrorCode == 0 ? Tone.Good : Tone.Bad, d.Name, d.KindLabel + ". " + DeviceFact.ErrorText(d.ErrorCode));
                it.Value = d.ErrorCode == 0 ? "Working" : "Code " + d.ErrorCode;
                items.Add(it);
            }
            bool laptop = snap.Machine != null && snap.Machine.IsLaptop;
            // Only on machines identified as laptops. A missing battery device is inserted at the
            // top as Bad, while a missing adapter is appended as Neutral because some laptops list
            // none.
            if (laptop && !snap.Devices.Any(x => x.Kind == "battery"))
                items.Insert(0, new Item(Tone.Bad, "No ACPI battery device",
                    "Device Manager doesn't list the laptop's battery, so Windows can't read or charge it. Shut " +
                    "down, unplug for 30 s and start again; if it stays missing, the battery or its connector " +
                    "has failed."));
            if (laptop && !snap.Devices.Any(x => x.Kind == "adapter"))
                items.Add(new Item(Tone.Neutral, "No AC adapter device listed",
                    "Some laptops don't list one. That's fine as long as the charger shows as connected above."));
            devices.SetItems(items);
        }

        private void FillBattery()
        {
            BatteryFacts b = snap.Battery;
            battery.Clear();

            PowerSample cur = samples.Count > 0 ? samples[samples.Count - 1] : snap.First;
            // With neither a battery reading nor any battery counted, three fixed rows explain the
            // situation and the detail rows are skipped.
            if (!cur.HasBattery && b.Count == 0)
            {
                battery.Add("Status", "Not detected", Tone.Bad);
                battery.Add("What it means", "Windows can't read this battery");
                battery.Add("Charging", "Not possible until it is detected");
                return;
            }

            string status = BatteryFacts.StatusText(b.WindowsStatus);
            if (status != null) battery.Add("Windows reports", status);

            if (b.DesignWh != null) battery.Add("Capacity when new", Fmt.WattHours(b.DesignWh.Value));
            if (b.FullWh != null) battery.Add("Full charge now", Fmt.WattHours(b.FullWh.Value));
            if (b.Wear != null)
            {
                double wear = b.Wear.Value;
                // Health is 1 − wear. For example, wear 0.25 shows "75% of new" as Warn; 0.4 or
                // more is Bad, below 0.2 is Good.
                battery.Add("Health", Fmt.Percent(1 - wear, 0) + " of new",
                            wear >= 0.4 ? Tone.Bad : wear >= 0.2 ? Tone.Warn : Tone.Good);
            }
            if (b.Cycles != null) battery.Add("Charge cycles", b.Cycles.Value.ToString());
            if (b.Chemistry != null) battery.Add("Chemistry", b.Chemistry);
            if (b.Maker != null) battery.Add("Made by", b.Maker);
            if (b.PartName != null) battery.Add("Battery name", b.PartName);
            if (b.Count > 1) battery.Add("Batteries", b.Count.ToString());

            // Every detail is optional, so this row keeps the card from being empty when the
            // battery reports nothing.
            if (battery.Rows.Count == 0) battery.Add("Details", "Not reported by this battery");
        }

        private void FillCta()
        {
            string model = snap.Machine != null ? snap.Machine.FriendlyModel : null;
            // The heading uses the friendly model name when one is known.
            cta.Set(model != null ? "A charger or battery for your " + model : "A charger or battery for your laptop",
                    "Chargers with the right connector and wattage, and replacement batteries that fit this exact model.",
                    "Find a charger", "Find a battery");
            cta.PrimaryAction = () => Do(Fix.Charger);
            cta.SecondaryAction = () => Do(Fix.Battery);
        }

        // =====================================================================
        // Guided fixes
        // =====================================================================

        private static string Glyph(Fix f)
        {
            // Maps fix kinds to button icons. Any fix not listed here gets no icon.
            switch (f)
            {
                case Fix.Charger: case Fix.Battery: case Fix.Cable: return "\uE7BF";      // Shopping cart
                case Fix.ChargeLimitGuide: case Fix.NotChargingGuide: return "\uE897";    // Reading
                case Fix.BatterySettings: case Fix.PowerSettings: case Fix.WindowsUpdate: return "\uE713";
                default: return null;
            }
        }

        private void Do(Fix f)
        {
            // The link parameters start from the machine context, which may be built from a null
            // machine before the first snapshot arrives.
            Dictionary<string, string> ctx = SiteLinks.Machine(snap == null ? null : snap.Machine);
            switch (f)
            {
                case Fix.Charger:
                    // A USB-C connector hint is added only when the snapshot reports USB-C.
                    if (snap != null && snap.HasUsbC) SiteLinks.With(ctx, "connector", "usb-c");
                    Links.Open(this, SiteLinks.Go("charger", ctx));
                    break;
                case Fix.Battery:
                    BatteryFacts b = snap == null ? null : snap.Battery;
                    // Only part names that pass LooksLikePart contribute, and only their last word
                    // is sent.
                    if (b != null && LooksLikePart(b.PartName)) SiteLinks.With(ctx, "pn", LastWord(b.PartName));
                    // Design capacity is rounded to whole watt-hours with Math.Round, which rounds
                    // to even on ties: 56.2 gives "56".
                    if (b != null && b.DesignWh != null) SiteLinks.With(ctx, "wh", Math.Round(b.DesignWh.Value).ToString());
                    Links.Open(this, SiteLinks.Go("battery", ctx));
                    break;
                case Fix.Cable:
                    Links.Open(this, SiteLinks.Go("usb-cable", SiteLinks.P("type", "c-to-c", "watts", "100")));
                    break;
                case Fix.ChargeLimitGuide:
                    Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "charge-limit")));
                    break;
                case Fix.NotChargingGuide:
                    Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "laptop-not-charging")));
                    break;
                // The settings pages are reached through ms-settings URIs handed to OpenSettings.
                case Fix.BatterySettings: OpenSettings("ms-settings:batterysaver"); break;
                case Fix.PowerSettings: OpenSettings("ms-settings:powersleep"); break;
                case Fix.WindowsUpdate: OpenSettings("ms-settings:windowsupdate"); break;
            }
        }

        private static string LastWord(string s)
        {
            // Returns the text after the last space, or the whole trimmed string if there is none:
            // "SMP AP18C4K" gives "AP18C4K". The input must be non-null; Do calls it only after
            // LooksLikePart has passed.
            string t = s.Trim();
            int i = t.LastIndexOf(' ');
            return i < 0 ? t : t.Substring(i + 1);
        }

        // A real model number ("AP18C4K"), not the vendor prefix ("LGC" / "SDI" / "SMP").
        private static bool LooksLikePart(string s)
        {
            // The last word must be 5–20 characters, contain at least one digit and one letter,
            // and use only letters, digits or hyphens. "LGC" fails on length, "AP18C4K" passes.
            if (string.IsNullOrWhiteSpace(s)) return false;
            string w = LastWord(s);
            if (w.Length < 5 || w.Length > 20) return false;
            return w.Any(char.IsDigit) && w.Any(char.IsLetter) && w.All(c => char.IsLetterOrDigit(c) || c == '-');
        }

        private void OpenSettings(string uri)
        {
            // Only ms-settings URIs are launched; anything else returns silently.
            if (uri == null || !uri.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true };
                // The shell opens the URI. The using block disposes the returned Process handle,
                // which may be null.
                using (System.Diagnostics.Process.Start(psi)) { }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                MessageBox.Show(this, "Could not open Windows Settings.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(this, "Could not open Windows Settings.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void CopyReport()
        {
            // Nothing to copy before a snapshot and diagnosis exist.
            if (snap == null || diag == null) return;
            string text = Analyzer.Report(snap, diag, samples);
            try
            {
                Clipboard.SetText(text);
                Header.Relabel(copyButton, "Copied");
                // A one-off timer restores the label after 1.8 s and disposes itself. The
                // IsDisposed check covers the window closing in the meantime.
                var t = new System.Windows.Forms.Timer { Interval = 1800 };
                t.Tick += (s, e) => { t.Stop(); t.Dispose(); if (!IsDisposed) Header.Relabel(copyButton, "Copy report"); };
                t.Start();
            }
            catch (System.Runtime.InteropServices.ExternalException ex)
            {
                KitProgram.LogError(ex);
            }
        }
    }

    // =========================================================================
    // Sample log
    // =========================================================================

    /// <summary>One tick of the power state. Demo mode builds sequences of these on purpose.</summary>
    internal sealed class PowerSample
    {
        public DateTime Time;
        public bool AcKnown;
        public bool OnAc;
        public bool HasBattery;
        /// <summary>
        /// -1 means no charge level was read. UpdateStats treats it the same as a missing battery.
        /// </summary>
        public int Percent = -1;
        public bool Charging;
        public bool Discharging;
        public double? RateW;           // +charging into the battery, −discharging from it
        public double? RemainingWh;
        public bool BatterySaver;        // Windows' battery saver is on

        /// <summary>Plugged in and still taking power out of the battery — charger present but not
        /// feeding enough: the sag-and-drain signature.</summary>
        public bool DrainOnAc
        {
            // True if Windows reports discharging while on AC, or the rate is below −0.5 W. A rate
            // of −0.3 W with Discharging false is not counted.
            get { return OnAc && (Discharging || (RateW != null && RateW.Value < -0.5)); }
        }

        /// <summary>
        /// A shallow copy. Every field is a value or nullable type, so the clone shares no state
        /// with the original.
        /// </summary>
        public PowerSample Clone() { return (PowerSample)MemberwiseClone(); }
    }

    /// <summary>What is known about the battery: how many there are, capacity when new and now,
    /// charge cycles, chemistry, maker and name, and the status Windows reports.</summary>
    internal sealed class BatteryFacts
    {
        /// <summary>
        /// The number of batteries found. FillBattery shows a "Batteries" row only when there is
        /// more than one.
        /// </summary>
        public int Count;
        public double? DesignWh;        // designed capacity when new
        public double? FullWh;          // now, at full charge
        public int? Cycles;             // charge cycles the battery has logged
        public string Chemistry;
        public string Maker;
        public string PartName;

        /// <summary>Wear as a 0–1 fraction (0 = like new, 1 = dead), or null when the numbers aren't there.</summary>
        public double? Wear
        {
            get
            {
                // Null unless both capacities are known and the design value is above 1 Wh. The
                // result is clamped to 0–1: design 50 and full 40 gives 0.2, and full above design
                // gives 0.
                if (DesignWh == null || FullWh == null || DesignWh.Value <= 1) return null;
                return Math.Max(0, Math.Min(1, 1 - (FullWh.Value / DesignWh.Value)));
            }
        }

        /// <summary>Windows' own name for BatteryStatus; null for "unknown".</summary>
        public static string StatusText(int? code)
        {
            // Codes 1–11 map to text; any other value, and null, return null so FillBattery omits
            // the row.
            if (code == null) return null;
            switch (code.Value)
            {
                case 1: return "Discharging";
                case 2: return "On AC power";
                case 3: return "Fully charged";
                case 4: return "Low";
                case 5: return "Critical";
                case 6: return "Charging";
                case 7: return "Charging (high)";
                case 8: return "Charging (low)";
                case 9: return "Charging (critical)";
                case 10: return "Undefined";
                case 11: return "Partially charged";
                default: return null;
            }
        }

        /// <summary>
        /// The raw BatteryStatus code. FillBattery turns it into text through StatusText.
        /// </summary>
        public int? WindowsStatus;
    }
}
