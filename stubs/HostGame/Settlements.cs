// Stand-in for the host game: settlements (towns, castles, villages) with owner, position,
// prosperity, loyalty, security and militia.
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Settlements
{
    public abstract class SettlementComponent
    {
        public Settlement Settlement { get; internal set; }
    }

    public class Town : SettlementComponent
    {
        public bool IsCastle { get; set; }
        public bool IsTown => !IsCastle;
        public float Prosperity { get; set; }
        public float Loyalty { get; set; }
        public float Security { get; set; }
        public Clan OwnerClan => Settlement?.OwnerClan;
        public TextObject Name => Settlement?.Name;
        public IFaction MapFaction => Settlement?.MapFaction;
    }

    public class Village : SettlementComponent
    {
        public Settlement Bound { get; set; }
    }

    public class Settlement : MBObjectBase
    {
        public static MBReadOnlyList<Settlement> All => new MBReadOnlyList<Settlement>(Campaign.Current?.Settlements ?? new List<Settlement>());

        public TextObject Name { get; set; }
        public CultureObject Culture { get; set; }
        public Clan OwnerClan { get; set; }
        public IFaction MapFaction => OwnerClan?.MapFaction;
        public Vec2 Position { get; set; }
        public Vec2 GetPosition2D => Position;
        public float Militia { get; set; }

        private SettlementComponent _component;
        public SettlementComponent SettlementComponent
        {
            get => _component;
            set { _component = value; if (value != null) value.Settlement = this; }
        }
        public Town Town => _component as Town;
        public Village Village => _component as Village;
        public bool IsTown => Town != null && !Town.IsCastle;
        public bool IsCastle => Town != null && Town.IsCastle;
        public bool IsVillage => Village != null;

        public MBReadOnlyList<Village> BoundVillages => new MBReadOnlyList<Village>(
            Campaign.Current.Settlements.Where(s => s.Village?.Bound == this).Select(s => s.Village));

        /// <summary>
        /// EncyclopediaLinkWithName gives the bare name here, while the game's wraps the name in
        /// encyclopedia link markup.
        /// </summary>
        public TextObject EncyclopediaLinkWithName => Name;

        public override string ToString() => Name?.ToString() ?? StringId;
    }
}
