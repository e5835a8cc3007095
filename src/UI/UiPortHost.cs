/*
 * Implements the core's IUiPort as a stateless forwarder: each method passes its arguments
 * unchanged to a static entry on the matching UI class. Request entries open a screen for the
 * player, while push entries only notify or enqueue; none of them returns a value.
 */
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;

namespace CalradiaRoundtable.UI
{
    // IUiPort 落地。core/ 的调度载荷经由本实例被分发到真实 UI；
    // core 不引用任何 UI 类型，UI 也不被 core 直接调用。
    //
    // 四类入口：每一类都把 kingdom/state（及所需缓存对象）收进 UI
    // 自身的入口状态，由调度层照单下达，替代原先的 lambda 闭包捕获。
    public class UiPortHost : CalradiaRoundtable.Core.IUiPort
    {
        // 请求类（调 core/AppFacade，给玩家答复）
        public void ShowCouncil(Kingdom kingdom, KingdomState state)
            => RoundtableUI.ShowCouncil(kingdom, state);

        // 入口状态机收敛到 AppFacade，UI 只保留面板与成败推送。
        public void RequestPrivyAgenda(Kingdom kingdom) => PrivyCouncilUI.Request(kingdom);

        public void RequestClanMeeting(Kingdom kingdom) => ClanMeetingUI.Request(kingdom);
        /// <summary>
        /// Grant, contest and backroom entries all pass kingdom, state and the auction object
        /// straight through; contest and backroom share FiefContestUI and differ only in which of
        /// its entries they call.
        /// </summary>
        public void RequestFiefGrant(Kingdom kingdom, KingdomState state, FiefAuctionState auction) => FiefGrantUI.TryShow(kingdom, state, auction);
        public void RequestFiefContest(Kingdom kingdom, KingdomState state, FiefAuctionState auction) => FiefContestUI.TryShow(kingdom, state, auction);
        public void RequestFiefBackroom(Kingdom kingdom, KingdomState state, FiefAuctionState auction) => FiefContestUI.TryShowBackroom(kingdom, state, auction);

        // 推送类——纯通知（UI 只做输入收集与结果展示，不裁定、不给反馈加分。）

        public void NotifyFiefAuction(Kingdom kingdom, KingdomState state, FiefAuctionState auction) => FiefAuctionUI.TryNotifyPlayer(kingdom, state, auction);

        // 登记防务请求（去重/积压上限由队列自拒，UI 只在被接受时唤起）
        public void EnqueueDefenseRequest(Kingdom kingdom, KingdomState state, DefenseRequest req)
            => DefenseRequestUI.Enqueue(kingdom, state, req);
    }
}
