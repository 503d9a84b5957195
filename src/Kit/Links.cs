using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    public static class Links
    {
        /// <summary>Opens the address in the browser; where none opens, says so and shows the address.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                // Mono's shell execute never hands an address on to xdg-open, so outside Windows the
                // address goes to xdg-open directly.
                bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
                using (Process.Start(unix ? new ProcessStartInfo("xdg-open", "\"" + url + "\"")
                                          : new ProcessStartInfo(url) { UseShellExecute = true })) { }
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is System.IO.FileNotFoundException)
            {
                MessageBox.Show(owner, "Could not open your web browser. The address is:\n\n" + url + "\n\n" + ex.Message,
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    /// <summary>Addresses on the maker's site, with the facts a page needs in the query.</summary>
    public static class SiteLinks
    {
        public const string Site = "https://vendor.example";

        /// <summary>The maker, model and product code of the machine; empty for a null machine.</summary>
        public static Dictionary<string, string> Machine(MachineInfo machine)
        {
            var ctx = new Dictionary<string, string>();
            if (machine == null) return ctx;
            With(ctx, "maker", machine.Manufacturer);
            With(ctx, "model", machine.Model);
            return With(ctx, "product", machine.ProductCode);
        }

        /// <summary>Adds a value; a blank one is left out.</summary>
        public static Dictionary<string, string> With(Dictionary<string, string> ctx, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) ctx[key] = value.Trim();
            return ctx;
        }

        /// <summary>A context from key, value, key, value, …</summary>
        public static Dictionary<string, string> P(params string[] keysAndValues)
        {
            var ctx = new Dictionary<string, string>();
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2) With(ctx, keysAndValues[i], keysAndValues[i + 1]);
            return ctx;
        }

        public static string Go(string page, Dictionary<string, string> ctx)
        {
            string url = Site + "/" + page.TrimStart('/');
            if (ctx == null || ctx.Count == 0) return url;
            return url + "?" + string.Join("&", ctx.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
    }

    /// <summary>What the PC is: maker, model, form and Windows version.</summary>
    public sealed class MachineInfo
    {
        public string Manufacturer, Model, Family, ProductVersion, ProductCode;
        public bool IsLaptop, HasBattery, IsVirtualMachine;
        public string OsName, OsDisplayVersion;
        public int OsBuild;

        private static readonly string[] Placeholders =
        {
            "System Product Name", "To be filled by O.E.M.", "Default string", "System manufacturer", "Not Applicable"
        };

        /// <summary>The maker as people say it: "LENOVO" is Lenovo, "ASUSTeK COMPUTER INC." is ASUS.</summary>
        private string Maker
        {
            get
            {
                string m = Clean(Manufacturer);
                if (m == null) return null;
                if (m.StartsWith("ASUS", StringComparison.OrdinalIgnoreCase)) return "ASUS";
                if (m.StartsWith("Hewlett", StringComparison.OrdinalIgnoreCase)) return "HP";
                if (m.StartsWith("Micro-Star", StringComparison.OrdinalIgnoreCase)) return "MSI";
                string first = m.Split(' ')[0];
                // One word in capitals longer than an acronym ("LENOVO") reads better as a name.
                return first.Length > 3 && first.ToUpperInvariant() == first
                    ? first.Substring(0, 1) + first.Substring(1).ToLowerInvariant()
                    : first;
            }
        }

        /// <summary>
        /// Maker and model as people say them, "Lenovo IdeaPad 5 14ALC05" for LENOVO 82LM; null when
        /// unknown. A model that is only a type code takes the product's name from the family or version.
        /// </summary>
        public string FriendlyModel
        {
            get
            {
                string model = Clean(Model);
                string name = Clean(ProductVersion) ?? Clean(Family);
                if (name != null && name.Contains(' ') && (model == null || !model.Contains(' '))) model = name;
                if (model == null) return null;
                string maker = Maker;
                if (maker == null || model.StartsWith(maker, StringComparison.OrdinalIgnoreCase)) return model;
                return maker + " " + model;
            }
        }

        /// <summary>Never null: the friendly model, else whatever names the PC, else "This PC".</summary>
        public string DisplayName
        {
            get
            {
                string joined = string.Join(" ", new[] { Clean(Manufacturer), Clean(Model) }.Where(s => s != null));
                return FriendlyModel ?? (joined.Length > 0 ? joined : "This PC");
            }
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            return Placeholders.Any(p => string.Equals(p, s, StringComparison.OrdinalIgnoreCase)) ? null : s;
        }
    }
}
