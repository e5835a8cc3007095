// The console host (stand-in for the host game's part): loads the module named by SubModule.xml,
// calls its sub-module in the host's order, runs the campaign's days and frames, and shows every
// message, inquiry, notification and Gauntlet screen on the console, answered by typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;
using TaleWorlds.ScreenSystem;

namespace HostLauncher
{
    /// <summary>The campaign map, the screen the mod's layers are put on.</summary>
    public class MapScreen : ScreenBase { }

    public sealed partial class Host : IDisposable
    {
        public const int FramesPerStep = 5;

        public TextWriter Out { get; }
        public string ModuleFolder { get; }
        public Assembly ModAssembly { get; }
        public MBSubModuleBase SubModule { get; }
        public CampaignGameStarter Starter { get; private set; }
        public Campaign Campaign => Campaign.Current;

        private readonly SaveableTypes _saveTypes;
        private GauntletMovie _shownMovie;

        /// <summary>Loads the module in moduleFolder as the host does, up to its main menu.</summary>
        public Host(string moduleFolder, TextWriter output)
        {
            Out = output;
            ModuleFolder = Path.GetFullPath(moduleFolder);
            var sub = XDocument.Load(Path.Combine(ModuleFolder, "SubModule.xml")).Root.Element("SubModules").Element("SubModule");
            string dll = (string)sub.Element("DLLName").Attribute("value");
            string type = (string)sub.Element("SubModuleClassType").Attribute("value");
            string name = Path.GetFileNameWithoutExtension(dll);
            ModAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(Path.Combine(ModuleFolder, dll));
            UIResourceManager.ModuleFolders.Add(ModuleFolder);
            _saveTypes = new SaveableTypes(new[] { typeof(Campaign).Assembly, ModAssembly });
            HostUi.Printed += OnMessage;
            HostUi.Opened += OnInquiry;
            // The user's personal (Documents) folder exists on the host's machine; mods keep their settings under it.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
            // The host loads each module once per process, as it starts.
            if (Loaded.TryGetValue(type, out var loaded)) { SubModule = loaded; return; }
            SubModule = (MBSubModuleBase)Activator.CreateInstance(ModAssembly.GetType(type, true));
            Loaded[type] = SubModule;
            // Only these two startup calls are made, and each only once per sub-module type. The
            // game also calls further sub-module methods, such as InitializeGameStarter, while it
            // starts a campaign.
            Call("OnSubModuleLoad");
            Call("OnBeforeInitialModuleScreenSetAsRoot");
        }

        private static readonly Dictionary<string, MBSubModuleBase> Loaded = new Dictionary<string, MBSubModuleBase>();

        public void Dispose()
        {
            HostUi.Printed -= OnMessage;
            HostUi.Opened -= OnInquiry;
            UIResourceManager.ModuleFolders.Remove(ModuleFolder);
        }

