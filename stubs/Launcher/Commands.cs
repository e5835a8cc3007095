// The console host (stand-in for the host game's part): the typed commands a person plays with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MCM.Abstractions.Attributes;
using MCM.Abstractions.Attributes.v2;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace HostLauncher
{
    public sealed partial class Host
    {
        private List<CampaignGameStarter.PlayerLine> _talkLines;

        public const string Help = @"commands:
  status | day [n] | frame [n] | log [debug|observe] [n] | quit
  talk <hero> | say <n>
  yes | no | pick <n...> | text <value> | ok          (inquiries and notifications)
  click <Command> | esc                               (the Gauntlet screen on top)
  war <k1> <k2> | peace <k1> <k2> | capture <settlement> <clan> | ruler <kingdom> <clan>
  move <party> <x> <y> | army <leaderParty> [party...] | battle <winnerParty> <loserParty>
  gold <hero> <n> | influence <clan> <n> | relation <hero> <hero> <n>
  settings | set <Property> <value>
  save <file> | load <file>
  model healing <party> | recruit <tier> <hero> | volunteer <hero> <index> <settlement>
        volunteer-tier <buyer> <seller> | attack <party> <target> | avoid <party> <target>
        target <settlement> <party> [strength] | war <k1> <k2> | peace <k1> <k2>
        threshold <kingdom> | size <party> | same <text|null> <text|null> | lastseen <hero>";

        private T Find<T>(IEnumerable<T> all, string id) where T : TaleWorlds.ObjectSystem.MBObjectBase
            => all.FirstOrDefault(x => x.StringId == id) ?? throw new ArgumentException("no such id: " + id);
        private Kingdom K(string id) => Find(Campaign.Kingdoms, id);
        private Clan C(string id) => Find(Campaign.Clans, id);
        private Hero H(string id) => Find(Campaign.Heroes, id);
        private Settlement S(string id) => Find(Campaign.Settlements, id);
        private MobileParty P(string id) => Find(Campaign.Parties, id);
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Runs one command line; false when the person quits.</summary>
        public bool Execute(string line)
        {
            var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return true;
            try
            {
                switch (a[0])
                {
                    case "quit": return false;
                    case "help": Out.WriteLine(Help); return true;
                    case "status": Status(); return true;
                    case "day": Days(a.Length > 1 ? int.Parse(a[1]) : 1); return true;
                    case "frame": Frames(a.Length > 1 ? int.Parse(a[1]) : 1); return true;
                    case "log": Log(a); return true;
                    case "talk": if (!InputHeld()) Talk(H(a[1])); return true;
                    case "say": Say(int.Parse(a[1])); break;
                    case "yes": case "no": case "pick": case "text": case "ok": Answer(a); break;
                    case "click":
                        if (TopMovie == null || !TopMovie.Execute(a[1])) Out.WriteLine("no button " + a[1] + " on the screen");
                        break;
                    case "esc": Input.Press(InputKey.Escape); break;
                    case "war": Campaign.SetWar(WorldFile.Faction(Campaign, a[1]), WorldFile.Faction(Campaign, a[2]), true); Out.WriteLine($"war: {a[1]} - {a[2]}"); break;
                    case "peace": Campaign.SetWar(WorldFile.Faction(Campaign, a[1]), WorldFile.Faction(Campaign, a[2]), false); Out.WriteLine($"peace: {a[1]} - {a[2]}"); break;
                    case "capture": ChangeOwnerOfSettlementAction.ApplyByDefault(C(a[2]).Leader, S(a[1])); Out.WriteLine($"{S(a[1]).Name} taken by {C(a[2]).Name}"); break;
                    case "ruler": K(a[1]).RulingClan = C(a[2]); Out.WriteLine($"{K(a[1]).Name} is ruled by {C(a[2]).Name}"); break;
                    case "move": P(a[1]).Position = new Vec2(Num(a[2]), Num(a[3])); break;
                    case "army": Army(a); break;
                    case "battle": Battle(P(a[1]), P(a[2])); break;
                    case "gold": H(a[1]).Gold = int.Parse(a[2]); break;
                    case "influence": C(a[1]).Influence = Num(a[2]); break;
                    case "relation": H(a[1]).SetPersonalRelation(H(a[2]), int.Parse(a[3])); break;
                    case "settings": Settings(); return true;
                    case "set": Set(a[1], string.Join(" ", a.Skip(2))); break;
                    case "save": Save(a[1]); Out.WriteLine("saved " + a[1]); return true;
                    case "load": if (!InputHeld()) { Load(a[1]); Out.WriteLine("loaded " + a[1]); } return true;
                    case "model": Out.WriteLine(Model(a)); return true;
                    default: Out.WriteLine("unknown command; try help"); return true;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException || e is IOException)
            {
                Out.WriteLine("error: " + e.Message);
                return true;
            }
            Frames(FramesPerStep);
            return true;
        }

        private void Status()
        {
            var t = CampaignTime.Now;
            Out.WriteLine($"day {(int)Campaign.ElapsedDays} (year {t.GetYear}, {t.GetSeasonOfYear} {t.GetDayOfSeason}); player {Hero.MainHero.Name} of {Clan.PlayerClan?.Name}");
            foreach (var k in Campaign.Kingdoms)
            {
                var wars = Campaign.Kingdoms.Where(k.IsAtWarWith).Select(x => x.StringId).ToList();
                Out.WriteLine($"{k.StringId} {k.Name}: ruled by {k.RulingClan?.StringId ?? "-"}; wars: {(wars.Count == 0 ? "none" : string.Join(", ", wars))}");
                foreach (var c in k.Clans) ClanLine(c);
            }
            foreach (var c in Campaign.Clans.Where(c => c.Kingdom == null)) ClanLine(c);
            foreach (var p in Campaign.Parties.Where(p => p.Army != null && p.Army.LeaderParty == p))
                Out.WriteLine($"army of {p.StringId}: {string.Join(", ", p.Army.Parties.Select(x => x.StringId))} at {p.Position}");
            Out.WriteLine("mod data (as it would be saved):");
            foreach (var d in SavedData()) Out.WriteLine("  " + d);
        }

        private void ClanLine(Clan c)
        {
            Out.WriteLine($"  {c.StringId} {c.Name}: leader {c.Leader?.StringId ?? "-"}{(c.Leader?.IsDead == true ? " (dead)" : "")}, gold {c.Gold}, influence {c.Influence:0}, tier {c.Tier}"
                + $", members {string.Join(" ", c.Heroes.Where(h => h.IsAlive).Select(h => h.StringId + (h.IsWanderer ? "*" : "")))}");
            foreach (var s in c.Settlements)
                Out.WriteLine($"    {s.StringId} {s.Name} ({(s.IsVillage ? "village" : s.IsCastle ? "castle" : "town")}) militia {s.Militia:0}"
                    + (s.Town == null ? "" : $", prosperity {s.Town.Prosperity:0}, loyalty {s.Town.Loyalty:0}, security {s.Town.Security:0}"));
        }

        private void Log(string[] a)
        {
            string file = a.Length > 1 && a[1] == "observe" ? "council_observe.log" : "council_debug.log";
            int n = a.Length > 2 ? int.Parse(a[2]) : a.Length > 1 && int.TryParse(a[1], out int m) ? m : 20;
            string path = Path.Combine(Path.GetDirectoryName(ModAssembly.Location), file);
            if (!File.Exists(path)) { Out.WriteLine("(no " + file + " yet)"); return; }
            foreach (var l in File.ReadAllLines(path).TakeLast(n)) Out.WriteLine(l);
        }

        private void Talk(Hero hero)
        {
            Campaign.ConversationHero = hero;
            _talkLines = Starter.PlayerLines.Where(l => l.InputToken == "hero_main_options" && (l.Condition?.Invoke() ?? true))
                .OrderByDescending(l => l.Priority).ToList();
            Out.WriteLine($"talking to {hero.Name}:");
            for (int i = 0; i < _talkLines.Count; i++) Out.WriteLine($"  {i + 1}. {_talkLines[i].Text}");
            if (_talkLines.Count == 0) Out.WriteLine("  (nothing to say)");
        }

        private void Say(int n)
        {
            if (_talkLines == null || n < 1 || n > _talkLines.Count) { Out.WriteLine("no such line"); return; }
            var line = _talkLines[n - 1];
            _talkLines = null;
            line.Consequence?.Invoke();
            Campaign.ConversationHero = null;
        }

        private void Answer(string[] a)
        {
            var open = HostUi.OpenInquiry;
            switch (open)
            {
                case InquiryData d when a[0] == "yes" && d.IsAffirmativeOptionShown: HostUi.Close(); d.AffirmativeAction?.Invoke(); break;
                case InquiryData d when a[0] == "no": HostUi.Close(); d.NegativeAction?.Invoke(); break;
                case TextInquiryData t when a[0] == "text": HostUi.Close(); t.AffirmativeAction?.Invoke(string.Join(" ", a.Skip(1))); break;
                case TextInquiryData t when a[0] == "no": HostUi.Close(); t.NegativeAction?.Invoke(); break;
                case MultiSelectionInquiryData m when a[0] == "pick":
                    var picked = a.Skip(1).Select(x => m.InquiryElements[int.Parse(x) - 1]).ToList();
                    if (picked.Count < m.MinSelectableOptionCount || picked.Count > m.MaxSelectableOptionCount || picked.Any(e => !e.IsEnabled))
                    { Out.WriteLine("that choice is not allowed"); return; }
                    HostUi.Close(); m.AffirmativeAction?.Invoke(picked); break;
                case MultiSelectionInquiryData m when a[0] == "no" && m.IsExitShown: HostUi.Close(); m.NegativeAction?.Invoke(new List<InquiryElement>()); break;
                case SceneNotificationData when a[0] == "ok": HostUi.Close(); break;
                default: Out.WriteLine(open == null ? "nothing is asked" : "that answer does not fit the open " + open.GetType().Name); break;
            }
        }

        private void Army(string[] a)
        {
            var parties = a.Skip(1).Select(P).ToList();
            // The army is built directly with type Besieger, and every listed party joins it at
            // once, with none of the gathering the game's armies go through.
            var army = new Army { LeaderParty = parties[0], ArmyType = TaleWorlds.CampaignSystem.Army.ArmyTypes.Besieger };
            army.Parties.AddRange(parties);
            foreach (var p in parties) p.Army = army;
            Out.WriteLine($"army of {parties[0].Name}: {string.Join(", ", parties.Select(p => p.StringId))}");
        }

        /// <summary>The winner and its army defeat the loser's side; a battle at a settlement counts as one for it.</summary>
        private void Battle(MobileParty winner, MobileParty loser)
        {
            // No battle is fought. Each party's contribution is a tenth of its roster by integer
            // division, and each losing party keeps half its men. For example, 35 men gives a
            // contribution of 3 and leaves 17. MapEventEnded then fires, unlike the game's
            // simulated map events.
            var ev = new MapEvent
            {
                MapEventSettlement = Campaign.Settlements.Where(s => s.Position.Distance(loser.Position) <= 10f)
                    .OrderBy(s => s.Position.Distance(loser.Position)).FirstOrDefault()
            };
            foreach (var p in winner.Army?.Parties ?? new List<MobileParty> { winner })
                ev.AttackerSide.Parties.Add(new MapEventParty { Party = p.Party, ContributionToBattle = p.MemberRoster.TotalManCount / 10, ParticipatingTroopCount = p.MemberRoster.TotalManCount });
            foreach (var p in loser.Army?.Parties ?? new List<MobileParty> { loser })
            {
                ev.DefenderSide.Parties.Add(new MapEventParty { Party = p.Party, ContributionToBattle = p.MemberRoster.TotalManCount / 10, ParticipatingTroopCount = p.MemberRoster.TotalManCount });
                p.MemberRoster.TotalManCount /= 2;
            }
            Out.WriteLine($"{winner.Name} defeats {loser.Name}" + (ev.MapEventSettlement != null ? $" at {ev.MapEventSettlement.Name}" : ""));
            CampaignEvents.MapEventEnded.Invoke(ev);
        }

        private object SettingsInstance => ModAssembly.GetTypes()
            .Where(t => !t.IsAbstract && t.BaseType?.IsGenericType == true && t.BaseType.GetGenericTypeDefinition() == typeof(MCM.Abstractions.Base.Global.AttributeGlobalSettings<>))
            .Select(t => t.BaseType.BaseType.GetProperty("Instance").GetValue(null)).FirstOrDefault();

        private static string Text(string s) => new TextObject(s).ToString();

        private IEnumerable<(PropertyInfo prop, BaseSettingPropertyAttribute attr, SettingPropertyGroupAttribute group)> SettingProperties(object inst)
            => inst.GetType().GetProperties()
                .Select(p => (p, p.GetCustomAttribute<BaseSettingPropertyAttribute>(), p.GetCustomAttribute<SettingPropertyGroupAttribute>()))
                .Where(x => x.Item2 != null);

        private void Settings()
        {
            var inst = SettingsInstance;
            Out.WriteLine("== " + inst.GetType().GetProperty("DisplayName").GetValue(inst) + " ==");
            foreach (var g in SettingProperties(inst).GroupBy(x => x.group?.GroupName ?? "").OrderBy(g => g.First().group?.GroupOrder ?? 0))
            {
                Out.WriteLine("[" + Text(g.Key) + "]");
                foreach (var (prop, attr, _) in g.OrderBy(x => x.attr.Order))
                {
                    string range = attr is SettingPropertyIntegerAttribute i ? $" ({i.MinValue}-{i.MaxValue})" : "";
                    Out.WriteLine($"  {prop.Name} = {prop.GetValue(inst)}{range}   {Text(attr.DisplayName)}");
                    Out.WriteLine($"      {Text(attr.HintText)}");
                }
            }
        }

        /// <summary>Changes one setting as the panel would: a bool, an integer within its range, or a dropdown by index or label.</summary>
        private void Set(string name, string value)
        {
            var inst = SettingsInstance;
            var (prop, attr, _) = SettingProperties(inst).FirstOrDefault(x => x.prop.Name == name);
            if (prop == null) throw new ArgumentException("no setting " + name);
            switch (attr)
            {
                case SettingPropertyBoolAttribute: prop.SetValue(inst, value is "true" or "on" or "1"); break;
                case SettingPropertyIntegerAttribute i:
                    int v = int.Parse(value);
                    if (v < i.MinValue || v > i.MaxValue) throw new ArgumentException($"{name} takes {i.MinValue}-{i.MaxValue}");
                    prop.SetValue(inst, v);
                    break;
                case SettingPropertyDropdownAttribute:
                    dynamic dd = prop.GetValue(inst);
                    var values = ((System.Collections.IList)dd.Values).Cast<object>().Select(x => x.ToString()).ToList();
                    int index = int.TryParse(value, out int n) ? n : values.IndexOf(value);
                    if (index < 0 || index >= values.Count) throw new ArgumentException($"{name} takes {string.Join(" / ", values)}");
                    dd.SelectedIndex = index;
                    break;
            }
            Out.WriteLine($"{name} = {prop.GetValue(inst)}");
        }

        /// <summary>Asks one of the host's models, as the host would.</summary>
        private string Model(string[] a)
        {
            switch (a[1])
            {
                case "healing": return Explain(new DefaultPartyHealingModel().GetDailyHealingForRegulars(P(a[2]).Party, false, true));
                case "recruit": return Explain(new DefaultPartyWageModel().GetTroopRecruitmentCost(new CharacterObject { Tier = int.Parse(a[2]) }, H(a[3]), false));
                case "volunteer": return new DefaultVolunteerModel().GetDailyVolunteerProductionProbability(H(a[2]), int.Parse(a[3]), S(a[4])).ToString("0.###");
                case "volunteer-tier": return new DefaultVolunteerModel().MaximumIndexHeroCanRecruitFromHero(H(a[2]), H(a[3])).ToString();
                case "attack": return new DefaultMobilePartyAIModel().ShouldConsiderAttacking(P(a[2]), P(a[3])).ToString();
                case "avoid": return new DefaultMobilePartyAIModel().ShouldConsiderAvoiding(P(a[2]), P(a[3])).ToString();
                case "target":
                    var party = P(a[3]);
                    return new DefaultTargetScoreCalculatingModel().GetTargetScoreForFaction(S(a[2]), TaleWorlds.CampaignSystem.Army.ArmyTypes.Besieger, party,
                        a.Length > 4 ? Num(a[4]) : party.MemberRoster.TotalManCount).ToString("0.###");
                case "war": return new DefaultDiplomacyModel().GetScoreOfDeclaringWar(K(a[2]), K(a[3]), K(a[2]).RulingClan).ToString("0.##");
                case "peace": return new DefaultDiplomacyModel().GetScoreOfDeclaringPeace(K(a[2]), K(a[3])).ToString("0.##");
                case "threshold": return new DefaultDiplomacyModel().GetDecisionMakingThreshold(K(a[2])).ToString("0.##");
                case "size": return Explain(new DefaultPartySizeLimitModel().GetPartyMemberSizeLimit(P(a[2]), true));
                case "same":
                    TextObject x = a[2] == "null" ? null : new TextObject(a[2]), y = a[3] == "null" ? null : new TextObject(a[3]);
                    try { return x.HasSameValue(y).ToString(); } catch (NullReferenceException) { return "NullReferenceException"; }
                case "lastseen":
                    try { return Helpers.HeroHelper.GetLastSeenText(H(a[2])).ToString(); } catch (NullReferenceException) { return "NullReferenceException"; }
                default: throw new ArgumentException("no model " + a[1]);
            }
        }

        private static string Explain(ExplainedNumber n) => n.ResultNumber.ToString("0.##") + "  (" + string.Join("; ", n.Lines) + ")";
    }
}
