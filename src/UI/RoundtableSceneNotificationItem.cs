/*
 * Supplies the data for a scene notification that shows the kingdom's council gathered around a
 * table. It provides a fixed scene id, a title filled with the kingdom name and the current year,
 * season and day, two copies of the kingdom banner, and the seated characters. The ruler sits
 * first, followed by the leaders of up to four other clans ranked by influence, each shown in
 * battle equipment with banners removed. Failures while building banners or characters are caught
 * and yield empty arrays instead of propagating.
 */
using System;
using System.Linq;
using CalradiaRoundtable.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace CalradiaRoundtable.UI
{
    /// <summary>
    /// 「重议国是」的场景通告：使用 scn_kingdom_made 围桌场景，
    /// 由君主与影响力最高的四位家族首领入席。
    /// </summary>
    public class RoundtableSceneNotificationItem : SceneNotificationData
    {
        private readonly Kingdom _kingdom;
        private string _sceneId;
        private TextObject _titleText;
        private TextObject _affirmativeText;

        public RoundtableSceneNotificationItem(Kingdom kingdom)
        {
            _kingdom = kingdom;
            _sceneId = "scn_kingdom_made";
            // The date is read once at construction, so the title keeps that day even if the
            // notification is shown later.
            CampaignTime now = CampaignTime.Now;
            _titleText = new TextObject(Localizer.Get("scene_rt_title"), null)
                .SetTextVariable("KINGDOM", kingdom.Name)
                .SetTextVariable("YEAR", now.GetYear)
                .SetTextVariable("SEASON", GetSeasonName(now))
                .SetTextVariable("DAY", now.GetDayOfSeason);
            _affirmativeText = new TextObject(Localizer.Get("scene_rt_continue"), null);
        }

        public override string SceneID { get { return _sceneId; } }

        public override TextObject TitleText { get { return _titleText; } }

        public override TextObject AffirmativeText { get { return _affirmativeText; } }

        public override Banner[] GetBanners()
        {
            // The same banner fills both slots; any exception returns an empty array.
            try { return new Banner[] { _kingdom.Banner, _kingdom.Banner }; }
            catch { return System.Array.Empty<Banner>(); }
        }

        public override SceneNotificationCharacter[] GetSceneNotificationCharacters()
        {
            try
            {
                var chars = new System.Collections.Generic.List<SceneNotificationCharacter>();
                if (_kingdom.Leader != null)
                    chars.Add(CreateBattleCharacterWithoutBanner(_kingdom.Leader));
                // Excluding the ruling clan keeps the ruler from being seated twice, and
                // leaderless clans are skipped; a kingdom with seven clans yields the ruler plus
                // the four most influential other leaders, five characters in all.
                foreach (Clan clan in _kingdom.Clans.Where(c => c != _kingdom.RulingClan && c.Leader != null).OrderByDescending(c => c.Influence).Take(4))
                    chars.Add(CreateBattleCharacterWithoutBanner(clan.Leader));
                // Logging sits in its own try so a logging failure cannot discard the finished
                // list.
                try { RoundtableDiagnostics.Log("[圆桌会议] 围桌角色生成完毕，共 " + chars.Count + " 人（0 人即表示角色生成失败）"); } catch { }
                return chars.ToArray();
            }
            catch (Exception ex)
            {
                try { RoundtableDiagnostics.Log("[圆桌会议] 生成围桌角色失败: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                return System.Array.Empty<SceneNotificationCharacter>();
            }
        }

        /// <summary>
        /// 复制战斗装备并拿掉旗帜；改动只落在复制出来的装备上，不动原角色。
        /// </summary>
        private static SceneNotificationCharacter CreateBattleCharacterWithoutBanner(Hero hero)
        {
            Equipment eq = hero.BattleEquipment.Clone(false);
            // Slots 0 to 11 are scanned and any banner item is replaced with an empty element; a
            // slot that throws is skipped without stopping the scan.
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    EquipmentElement item = eq[i];
                    if (item.Item != null && item.Item.ItemType == ItemObject.ItemTypeEnum.Banner)
                    {
                        eq[i] = default;
                    }
                }
                catch { }
            }
            return new SceneNotificationCharacter(hero.CharacterObject, eq, default, false, 0, 0, false);
        }

        private static string GetSeasonName(CampaignTime time)
        {
            switch (time.GetSeasonOfYear)
            {
                case CampaignTime.Seasons.Spring: return Localizer.Get("season_spring");
                case CampaignTime.Seasons.Summer: return Localizer.Get("season_summer");
                case CampaignTime.Seasons.Autumn: return Localizer.Get("season_autumn");
                case CampaignTime.Seasons.Winter: return Localizer.Get("season_winter");
                // Any other season value falls back to the spring text.
                default: return Localizer.Get("season_spring");
            }
        }
    }
}
