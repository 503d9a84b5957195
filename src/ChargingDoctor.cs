using System;
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.Charging {
// One observation turned into words, with optional chips and a suggested fix
// paired with the text of the button that applies it.
internal sealed class Finding {
    public Tone Tone;
    public string Title;
    public string Detail;
    public string Value;
    public bool PlainValue;
    public string Glyph;
    public Fix Fix;
    public string FixText;
    public List<KeyValuePair<string, Tone>> Chips;
    public Finding(Tone tone, string title, string detail) {
        Tone = tone; Title = title; Detail = detail;
        // Chips starts empty, so it can be enumerated without a null check.
        Chips = new List<KeyValuePair<string, Tone>>();
    }
    /// <summary>
    /// Returns this so chips chain onto a new finding in call order.
    /// </summary>
    public Finding Chip(string text, Tone tone) {
        Chips.Add(new KeyValuePair<string, Tone>(text, tone)); return this;
    }
    /// <summary>
    /// A chip that only states a fact carries no tone of its own.
    /// </summary>
    public Finding Chip(string text) {
        return Chip(text, Tone.Neutral);
    }
    /// <summary>
    /// A second call replaces the earlier fix and its button text.
    /// </summary>
    public Finding Action(string text, Fix fix) {
        FixText = text; Fix = fix; return this;
    }
}

// What the log-book watching session measured.
internal sealed class LogStats {
    public TimeSpan Watched;
    public int Unplugs, ShortDrops, ChargeFlaps;
    public bool DrainOnAc;
    public double? DrainW, ChargeW;
    public int PercentDropOnAc;
    public TimeSpan PluggedStretch;
    public bool Steady;
}

// Everything Charging Doctor knows, ready to paint.
internal sealed class Diagnosis {
    public Verdict Verdict;
    public Tone Tone;
    public string Headline, Summary, Glyph;
    public Fix Primary, Secondary;
    public string PrimaryText, SecondaryText;
    public List<Finding> Checks = new List<Finding>();
    public List<Finding> Steps = new List<Finding>();
    public LogStats Stats;
    public List<LogEvent> Events = new List<LogEvent>();
    public CareAdvice Care;

    // Identifies a reading well enough to tell whether anything the user can see changed.
    public string Key {
        get {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // Verdict is appended by its name, and a null Headline or Summary adds nothing.
            b.Append(Verdict).Append('|').Append(Headline).Append('|').Append(Summary);
            // Only each check's tone, value and detail count toward the key, so a change to a
            // check's title, chips or fix, or to Steps, Stats or Events, leaves it unchanged.
            foreach (Finding f in Checks) b.Append('|').Append(f.Tone).Append(f.Value).Append(f.Detail);
            return b.ToString();
        }
    }
}
}
