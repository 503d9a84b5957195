/*
 * Tests opening the MainWindow on this PC's StandIn data and on each demo example. For this PC
 * they check the verdict, the subtitle, the order of the cards and their layout. For each demo
 * they check its verdict, the notice card and the demo buttons.
 */
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Charging.Tests
{
    /// <summary>The start: this PC (the stand-in's sample laptop) and each demo example.</summary>
    public class StartTests
    {
        [Fact]
        public void ThisPc_ShowsTheSampleLaptopsDiagnosisLaidOutBySpan()
        {
            using (new StandIn())
            using (MainWindow w = Window.Open(false, null))
            {
                Assert.Equal(Verdict.Charging, Window.Diagnosis(w).Verdict);
                Assert.Equal("Lenovo ThinkPad X1 Carbon Gen 9 · watching live", w.Header.Subtitle);
                CardBase[] cards = Window.Shown(w);
                Assert.Equal(new[] { "VerdictCard", "StatCard", "StatCard", "StatCard", "StatCard", "TimelineCard", "ItemsCard",
                    "ItemsCard", "ItemsCard", "KeyValueCard", "CtaCard", "ToolsCard" }, cards.Select(c => c.GetType().Name));
                // Four stat cards share a row, and so do the devices and the battery cards.
                Assert.True(cards.Skip(1).Take(4).All(c => c.Top == cards[1].Top && c.Width < cards[0].Width / 4));
                Assert.True(cards[8].Top == cards[9].Top && cards[8].Width < cards[0].Width / 2);
                // The timeline card starts below the stat row and has the same width as the
                // verdict card.
                Assert.True(cards[5].Top > cards[1].Bottom && cards[5].Width == cards[0].Width);
            }
        }

        /// <summary>
        /// The names are passed exactly as written, so "LIMIT " in capitals with a trailing space
        /// is still expected to open its example.
        /// </summary>
        [Theory]
        [InlineData("weak", "DrainingOnAc")]
        [InlineData("loose", "Intermittent")]
        [InlineData("LIMIT ", "LimitHolding")]
        [InlineData("missing", "NotDetected")]
        public void Demo_OpensItsOwnVerdictWithTheNoticeAndDemoButtons(string name, string verdict)
        {
            // No StandIn is opened here, so the window must reach its verdict from the demo
            // example alone.
            using (MainWindow w = Window.Open(true, name))
            {
                // The verdict enum is compared by its name, which must match the inline string
                // exactly.
                Assert.Equal(verdict, Window.Diagnosis(w).Verdict.ToString());
                Assert.IsType<NoticeCard>(Window.Shown(w)[0]);
                Assert.NotNull(Window.Button(w, "Next example"));
                Assert.NotNull(Window.Button(w, "Exit demo"));
            }
        }
    }
}
