// Stand-in for the host game: the Default*Model classes that the mod's Harmony patches target,
// with the parameter lists the patches read. Each gives a plain baseline computed from its
// arguments and is not inlined, so Harmony patches take on every machine.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.GameComponents
{
    internal static class Strength
    {
        internal static int Of(IFaction faction) => faction == null ? 0
            : Campaign.Current.Parties.Where(p => p.MapFaction == faction).Sum(p => p.MemberRoster.TotalManCount);
    }

    public class DefaultPartyHealingModel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExplainedNumber GetDailyHealingForRegulars(PartyBase party, bool isPrisoners, bool includeDescriptions)
            => new ExplainedNumber(5f + (party?.MobileParty?.MemberRoster.TotalManCount ?? 0) / 20f, includeDescriptions);
    }

    public class DefaultPartyWageModel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExplainedNumber GetTroopRecruitmentCost(CharacterObject troop, Hero buyerHero, bool withoutItemCost)
            => new ExplainedNumber(10f + 20f * (troop?.Tier ?? 1) + (withoutItemCost ? 0f : 25f));
    }

    public class DefaultVolunteerModel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDailyVolunteerProductionProbability(Hero hero, int index, Settlement settlement)
            => (settlement?.IsTown == true ? 0.2f : 0.1f) / (1 + index);

        /// <summary>Better relations open higher volunteer slots.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int MaximumIndexHeroCanRecruitFromHero(Hero buyerHero, Hero sellerHero, int useValueAsRelation = -101)
        {
            int relation = useValueAsRelation > -101 ? useValueAsRelation : buyerHero?.GetRelation(sellerHero) ?? 0;
            int index = relation >= 20 ? 3 : relation >= 0 ? 1 : 0;
            int top = (sellerHero?.VolunteerTypes?.Length ?? 1) - 1;
            return Math.Min(index, top);
        }
    }

    public class DefaultMobilePartyAIModel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldConsiderAttacking(MobileParty party, MobileParty targetParty)
            => party.MapFaction != null && party.MapFaction.IsAtWarWith(targetParty.MapFaction)
               && party.MemberRoster.TotalManCount > targetParty.MemberRoster.TotalManCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldConsiderAvoiding(MobileParty party, MobileParty targetParty)
            => party.MapFaction != null && party.MapFaction.IsAtWarWith(targetParty.MapFaction)
               && targetParty.MemberRoster.TotalManCount > party.MemberRoster.TotalManCount;
    }

    public class DefaultTargetScoreCalculatingModel
    {
        /// <summary>Enemy settlements only; stronger and nearer scores higher.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetTargetScoreForFaction(Settlement targetSettlement, Army.ArmyTypes missionType, MobileParty mobileParty, float ourStrength)
        {
            if (mobileParty?.MapFaction == null || !mobileParty.MapFaction.IsAtWarWith(targetSettlement?.MapFaction)) return 0f;
            return ourStrength / (1f + mobileParty.Position.Distance(targetSettlement.Position));
        }
    }

    public class DefaultDiplomacyModel
    {
        /// <summary>
        /// The score here is only the headcount gap, so a faction of 300 men declaring on one of
        /// 200 scores 100, whereas the host's diplomacy model weighs many more factors.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetScoreOfDeclaringWar(IFaction factionDeclaresWar, IFaction factionDeclaredWar, Clan evaluatingClan)
            => Strength.Of(factionDeclaresWar) - Strength.Of(factionDeclaredWar);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetScoreOfDeclaringPeace(IFaction factionDeclaresPeace, IFaction factionDeclaredPeace)
            => Strength.Of(factionDeclaredPeace) - Strength.Of(factionDeclaresPeace);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDecisionMakingThreshold(IFaction consideringFaction)
            => 100f + 10f * ((consideringFaction as Kingdom)?.Clans.Count ?? 0);
    }

    public class DefaultPartySizeLimitModel
    {
        /// <summary>
        /// Only clan tier counts here, so tier 3 gives 100 + 10 * 3 = 130, while the host's limit
        /// also adds skill, perk and other terms.
        /// </summary>
        public ExplainedNumber GetPartyMemberSizeLimit(MobileParty party, bool includeDescriptions = false)
            => CalculateMobilePartyMemberSizeLimit(party, includeDescriptions);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ExplainedNumber CalculateMobilePartyMemberSizeLimit(MobileParty party, bool includeDescriptions)
            => new ExplainedNumber(100f + 10f * (party?.ActualClan?.Tier ?? 0), includeDescriptions);
    }
}

namespace Helpers
{
    using TaleWorlds.Core;

    public static class HeroHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Settlement GetClosestSettlement(Hero hero)
        {
            if (hero.StayingInSettlement != null) return hero.StayingInSettlement;
            var party = hero.PartyBelongedTo ?? hero.PartyBelongedToAsPrisoner?.MobileParty;
            if (party == null) return hero.LastKnownClosestSettlement;
            return Campaign.Current.Settlements.OrderBy(s => s.Position.Distance(party.Position)).FirstOrDefault();
        }

        /// <summary>Where the hero was last seen; a hero in an army is seen with its leader.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TextObject GetLastSeenText(Hero hero)
        {
            var settlement = GetClosestSettlement(hero);
            if (settlement == null) return GameTexts.FindText("str_never_seen_encyclopedia_entry");
            var party = hero.PartyBelongedTo?.Party ?? hero.PartyBelongedToAsPrisoner;
            var text = GameTexts.FindText("str_last_seen_encyclopedia_entry");
            text.SetTextVariable("SETTLEMENT", settlement.Name);
            if (party?.MobileParty?.Army != null)
                text.SetTextVariable("SETTLEMENT", party.MobileParty.Army.LeaderParty.LeaderHero.Name.ToString() + ", " + settlement.Name);
            else if (party != null && hero.IsPrisoner)
                text.SetTextVariable("SETTLEMENT", party.LeaderHero.Name.ToString() + ", " + settlement.Name);
            return text;
        }
    }
}
