// Stand-in for the host game: the *Action classes the mod calls, each changing the world as the
// host's does.
using System;
using System.Linq;
using TaleWorlds.CampaignSystem.Settlements;

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class ChangeRelationAction
    {
        public static void ApplyRelationChangeBetweenHeroes(Hero hero, Hero gainedRelationWith, int relationChange, bool showQuickNotification = true)
        {
            if (hero == null || gainedRelationWith == null || hero == gainedRelationWith) return;
            hero.SetPersonalRelation(gainedRelationWith, hero.GetRelation(gainedRelationWith) + relationChange);
        }
    }

    public static class ChangeOwnerOfSettlementAction
    {
        /// <summary>The settlement and the villages bound to it pass to the new owner's clan.</summary>
        public static void ApplyByDefault(Hero hero, Settlement settlement)
        {
            if (hero?.Clan == null || settlement == null) return;
            settlement.OwnerClan = hero.Clan;
            foreach (var v in settlement.BoundVillages.ToList()) v.Settlement.OwnerClan = hero.Clan;
        }
    }

    public static class DestroyClanAction
    {
        /// <summary>The clan leaves the campaign's clans.</summary>
        public static void Apply(Clan destroyedClan)
        {
            if (destroyedClan != null) Campaign.Current.Clans.Remove(destroyedClan);
        }
    }

    public static class ChangeClanInfluenceAction
    {
        public static void Apply(Clan clan, float amount)
        {
            if (clan != null) clan.Influence += amount;
        }
    }
}
