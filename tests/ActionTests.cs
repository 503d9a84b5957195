/*
 * Drives the main window through its buttons and checks what each one produces: the demo cycle,
 * the copied report and the guided-fix addresses, along with the helpers behind them. The tests
 * open, click and pump the window through the harness's Window class and read private fields back
 * by reflection. StandIn provides the machine data file and Browser records the addresses the
 * window opens.
 */
using System;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Charging.Tests
{
    /// <summary>The window's buttons: demo, copy report, guided fixes and the standard header buttons.</summary>
    public class ActionTests
    {
        [Fact]
        public void Demo_GoesThroughTheExamplesAndExitsToThisPc()
        {
            // The using blocks unwind in reverse, so the window is disposed before the StandIn
            // that supplies its data.
            using (new StandIn())
            using (MainWindow w = Window.Open(false, null))
            {
                Window.Click(w, "Demo");
                var seen = new System.Collections.Generic.List<string> { Window.Get<DemoScenario>(w, "scenario").ToString() };
                for (int i = 0; i < 4; i++)
                {
                    // Clicks alternate between the header and the first shown card, so both "Next
                    // example" buttons are exercised. Four clicks from Weak wrap back to Weak.
                    Window.Click(i % 2 == 0 ? (Control)w.Header : Window.Shown(w)[0], "Next example");
                    seen.Add(Window.Get<DemoScenario>(w, "scenario").ToString());
                }
                Assert.Equal(new[] { "Weak", "Loose", "Limit", "Missing", "Weak" }, seen);
                Window.Click(w, "Exit demo");
                // The switch back to this PC doesn't complete within the click, so the test pumps
                // until the demo flag clears and the sample laptop reads as charging.
                Window.Pump(() => !Window.Get<bool>(w, "demo") && Window.Diagnosis(w).Verdict == Verdict.Charging);
                Assert.Null(Window.Button(w, "Exit demo"));
            }
        }

        [Fact]
        public void CopyReport_PutsTheReportOnTheClipboardAndSaysCopied()
        {
            using (MainWindow w = Window.Open(true, "loose"))
            {
                Window.Click(w, "Copy report");
                // Carriage returns are removed so the expected text can use bare newlines.
                string text = Clipboard.GetText().Replace("\r", "");
                Assert.StartsWith("Charging Doctor 1.0 report (demo data)\nLaptop: HP Pavilion Laptop 15-eh1xxx\n\n" +
                    "Diagnosis: Charging keeps cutting out\n", text);
                Assert.Contains("\n1. Wiggle test: ", text);
                Assert.Contains("(short drop)\n", text);
                Assert.NotNull(Window.Button(w, "Copied"));
                // The label returns from "Copied" to "Copy report" after some time; the pump waits
                // for it within its 10-second limit.
                Window.Pump(() => Window.Button(w, "Copy report") != null);
            }
        }

        [Fact]
        public void GuidedFixes_OpenTheSiteWithTheMachineAndBatteryFacts()
        {
            using (var browser = new Browser())
            using (MainWindow w = Window.Open(true, "weak"))
            {
                // The machine query shared by the charger and battery addresses, with spaces
                // percent-encoded.
                const string dell = "maker=Dell%20Inc.&model=XPS%2015%209510&product=0A61";
                Window.Click(w, "Find a charger that fits");
                Assert.Equal("https://vendor.example/charger?" + dell + "&connector=usb-c", browser.Next());
                Window.Click(w, "100 W USB-C cables");
                Assert.Equal("https://vendor.example/usb-cable?type=c-to-c&watts=100", browser.Next());
                Window.Click(w, "Find a battery");
                Assert.Equal("https://vendor.example/battery?" + dell + "&pn=8FKWX&wh=86", browser.Next());
                Window.Click(w, "Website");
                Assert.Equal("https://vendor.example/apps/charging-doctor", browser.Next());
                Window.Click(w, "See all tools");
                Assert.Equal("https://vendor.example/tools", browser.Next());
            }
        }

        [Fact]
        public void PartNumbers_TakeTheLastWordWhenItMixesLettersAndDigits()
        {
            // LooksLikePart and LastWord are non-public, so they are called as statics through
            // reflection.
            Func<string, bool> looksLikePart = s => (bool)Window.Call(typeof(MainWindow), "LooksLikePart", s);
            Assert.Equal("AP18C4K", Window.Call(typeof(MainWindow), "LastWord", " SMP AP18C4K "));
            Assert.Equal("L19M4PF4", Window.Call(typeof(MainWindow), "LastWord", "L19M4PF4"));
            Assert.True(looksLikePart("SMP AP18C4K") && looksLikePart("HT03-041XL"));
            // Words of letters only, digits only, words with an underscore and blanks are all
            // rejected.
            Assert.False(looksLikePart("LGC") || looksLikePart("Lithium polymer") || looksLikePart("12345678") || looksLikePart("AB_1234") || looksLikePart(" "));
        }

        [Fact]
        public void SiteLinks_EncodeValuesAndLeaveOutBlankOnes()
        {
            // Reserved characters and the accented letter are percent-encoded as UTF-8, and the
            // whitespace-only value drops its parameter.
            Assert.Equal("https://vendor.example/guide?topic=a%20b%26c%3Dd%2F%C3%A9",
                SiteLinks.Go("guide", SiteLinks.P("topic", "a b&c=d/é", "empty", " ")));
            // A null machine adds no query at all.
            Assert.Equal("https://vendor.example/charger", SiteLinks.Go("charger", SiteLinks.Machine(null)));
        }

        [Fact]
        public void DemoOrder_NextCyclesAndParseReadsNamesAndNumbers()
        {
            Assert.Equal(DemoScenario.Loose, Demo.Next(DemoScenario.Weak));
            Assert.Equal(DemoScenario.Weak, Demo.Next(DemoScenario.Missing));
            // An undefined enum value cycles back to Weak.
            Assert.Equal(DemoScenario.Weak, Demo.Next((DemoScenario)3));
            // Parse accepts numbers, names with surrounding spaces and the alias "intermittent".
            // It falls back to Weak for an unmatched number or null.
            Assert.Equal(new[] { DemoScenario.Limit, DemoScenario.Loose, DemoScenario.Missing, DemoScenario.Loose, DemoScenario.Weak, DemoScenario.Weak },
                new[] { Demo.Parse("1"), Demo.Parse("2"), Demo.Parse(" NoBattery "), Demo.Parse("intermittent"), Demo.Parse("3"), Demo.Parse(null) });
        }
    }
}
