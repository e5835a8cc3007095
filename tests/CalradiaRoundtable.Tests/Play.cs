/*
 * Starts the mod through the console host on a world file from stubs/worlds and plays typed
 * commands against it. Each instance wipes the home folder, then copies every writable property of
 * a fresh RoundtableSettings onto the global instance, so earlier tests' changes vanish. It then
 * loads the world, lets the caller edit it, and starts the campaign. Run returns only its own
 * commands' output, and Dispose closes leftover screens and the host. Parallel runs are disabled
 * for the assembly, because the campaign and the settings instance are shared statics.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using CalradiaRoundtable.Core.Settings;
using HostLauncher;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalradiaRoundtable.Tests
{
    /// <summary>
    /// Starts the mod the way the console host does, on a world file, and plays typed commands.
    /// </summary>
    public sealed class Play : IDisposable
    {
        /// <summary>
        /// Five levels up from the test output directory, where stubs/worlds is found.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
        public static readonly string Home = Path.Combine(AppContext.BaseDirectory, "home");

        /// <summary>
        /// A module initializer runs when the assembly loads, before any test, so every HOME lookup
        /// lands in this folder.
        /// </summary>
        [ModuleInitializer]
        internal static void UseOwnHome() => Environment.SetEnvironmentVariable("HOME", Home);

        public readonly StringWriter Out = new StringWriter();
        public readonly Host Host;

        public Play(string world = "sample.xml", Action<XElement> edit = null)
        {
            // Deletes recursively, so no files from an earlier session survive.
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            var defaults = new RoundtableSettings();
            foreach (var p in typeof(RoundtableSettings).GetProperties().Where(p => p.CanWrite))
                p.SetValue(GlobalSettings<RoundtableSettings>.Instance, p.GetValue(defaults));
            Host = new Host(AppContext.BaseDirectory, Out);
            var w = WorldFile.Load(Path.Combine(Repo, "stubs", "worlds", world));
            // The edit runs on the loaded XML before the campaign starts, so elements it adds
            // become part of the world.
            edit?.Invoke(w);
            Host.StartCampaign(w);
        }

        /// <summary>Runs commands, one a line, and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            // The buffer length before the commands marks where their output begins.
            int start = Out.GetStringBuilder().Length;
            foreach (var c in commands) Host.Execute(c);
            return Out.ToString().Substring(start);
        }

        public static RoundtableSettings Settings => GlobalSettings<RoundtableSettings>.Instance;
        public Kingdom Kingdom(string id) => Campaign.Current.Kingdoms.First(k => k.StringId == id);
        public Clan Clan(string id) => Campaign.Current.Clans.First(c => c.StringId == id);
        public Hero Hero(string id) => Campaign.Current.Heroes.First(h => h.StringId == id);

        public string Log(string file = "council_debug.log")
        {
            var path = Path.Combine(AppContext.BaseDirectory, file);
            // A missing file reads as empty, so Contains checks fail and DoesNotContain checks
            // pass without an exception.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>Closes what the player left open, as leaving the campaign does, so the next one starts clean.</summary>
        public void Dispose()
        {
            // At most ten rounds: esc closes the top movie, ok answers a scene notification, and
            // no declines any other inquiry. The bound ends the loop if something keeps reopening.
            for (int i = 0; i < 10 && (Host.TopMovie != null || TaleWorlds.Library.HostUi.OpenInquiry != null); i++)
                Host.Execute(Host.TopMovie != null ? "esc" : TaleWorlds.Library.HostUi.OpenInquiry is TaleWorlds.Core.SceneNotificationData ? "ok" : "no");
            Host.Dispose();
        }
    }
}