        private void Call(string method, params object[] args)
        {
            var m = typeof(MBSubModuleBase).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { m.Invoke(SubModule, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>Starts a campaign from a world: a new game, or a loaded one whose behaviors get their saved data back.</summary>
        public void StartCampaign(XElement world, XElement savedBehaviors = null)
        {
            CampaignEvents.Reset();
            HostUi.Clear();
            ScreenManager.Clear();
            _shownMovie = null;
            var campaign = WorldFile.Read(world);
            Campaign.Current = campaign;
            var game = new Game(campaign);
            Game.Current = game;
            Starter = new CampaignGameStarter();
            Call("OnGameStart", game, Starter);
            // A loaded game only skips OnNewGameCreated here. It never gets the OnGameLoaded call
            // that the game makes for loaded campaigns.
            if (savedBehaviors == null) Call("OnNewGameCreated", game, null);
            foreach (var b in Starter.CampaignBehaviors)
            {
                var saved = savedBehaviors?.Elements("Behavior").FirstOrDefault(e => (string)e.Attribute("type") == b.GetType().FullName);
                if (saved != null) b.SyncData(new SaveDataStore(_saveTypes, saved, false));
                b.RegisterEvents();
            }
            campaign.Behaviors.AddRange(Starter.CampaignBehaviors);
            ScreenManager.PushScreen(new MapScreen());
            game.GameStateManager.ActiveState = new TaleWorlds.CampaignSystem.GameState.MapState();
            Frames(FramesPerStep);
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Every frame passes a fixed 0.016 seconds to OnApplicationTick. The game passes
                // the real time since the last frame. Five such frames make one step.
                Call("OnApplicationTick", 0.016f);
                Input.EndFrame();
            }
            ShowScreen();
        }

        public bool Paused => Campaign.TimeControlMode == CampaignTimeControlMode.Stop || HostUi.OpenInquiry != null;

        /// <summary>As in the host game, an open screen or inquiry holds the input: no conversation or load starts.</summary>
        public bool InputHeld()
        {
            if (TopMovie == null && HostUi.OpenInquiry == null) return false;
            Out.WriteLine("(the input is held: answer or close the open screen first)");
            return true;
        }

        /// <summary>Runs n days; time stops while a screen or inquiry waits for the player.</summary>
        public int Days(int n)
        {
            int done = 0;
            for (; done < n; done++)
            {
                if (Paused) { Out.WriteLine("(time is paused: answer the open screen first)"); break; }
                Campaign.ElapsedDays += 1;
                Out.WriteLine($"-- day {(int)Campaign.ElapsedDays} --");
                // Only the daily tick fires here. The game also raises hourly ticks between days,
                // which this loop never does.
                CampaignEvents.DailyTickEvent.Invoke();
                Frames(FramesPerStep);
            }
            return done;
        }

        public void Save(string file)
        {
            var behaviors = new XElement("Behaviors");
            foreach (var b in Campaign.Behaviors)
            {
                var e = new XElement("Behavior", new XAttribute("type", b.GetType().FullName));
                b.SyncData(new SaveDataStore(_saveTypes, e, true));
                behaviors.Add(e);
            }
            new XDocument(new XElement("Save", WorldFile.Write(Campaign), behaviors)).Save(file);
        }

        public void Load(string file)
        {
            var root = XDocument.Load(file).Root;
            StartCampaign(root.Element("World"), root.Element("Behaviors"));
        }

        /// <summary>What the mod's behaviors would save now, shown as the host's save would keep it.</summary>
        public IEnumerable<string> SavedData()
        {
            foreach (var b in Campaign.Behaviors)
            {
                var e = new XElement("Behavior");
                b.SyncData(new SaveDataStore(_saveTypes, e, true));
                foreach (var d in e.Elements("data"))
                    yield return (string)d.Attribute("key") + " = " + Describe(d);
            }
        }

        private static string Describe(XElement e)
        {
            if ((bool?)e.Attribute("null") == true) return "null";
            if (e.Attribute("type") != null)
                return "{" + string.Join(", ", e.Elements("p").Where(p => (bool?)p.Attribute("null") != true && p.Value != "" || p.HasElements)
                    .Select(p => (string)p.Attribute("name") + "=" + Describe(p))) + "}";
            if (e.Elements("item").Any()) return "[" + string.Join(", ", e.Elements("item").Select(Describe)) + "]";
            if (e.Elements("entry").Any()) return "{" + string.Join(", ", e.Elements("entry").Select(x => Describe(x.Element("key")) + ": " + Describe(x.Element("value")))) + "}";
            return e.HasElements ? "[]" : e.Value;
        }

        private void OnMessage(string text) => Out.WriteLine("  » " + text);

        private void OnInquiry(object inquiry)
        {
            switch (inquiry)
            {
                case InquiryData d:
                    Out.WriteLine($"== {d.TitleText} ==\n{d.Text}");
                    Out.WriteLine("  " + (d.IsAffirmativeOptionShown ? $"yes: {d.AffirmativeText}   " : "") + (d.IsNegativeOptionShown ? $"no: {d.NegativeText}" : ""));
                    break;
                case TextInquiryData t:
                    Out.WriteLine($"== {t.TitleText} ==\n{t.Text}");
                    Out.WriteLine($"  text <value>: {t.AffirmativeText}   no: {t.NegativeText}");
                    break;
                case MultiSelectionInquiryData m:
                    Out.WriteLine($"== {m.TitleText} ==\n{m.DescriptionText}");
                    for (int i = 0; i < m.InquiryElements.Count; i++)
                    {
                        var el = m.InquiryElements[i];
                        Out.WriteLine($"  {i + 1}. {el.Title}{(el.IsEnabled ? "" : " (disabled)")}" + (string.IsNullOrEmpty(el.Hint) ? "" : " — " + el.Hint.Replace("\n", " / ")));
                    }
                    Out.WriteLine($"  pick <n...> ({m.MinSelectableOptionCount}-{m.MaxSelectableOptionCount}): {m.AffirmativeText}   no: {m.NegativeText}");
                    break;
                case SceneNotificationData s:
                    Out.WriteLine($"== scene {s.SceneID}: {s.TitleText} ==");
                    Out.WriteLine("  at the table: " + string.Join(", ", s.GetSceneNotificationCharacters().Select(c => c.Character?.Name?.ToString())));
                    Out.WriteLine($"  ok: {s.AffirmativeText}");
                    break;
            }
        }

        /// <summary>The Gauntlet layer on top of the top screen, if it holds a movie.</summary>
        public GauntletMovie TopMovie => ScreenManager.TopScreen?.Layers.OfType<GauntletLayer>().LastOrDefault(l => l.Movie != null)?.Movie;

        private void ShowScreen()
        {
            var movie = TopMovie;
            if (movie == null) { _shownMovie = null; return; }
            if (movie == _shownMovie && !movie.Dirty) return;
            _shownMovie = movie;
            Out.WriteLine($"== screen {movie.Name} ==");
            foreach (var line in movie.Render()) Out.WriteLine("  " + line);
        }
    }
}
