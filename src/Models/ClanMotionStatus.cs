/*
 * Integer codes for a clan motion's state: Pending until decided, then Approved or Rejected.
 */
using CalradiaRoundtable.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.SaveSystem;

namespace CalradiaRoundtable.Models
{
    public static class ClanMotionStatus
    {
        public const int Pending = 0;
        public const int Approved = 1;
        public const int Rejected = 2;
    }
}
