// Stand-in for the host game: mobile parties, their PartyBase and troop roster, AI behaviour and
// map events with their sides.
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public enum AiBehavior { None, Hold, BesiegeSettlement, DefendSettlement, GoToSettlement, EngageParty }
}

namespace TaleWorlds.CampaignSystem.Party
{
    public class TroopRoster
    {
        public int TotalManCount { get; set; }
    }

    public class MobilePartyAi
    {
        public float AttackInitiative { get; private set; } = 1f;
        public float AvoidInitiative { get; private set; } = 1f;
        public float InitiativeHours { get; private set; }
        /// <summary>
        /// SetInitiative only stores the three values in this stub, and nothing counts
        /// InitiativeHours down, so they stay until the next call. The game restores both
        /// initiatives to 1 once the hours pass.
        /// </summary>
        public void SetInitiative(float attackInitiative, float avoidInitiative, float hoursUntilReset)
        {
            AttackInitiative = attackInitiative; AvoidInitiative = avoidInitiative; InitiativeHours = hoursUntilReset;
        }
    }

    public class PartyBase
    {
        public MobileParty MobileParty { get; }
        public Settlement Settlement { get; }
        public PartyBase(MobileParty party) { MobileParty = party; }
        public PartyBase(Settlement settlement) { Settlement = settlement; }
        public bool IsMobile => MobileParty != null;
        /// <summary>
        /// NumberOfHealthyMembers counts every man in the roster, because this stub's roster keeps
        /// no wounded count. The game leaves wounded troops out.
        /// </summary>
        public int NumberOfHealthyMembers => MobileParty?.MemberRoster.TotalManCount ?? 0;
        public Hero LeaderHero => MobileParty?.LeaderHero;
        public Hero Owner => MobileParty?.LeaderHero ?? MobileParty?.OwnerClan?.Leader ?? Settlement?.OwnerClan?.Leader;
        public IFaction MapFaction => MobileParty?.MapFaction ?? Settlement?.MapFaction;
    }

    public class MobileParty : MBObjectBase
    {
        public enum NavigationType { None, Default, Naval, All }

        public static MBReadOnlyList<MobileParty> All => new MBReadOnlyList<MobileParty>(Campaign.Current?.Parties ?? new List<MobileParty>());

        public MobileParty() { Party = new PartyBase(this); }

        public TextObject Name { get; set; }
        public PartyBase Party { get; }
        public Hero LeaderHero { get; set; }
        public Clan OwnerClan { get; set; }
        public readonly List<Hero> Members = new List<Hero>();
        public Clan ActualClan => LeaderHero?.Clan ?? OwnerClan;
        public IFaction MapFaction => ActualClan?.MapFaction;
        public Army Army { get; set; }
        public Vec2 Position { get; set; }
        public Vec2 GetPosition2D => Position;
        public TroopRoster MemberRoster { get; } = new TroopRoster();
        public MobilePartyAi Ai { get; } = new MobilePartyAi();
        public AiBehavior DefaultBehavior { get; set; } = AiBehavior.Hold;
        public Settlement TargetSettlement { get; private set; }
        public bool IsMainParty => LeaderHero != null && LeaderHero == Hero.MainHero;
        /// <summary>
        /// IsLordParty is a settable flag that starts true for every party here. In the game it
        /// follows from the party's component.
        /// </summary>
        public bool IsLordParty { get; set; } = true;
        public bool IsCaravan { get; set; }
        public bool IsBandit { get; set; }
        public bool IsGarrison { get; set; }
        public bool IsVillager { get; set; }
        public bool IsCurrentlyAtSea { get; set; }

        /// <summary>
        /// The move orders only record the behavior and the target. navigationType and autoRepeat
        /// are ignored and the party never travels, unlike the game's AI.
        /// </summary>
        public void SetMoveBesiegeSettlement(Settlement settlement, NavigationType navigationType)
        {
            DefaultBehavior = AiBehavior.BesiegeSettlement; TargetSettlement = settlement;
        }

        public void SetMoveDefendSettlement(Settlement settlement, bool autoRepeat, NavigationType navigationType)
        {
            DefaultBehavior = AiBehavior.DefendSettlement; TargetSettlement = settlement;
        }

        public override string ToString() => Name?.ToString() ?? StringId;
    }
}

namespace TaleWorlds.CampaignSystem.MapEvents
{
    public class MapEventParty
    {
        public PartyBase Party { get; set; }
        public int ContributionToBattle { get; set; }
        public int ParticipatingTroopCount { get; set; }
    }

    public class MapEventSide
    {
        public readonly List<MapEventParty> Parties = new List<MapEventParty>();
    }

    public class MapEvent
    {
        public Settlement MapEventSettlement { get; set; }
        public MapEventSide AttackerSide { get; } = new MapEventSide();
        public MapEventSide DefenderSide { get; } = new MapEventSide();
    }
}
