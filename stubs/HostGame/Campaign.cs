// Stand-in for the host game: the campaign world of TaleWorlds.CampaignSystem (kingdoms, clans,
// heroes, time, wars and relations, behaviors and events). The console host fills it from a world
// file; the *Action classes and the mod change it.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public enum CampaignTimeControlMode { Stop, UnstoppablePlay, StoppablePlay, StoppableFastForward }

    public class Campaign : GameType
    {
        public static Campaign Current { get; set; }

        public CampaignTimeControlMode TimeControlMode { get; set; } = CampaignTimeControlMode.StoppablePlay;
        public double ElapsedDays { get; set; }

        public readonly List<Kingdom> Kingdoms = new List<Kingdom>();
        public readonly List<Clan> Clans = new List<Clan>();
        public readonly List<Hero> Heroes = new List<Hero>();
        public readonly List<Settlement> Settlements = new List<Settlement>();
        public readonly List<MobileParty> Parties = new List<MobileParty>();
        public readonly HashSet<string> Wars = new HashSet<string>();
        public readonly Dictionary<string, int> Relations = new Dictionary<string, int>();
        public Hero MainHero { get; set; }
        public Hero ConversationHero { get; set; }
        public readonly List<CampaignBehaviorBase> Behaviors = new List<CampaignBehaviorBase>();

        public static string PairKey(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;

        public void SetWar(IFaction a, IFaction b, bool atWar)
        {
            if (a == null || b == null || a == b) return;
            var key = PairKey(a.StringId, b.StringId);
            if (atWar) Wars.Add(key); else Wars.Remove(key);
        }
    }

    public struct CampaignTime
    {
        public const int DaysInSeason = 21;
        public const int DaysInYear = 84;
        public const int StartYear = 1084;

        public enum Seasons { Spring, Summer, Autumn, Winter }

        private readonly double _days;
        private CampaignTime(double days) { _days = days; }

        public static CampaignTime Now => new CampaignTime(Campaign.Current?.ElapsedDays ?? 0);
        public double ToDays => _days;
        public int GetYear => StartYear + (int)(_days / DaysInYear);
        public Seasons GetSeasonOfYear => (Seasons)((int)(_days % DaysInYear) / DaysInSeason);
        public int GetDayOfSeason => (int)(_days % DaysInSeason) + 1;
    }

    public interface IFaction
    {
        TextObject Name { get; }
        string StringId { get; }
        bool IsAtWarWith(IFaction other);
        MBReadOnlyList<IFaction> FactionsAtWarWith { get; }
    }

    public class Kingdom : MBObjectBase, IFaction
    {
        public static MBReadOnlyList<Kingdom> All => new MBReadOnlyList<Kingdom>(Campaign.Current?.Kingdoms ?? new List<Kingdom>());

        public TextObject Name { get; set; }
        public Clan RulingClan { get; set; }
        public Hero Leader => RulingClan?.Leader;
        public CultureObject Culture { get; set; }
        public Banner Banner { get; } = new Banner();
        public MBReadOnlyList<Clan> Clans => new MBReadOnlyList<Clan>(Campaign.Current.Clans.Where(c => c.Kingdom == this));
        public MBReadOnlyList<Settlement> Settlements => new MBReadOnlyList<Settlement>(Campaign.Current.Settlements.Where(s => s.OwnerClan?.Kingdom == this));
        public MBReadOnlyList<Town> Fiefs => new MBReadOnlyList<Town>(Settlements.Where(s => s.Town != null).Select(s => s.Town));

        public bool IsAtWarWith(IFaction other)
        {
            if (other == null) return false;
            var mapFaction = other is Clan c && c.Kingdom != null ? c.Kingdom : other;
            return mapFaction != this && Campaign.Current.Wars.Contains(Campaign.PairKey(StringId, mapFaction.StringId));
        }

        public MBReadOnlyList<IFaction> FactionsAtWarWith => new MBReadOnlyList<IFaction>(Campaign.Current.Kingdoms.Where(IsAtWarWith));
        public MBReadOnlyList<Army> Armies => new MBReadOnlyList<Army>(Campaign.Current.Parties
            .Where(p => p.Army != null && p.Army.LeaderParty == p && p.MapFaction == this).Select(p => p.Army));

        public override string ToString() => Name?.ToString() ?? StringId;
    }

    public class Clan : MBObjectBase, IFaction
    {
        public static MBReadOnlyList<Clan> All => new MBReadOnlyList<Clan>(Campaign.Current?.Clans ?? new List<Clan>());
        public static Clan PlayerClan => Hero.MainHero?.Clan;

        /// <summary>A new clan joins the campaign's clans; the caller names it and gives it a kingdom and a leader.</summary>
        public static Clan CreateClan(string stringId)
        {
            var clan = new Clan { StringId = stringId };
            Campaign.Current.Clans.Add(clan);
            return clan;
        }

        public TextObject Name { get; set; }
        public Kingdom Kingdom { get; set; }
        public Hero Leader { get; set; }
        public float Influence { get; set; }
        public int Tier { get; set; }
        public bool IsMinorFaction { get; set; }
        public bool IsUnderMercenaryService { get; set; }
        public CultureObject Culture { get; set; }
        public Banner Banner { get; } = new Banner();
        public int Gold => Leader?.Gold ?? 0;
        public IFaction MapFaction => (IFaction)Kingdom ?? this;

        public MBReadOnlyList<Hero> Heroes => new MBReadOnlyList<Hero>(Campaign.Current.Heroes.Where(h => h.Clan == this));
        public MBReadOnlyList<Hero> AliveLords => new MBReadOnlyList<Hero>(Heroes.Where(h => h.IsAlive && !h.IsWanderer));
        public MBReadOnlyList<Hero> Companions => new MBReadOnlyList<Hero>(Heroes.Where(h => h.IsAlive && h.IsWanderer));
        public MBReadOnlyList<Settlement> Settlements => new MBReadOnlyList<Settlement>(Campaign.Current.Settlements.Where(s => s.OwnerClan == this));
        public MBReadOnlyList<Town> Fiefs => new MBReadOnlyList<Town>(Settlements.Where(s => s.Town != null).Select(s => s.Town));

        public int GetRelationWithClan(Clan other) => Leader != null && other?.Leader != null ? Leader.GetRelation(other.Leader) : 0;

        public bool IsAtWarWith(IFaction other)
        {
            if (MapFaction != this) return MapFaction.IsAtWarWith(other);
            var mapFaction = other is Clan c && c.Kingdom != null ? c.Kingdom : other;
            return mapFaction != null && mapFaction != this && Campaign.Current.Wars.Contains(Campaign.PairKey(StringId, mapFaction.StringId));
        }

        public MBReadOnlyList<IFaction> FactionsAtWarWith => MapFaction != this
            ? MapFaction.FactionsAtWarWith
            : new MBReadOnlyList<IFaction>(Campaign.Current.Kingdoms.Cast<IFaction>().Concat(Campaign.Current.Clans).Where(IsAtWarWith));

        public override string ToString() => Name?.ToString() ?? StringId;
    }

    public class CharacterObject : BasicCharacterObject
    {
        public Hero HeroObject { get; set; }
        public int Tier { get; set; }
        public override TextObject Name { get => HeroObject?.Name ?? base.Name; set => base.Name = value; }
    }

    public class Hero : MBObjectBase
    {
        public static Hero MainHero => Campaign.Current?.MainHero;
        public static Hero OneToOneConversationHero => Campaign.Current?.ConversationHero;
        public static MBReadOnlyList<Hero> AllAliveHeroes => new MBReadOnlyList<Hero>(Campaign.Current.Heroes.Where(h => h.IsAlive));

        public Hero() { CharacterObject = new CharacterObject { HeroObject = this }; }

        public TextObject Name { get; set; }
        public TextObject FirstName { get; set; }
        public Clan Clan { get; set; }
        public Hero Spouse { get; set; }
        public List<Hero> Children { get; } = new List<Hero>();
        public int Gold { get; set; }
        /// <summary>
        /// In this stub Age is simply what is set, starting at 30. In the game it is derived from
        /// the hero's birth day and the campaign clock.
        /// </summary>
        public float Age { get; set; } = 30f;
        public int Level { get; set; } = 10;
        public bool IsAlive { get; set; } = true;
        public bool IsDead => !IsAlive;
        public bool IsPrisoner { get; set; }
        public bool IsFugitive { get; set; }
        public bool IsActive => IsAlive && !IsPrisoner && !IsFugitive;
        public bool IsWanderer { get; set; }
        public bool IsKnownToPlayer { get; set; } = true;
        public CharacterObject CharacterObject { get; }
        public CharacterObject Template { get; set; }
        public CharacterObject[] VolunteerTypes { get; set; } = new CharacterObject[6];
        public Equipment BattleEquipment { get; } = new Equipment();
        public readonly Dictionary<string, int> Traits = new Dictionary<string, int>();

        public IFaction MapFaction => Clan?.MapFaction;
        public MobileParty PartyBelongedTo => Campaign.Current.Parties.FirstOrDefault(p => p.LeaderHero == this || p.Members.Contains(this));
        public PartyBase PartyBelongedToAsPrisoner { get; set; }
        public Settlement StayingInSettlement { get; set; }
        public Settlement CurrentSettlement => StayingInSettlement;
        public Settlement LastKnownClosestSettlement { get; set; }

        public void ChangeHeroGold(int amount) => Gold = Math.Max(0, Gold + amount);

        public int GetRelation(Hero other)
        {
            if (other == null || other == this) return 0;
            return Campaign.Current.Relations.TryGetValue(Campaign.PairKey(StringId, other.StringId), out int r) ? r : 0;
        }

        public void SetPersonalRelation(Hero other, int value)
            => Campaign.Current.Relations[Campaign.PairKey(StringId, other.StringId)] = Math.Max(-100, Math.Min(100, value));

        public int GetTraitLevel(TraitObject trait) => trait != null && Traits.TryGetValue(trait.StringId, out int v) ? v : 0;

        public override string ToString() => Name?.ToString() ?? StringId;
    }

    /// <summary>
    /// This stub only sums the values passed to Add. The game's ExplainedNumber also applies
    /// percentage factors and minimum and maximum limits, which are absent here.
    /// </summary>
    public struct ExplainedNumber
    {
        private float _value;
        public readonly List<string> Lines;
        public ExplainedNumber(float baseNumber = 0f, bool includeDescriptions = false, TextObject baseText = null)
        {
            _value = baseNumber;
            Lines = new List<string> { (baseText?.ToString() ?? "Base") + ": " + baseNumber.ToString("0.##") };
        }
        public float ResultNumber => _value;
        public void Add(float value, TextObject description = null, TextObject variable = null)
        {
            if (value == 0f) return;
            _value += value;
            Lines?.Add((description?.ToString() ?? "?") + ": " + (value >= 0 ? "+" : "") + value.ToString("0.##"));
        }
    }

    public class Army
    {
        public enum ArmyTypes { Besieger, Raider, Defender, Patrolling }
        public MobileParty LeaderParty { get; set; }
        public ArmyTypes ArmyType { get; set; }
        public readonly List<MobileParty> Parties = new List<MobileParty>();
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();
        public abstract void SyncData(IDataStore dataStore);
    }

    public interface IDataStore
    {
        bool IsSaving { get; }
        bool SyncData<T>(string key, ref T data);
    }

    public class MbEvent
    {
        private readonly List<(object owner, Action action)> _listeners = new List<(object, Action)>();
        public void AddNonSerializedListener(object owner, Action action) => _listeners.Add((owner, action));
        public void Invoke() { foreach (var l in _listeners.ToList()) l.action(); }
    }

    public class MbEvent<T>
    {
        private readonly List<(object owner, Action<T> action)> _listeners = new List<(object, Action<T>)>();
        public void AddNonSerializedListener(object owner, Action<T> action) => _listeners.Add((owner, action));
        public void Invoke(T arg) { foreach (var l in _listeners.ToList()) l.action(arg); }
    }

    public static class CampaignEvents
    {
        public static MbEvent DailyTickEvent { get; private set; } = new MbEvent();
        public static MbEvent<MapEvents.MapEvent> MapEventEnded { get; private set; } = new MbEvent<MapEvents.MapEvent>();

        /// <summary>A new campaign starts with no listeners, as the host's does.</summary>
        public static void Reset()
        {
            DailyTickEvent = new MbEvent();
            MapEventEnded = new MbEvent<MapEvents.MapEvent>();
        }
    }

    public class CampaignGameStarter : IGameStarter
    {
        public sealed class PlayerLine
        {
            public string Id, InputToken, OutputToken, Text;
            public Func<bool> Condition;
            public Action Consequence;
            public int Priority;
        }

        public readonly List<CampaignBehaviorBase> CampaignBehaviors = new List<CampaignBehaviorBase>();
        public readonly List<PlayerLine> PlayerLines = new List<PlayerLine>();

        public void AddBehavior(CampaignBehaviorBase behavior) => CampaignBehaviors.Add(behavior);

        public void AddPlayerLine(string id, string inputToken, string outputToken, string text,
            Func<bool> conditionDelegate, Action consequenceDelegate, int priority = 100)
            => PlayerLines.Add(new PlayerLine
            {
                Id = id, InputToken = inputToken, OutputToken = outputToken, Text = text,
                Condition = conditionDelegate, Consequence = consequenceDelegate, Priority = priority
            });
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public class MapState : TaleWorlds.Core.GameState { }
}

namespace TaleWorlds.CampaignSystem.CharacterDevelopment
{
    public class TraitObject : MBObjectBase
    {
        public TraitObject(string id) { StringId = id; }
    }

    public static class DefaultTraits
    {
        public static TraitObject Valor { get; } = new TraitObject("Valor");
        public static TraitObject Calculating { get; } = new TraitObject("Calculating");
        public static TraitObject Honor { get; } = new TraitObject("Honor");
        public static TraitObject Mercy { get; } = new TraitObject("Mercy");
        public static TraitObject Generosity { get; } = new TraitObject("Generosity");
    }
}

namespace TaleWorlds.CampaignSystem.Encounters
{
    public class PlayerEncounter
    {
        public static PlayerEncounter Current { get; set; }
        public static bool LeaveEncounter { get; set; }
    }
}

namespace TaleWorlds.ObjectSystem
{
    public class MBObjectBase
    {
        public string StringId { get; set; }
    }
}
