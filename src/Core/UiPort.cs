/*
 * Holds a single registered IUiPort and forwards each static call to it, letting core code open
 * council, fief and defence interfaces without referencing UI classes. Every forwarder uses a
 * null-conditional call, so before Register runs, or after it is given null, calls do nothing and
 * return normally.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.ObjectSystem;
using CalradiaRoundtable.Models;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// Core 层与 Gauntlet UI 层的依赖反转端口。
    /// 启动期把实现 IUiPort 的 UI 处理器登记进来；
    /// Core 文件只调静态入口，不直接引用 UI 类。
    ///
    /// 未登记（例如非 GUI 测试上下文）端口为 null 时，所有方法安静降级跳过。
    /// </summary>
    public static class UiPort
    {
        /// <summary>
        /// Only one implementation is held at a time.
        /// </summary>
        private static IUiPort _port;

        /// <summary>
        /// Each call replaces the previous registration; passing null switches all forwarding off.
        /// </summary>
        public static void Register(IUiPort port) => _port = port;

        public static void ShowCouncil(Kingdom kingdom, KingdomState state)
            => _port?.ShowCouncil(kingdom, state);

        public static void RequestPrivyAgenda(Kingdom kingdom)
            => _port?.RequestPrivyAgenda(kingdom);

        public static void RequestClanMeeting(Kingdom kingdom)
            => _port?.RequestClanMeeting(kingdom);

        public static void RequestFiefGrant(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
            => _port?.RequestFiefGrant(kingdom, state, auction);

        public static void RequestFiefContest(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
            => _port?.RequestFiefContest(kingdom, state, auction);

        public static void RequestFiefBackroom(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
            => _port?.RequestFiefBackroom(kingdom, state, auction);

        public static void NotifyFiefAuction(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
            => _port?.NotifyFiefAuction(kingdom, state, auction);

        public static void EnqueueDefenseRequest(Kingdom kingdom, KingdomState state, DefenseRequest req)
            => _port?.EnqueueDefenseRequest(kingdom, state, req);
    }
}
