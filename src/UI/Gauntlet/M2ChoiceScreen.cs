/*
 * Shows either a paged pick-list or a numeric keypad on a UI layer, and returns the player's
 * answer through callbacks on the request. Request only validates and queues an M2ChoiceRequest.
 * ProcessPending builds an M2ChoiceViewModel from it once the frame counter advanced by BeginFrame
 * has moved on, then wires the view-model events and opens the layer. The event handlers change
 * shared static state (selection, page, keypad value) and re-render. Confirm, cancel and ESC
 * detach the events, reset that state through CloseInternal, and park the caller's callback in
 * _pendingHandoff, which ProcessPendingHandoff runs on a later call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CalradiaRoundtable.Core;

namespace CalradiaRoundtable.UI.Gauntlet
{
    // 单个选项。Detail 是点中该条目后右侧展示的补充（口语化），空则退回标题与 Hint。
    public sealed class M2ChoiceItem
    {
        /// <summary>
        /// Ids are compared by value in the selection list and in BuildDetail, so they should be
        /// unique within a request; two items sharing an Id are ticked and unticked together.
        /// </summary>
        public string Id;
        public string Title;
        public string Hint;
        /// <summary>
        /// Disabled items still render as clickable rows; clicking one only shows DisabledReason in
        /// the detail pane and never changes the selection.
        /// </summary>
        public bool Enabled = true;
        public string DisabledReason;
        public string Detail;
        /// <summary>Ticked when the screen opens.</summary>
        public bool InitiallySelected;

        /// <summary>
        /// Parameterless form for object-initializer use; Enabled still starts as true from its
        /// field initializer.
        /// </summary>
        public M2ChoiceItem() { }

        /// <summary>
        /// Hint defaults to an empty string, which RenderPage and BuildDetail both treat as having
        /// no hint.
        /// </summary>
        public M2ChoiceItem(string id, string title, string hint = "", bool enabled = true,
            string disabledReason = null, string detail = null, bool initiallySelected = false)
        {
            Id = id; Title = title; Hint = hint; Enabled = enabled;
            DisabledReason = disabledReason; Detail = detail; InitiallySelected = initiallySelected;
        }
    }

    // 数字输入模式：带此项时，「条目列表」整体换成「数字显示 + 0-9/退格/清空 + 步进」，
    // 右栏实时预览数字的政务含义，主动作按钮（Req.PrimaryLabel）交回调 OnConfirm。
    public sealed class M2NumberInputSpec
    {
        /// <summary>
        /// Min and Max bound every value SetNumberValue stores, and Initial is clamped into them at
        /// open, so Initial 0 with Min 100 starts the keypad at 100.
        /// </summary>
        public int Min;
        public int Max = 9999999;
        public int Initial;
        public string UnitLabel = "";                 // 数字右侧的单位，如「两」
        public int StepSmall = 1;                     // −/＋ 的小步
        public int StepLarge = 10;                    // −−/＋＋ 的大步
        /// <summary>
        /// Called with the clamped value after each change; a null or empty result makes the detail
        /// pane fall back to the request's FootNote.
        /// </summary>
        public Func<int, string> Preview;             // 实时预览（例：付 6000 两 → 挂你的「镇」名下）
        /// <summary>
        /// Receives the value on a later ProcessPendingHandoff call, after the screen has already
        /// closed.
        /// </summary>
        public Action<int> OnConfirm;                 // 提交数字（交 AppFacade 终局校验）
    }

    // 选择界面的请求描述。
    public sealed class M2ChoiceRequest
    {
        public string Title = "";          // 顶部主标题，如「国策会议 · 你的替议」
        public string HeadLine = "";       // 第二行：谁 · 在议什么（渲染成金色）
        public string SubLine = "";        // 第三行：数字 / 提示
        public string FootNote = "";       // 选项列表下方的说明
        public List<M2ChoiceItem> Items = new List<M2ChoiceItem>();
        /// <summary>
        /// Localized once when the request object is constructed, so a caller can override either
        /// label per request.
        /// </summary>
        public string PrimaryLabel = Localizer.Get("m2_default_primary");
        public string CancelLabel = Localizer.Get("m2_default_cancel");
        public bool ShowCancel = true;
        /// <summary>
        /// In single-select a click replaces the selection, and at open only the first
        /// InitiallySelected item is kept.
        /// </summary>
        public bool MultiSelect;           // 多选 / 单选
        /// <summary>
        /// Receives a copy of the selected Ids in the order they were added to the selection, and
        /// only when at least one is selected.
        /// </summary>
        public Action<List<string>> OnConfirm;
        /// <summary>
        /// Also fired for ESC; like OnConfirm, it runs on a later ProcessPendingHandoff call.
        /// </summary>
        public Action OnCancel;
        /// <summary>
        /// Prefixed to every log line written for this request.
        /// </summary>
        public string LogTag = "[选择界面]";

        // 非 null 时走「数字输入」模式（封爵给领地等），Items 视为空
        public M2NumberInputSpec NumberInput;
    }

    // 通用「选择界面」。
    public static class M2ChoiceScreen
    {
        /// <summary>
        /// Single shared layer host; IsOpen and the ESC poll both read from it.
        /// </summary>
        static readonly M2LayerHost Host = new M2LayerHost("[选择界面]", "M2ChoiceLayer", 500);
        private const string MovieName = "M2Choice";
        private const int SlotsPerPage = 7;   // 与 XML 里 ListPanel 的 7 个槽一一对应

        private static M2ChoiceViewModel _vm;
        private static M2ChoiceRequest _req;
        /// <summary>
        /// Holds the Ids of ticked items across page changes, so selections on other pages survive
        /// paging; it is cleared at open and in CloseInternal.
        /// </summary>
        private static readonly List<string> _selected = new List<string>();
        private static string _detailId;        // 当前右侧展示哪条（悬停/点击）
        private static int _page;               // 当前页（0 起）

        // 数字输入模式状态（_req.NumberInput != null 时生效）
        private static M2NumberInputSpec _number;
        /// <summary>
        /// Current keypad value, kept within _number's Min..Max by SetNumberValue.
        /// </summary>
        private static int _value;

        // 推迟到下一帧挂层。
        private static bool _pendingOpen;
        private static M2ChoiceRequest _pendingReq;
        // 交接回调延后到下一帧。
        private static Action _pendingHandoff;
        // 单调帧计数。
        private static int _frame;
        /// <summary>
        /// Frame at which ProcessPending may open the queued request; _frame must reach it first.
        /// </summary>
        private static int _pendingFrame;

        public static bool IsOpen => Host.IsOpen;

        // 每帧推进一次单调帧计数。
        public static void BeginFrame() => _frame++;

        // ────────────────────── 公开入口 ──────────────────────

        public static void Request(M2ChoiceRequest request)
        {
            // Rejections only log: the caller gets no return value and no callback, so OnCancel
            // never fires for a refused request.
            if (request == null) { RoundtableDiagnostics.LogError("[选择界面] Request 被拒：request 为 null"); return; }
            // A list request needs at least one item, while number mode is accepted with no items
            // at all.
            if (request.NumberInput == null && (request.Items == null || request.Items.Count == 0))
            {
                RoundtableDiagnostics.LogError(request.LogTag + " Request 被拒：没有任何选项");
                return;
            }
            // Checking _pendingOpen as well stops a second request in the same frame from
            // overwriting _pendingReq.
            if (Host.IsOpen || _pendingOpen) { RoundtableDiagnostics.LogError(request.LogTag + " Request 被拒：选择界面已打开（重复请求）"); return; }
            _pendingReq = request;
            _pendingOpen = true;
            // Opening waits one BeginFrame tick: with _frame at 41, the layer can open once _frame
            // reaches 42.
            _pendingFrame = _frame + 1;     // 整数是否曾经为 0 不影响 +1
            RoundtableDiagnostics.Log($"{request.LogTag} 选择界面已登记（{request.Items?.Count ?? 0} 项），落地帧 {_pendingFrame}（当前 {_frame}）");
        }

        // 由 Host 每帧调用，到帧后装配并挂层。
        public static void ProcessPending()
        {
            if (!_pendingOpen) return;
            if (_frame < _pendingFrame) return; // 尚未到下一帧
            // The flags are cleared before building, so an exception below cannot leave the same
            // request queued to retry every frame.
            _pendingOpen = false;
            var req = _pendingReq;
            _pendingReq = null;
            if (req == null) return;
            try
            {
                _req = req;
                _selected.Clear();
                // Seeds the selection from InitiallySelected; in single-select the _selected.Count
                // == 0 test keeps only the first flagged item, so flagging B and D yields just B.
                if (req.Items != null) foreach (var it in req.Items) if (it.InitiallySelected && (req.MultiSelect || _selected.Count == 0)) _selected.Add(it.Id);
                _detailId = null;
                _page = 0;

                _number = req.NumberInput;
                _value = 0;

                // With 15 items PageCount gives (15+6)/7 = 3; number mode with no items counts as
                // 1 page, which makes the pages > 1 flag passed to SetHeader false.
                int pages = PageCount(req);

                _vm = new M2ChoiceViewModel();
                _vm.SetHeader(req.Title, req.HeadLine, req.SubLine, "",
                    req.FootNote, req.PrimaryLabel, req.CancelLabel, pages > 1, req.ShowCancel);

                if (_number != null)
                {
                    // 数字模式：初值钳进范围，挂层前先把显示值与预览落好，避免首屏闪「0」
                    _value = Clamp(_number.Initial, _number.Min, _number.Max);
                    _vm.SetNumberMode(true, Format(_value), _number.UnitLabel, BuildRangeHint(_number));
                    // All seven list slots are blanked with a final false argument, the same form
                    // RenderPage uses for slots past the last item.
                    for (int i = 0; i < SlotsPerPage; i++) _vm.SetSlot(i, "", " ", "#FFF0DBFF", false);
                    _vm.Detail = PreviewText();
                }
                else
                {
                    RenderPage();
                }

                // 装配完成但还没挂层
                RoundtableDiagnostics.LogError($"{req.LogTag} 装配完成（{req.Items?.Count ?? 0} 项 / {pages} 页），即将挂层");

                // Handlers are attached only after the view-model is fully filled, and
                // DetachEvents removes exactly this set.
                _vm.ChoiceRequested += OnChoiceRequested;
                _vm.PrimaryRequested += OnPrimaryRequested;
                _vm.CancelRequested += OnCancelRequested;
                _vm.PrevPageRequested += OnPrevPageRequested;
                _vm.NextPageRequested += OnNextPageRequested;
                _vm.DigitRequested += OnDigitRequested;
                _vm.BackspaceRequested += OnBackspaceRequested;
                _vm.ClearRequested += OnClearRequested;
                _vm.StepRequested += OnStepRequested;

                // ESC 关闭（等同取消）开启
                if (Host.Open(MovieName, _vm, null, true))
                    RoundtableDiagnostics.Log(_number != null
                        ? $"{req.LogTag} 数字输入界面已打开：范围 {_number.Min} ~ {_number.Max}，初值 {_value}"
                        : $"{req.LogTag} 选择界面已打开：共 {req.Items.Count} 项，"
                          + $"{(req.MultiSelect ? "多选" : "单选")}，{pages} 页");
                else { RoundtableDiagnostics.LogError($"{req.LogTag} 选择界面挂层失败"); CloseInternal(); }
            }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError($"{req.LogTag} 选择界面开屏异常：{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                // Any failure during setup closes the host and resets the shared state.
                CloseInternal();
            }
        }

        // ESC 关闭（等同取消）的轮询 + 交接。
        public static void ProcessPendingHandoff()
        {
            // ESC is checked first; when it fires, the cancel callback is only parked, so it runs
            // on the next call rather than this one.
            if (Host.PollEscape())
            {
                RoundtableDiagnostics.Log($"{_req?.LogTag} ESC 关闭（等同取消）");
                // The request and its OnCancel are read before CloseInternal, because
                // CloseInternal nulls _req.
                var reqEsc = _req;
                // DetachEvents has to run before CloseInternal nulls _vm, since it returns early
                // once _vm is null and would leave the handlers attached.
                if (reqEsc != null) DetachEvents();
                var onCancelEsc = reqEsc?.OnCancel;
                CloseInternal();
                if (onCancelEsc != null) _pendingHandoff = onCancelEsc;
                return;
            }
            // The slot is cleared before invoking, so a handoff parked while the callback runs is
            // not wiped out afterward.
            var h = _pendingHandoff;
            _pendingHandoff = null;
            if (h == null) return;
            try { h.Invoke(); }
            catch (Exception ex)
            {
                // _req may already be null here because each path that parks a handoff calls
                // CloseInternal first; the tag then prints empty.
                RoundtableDiagnostics.LogError($"{_req?.LogTag} 交接回调异常：{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            }
        }

        // ────────────────────── 事件 ──────────────────────

        private static void OnChoiceRequested(int slot)
        {
            // Slot is relative to the current page, and ItemAtSlot returns null for blank slots
            // past the last item.
            var it = ItemAtSlot(slot);
            if (it == null) return;
            if (!it.Enabled)
            {
                var why = string.IsNullOrEmpty(it.DisabledReason) ? Localizer.Get("m2_disabled_default") : it.DisabledReason;
                // A disabled item still becomes the detail subject, but the selection is left
                // untouched and no re-render happens.
                _detailId = it.Id;
                _vm.Detail = Localizer.Get("m2_detail_disabled", it.Title, why);
                RoundtableDiagnostics.Log($"{_req.LogTag} 点击不可选项「{it.Title}」：{why}");
                return;
            }
            _detailId = it.Id;
            if (_req.MultiSelect)
            {
                // Multi-select toggles, so a second click on a ticked item removes it.
                if (_selected.Contains(it.Id)) _selected.Remove(it.Id); else _selected.Add(it.Id);
            }
            else { _selected.Clear(); _selected.Add(it.Id); }
            // Re-rendering refreshes the tick marks, colours, selected count and the detail pane
            // for the clicked item.
            RenderPage();
            RoundtableDiagnostics.Log($"{_req.LogTag} {(_req.MultiSelect ? "勾选" : "选中")}「{it.Title}」"
                + $"，已选 {_selected.Count} 项");
        }

        private static void OnPrimaryRequested()
        {
            if (_number != null)
            {
                // 数字输入：提交当前数值交调用方；范围已被按钮钳死，此处仍由调用方二次校验
                int v = _value;
                // Value and callback are captured first because CloseInternal resets _value and
                // nulls _number.
                var onNum = _number.OnConfirm;
                RoundtableDiagnostics.Log($"{_req.LogTag} 数字输入确认：{v}");
                DetachEvents();
                CloseInternal();
                // The lambda closes over the local copy, so it submits the value shown at confirm
                // time.
                if (onNum != null) _pendingHandoff = () => onNum(v);
                return;
            }
            // In list mode, confirm is refused with a hint while nothing is selected, and the
            // screen stays open.
            if (_selected.Count == 0)
            {
                _vm.Detail = Localizer.Get("m2_detail_pick_first");
                RoundtableDiagnostics.Notify(Localizer.Get("m2_notify_none_selected"));
                return;
            }
            // Copied because CloseInternal clears the shared _selected list, which would otherwise
            // empty the list handed to OnConfirm.
            var picks = new List<string>(_selected);
            var confirm = _req.OnConfirm;
            RoundtableDiagnostics.Log($"{_req.LogTag} 提交选择：{string.Join(" / ", picks)}");
            DetachEvents();
            CloseInternal();
            // 交接回调延后到下一帧，避免「选国策」压瘫主地图
            if (confirm != null) _pendingHandoff = () => confirm(picks);
        }

        private static void OnCancelRequested()
        {
            // Null-conditional reads let cancel work even when the request has already been reset.
            var onCancel = _req?.OnCancel;
            RoundtableDiagnostics.Log($"{_req?.LogTag} 取消");
            DetachEvents();
            CloseInternal();
            if (onCancel != null) _pendingHandoff = onCancel;
        }

        // ────────────────────── 数字输入 ──────────────────────

        private static void OnDigitRequested(int digit)
        {
            if (_number == null) return;
            // Appends a digit: 123 followed by 4 gives 1234, and with Max 1000 the result becomes
            // 1000 instead.
            int next = _value * 10 + digit;
            // 溢出/超上限直接钳顶——不死板「拒绝」，玩家随手多打一位不该弹错
            if (next < 0 || next > _number.Max) next = _number.Max;
            SetNumberValue(next);
        }

        private static void OnBackspaceRequested()
        {
            if (_number == null) return;
            // Integer division drops the last digit, so 1234 becomes 123; the clamp that follows
            // keeps it from falling below Min.
            SetNumberValue(_value / 10);
        }

        private static void OnClearRequested()
        {
            if (_number == null) return;
            // Clear resets to Min, not to zero.
            SetNumberValue(_number.Min);
        }

        private static void OnStepRequested(int unit)
        {
            if (_number == null) return;
            // Only a unit of exactly ±10 picks the large step; any other nonzero unit uses the
            // small step, and zero moves nothing. For example, unit -10 with StepLarge 10 takes 25
            // to 15.
            int mag = Math.Abs(unit) == 10 ? _number.StepLarge : _number.StepSmall;
            SetNumberValue(_value + Math.Sign(unit) * mag);
        }

        private static void SetNumberValue(int value)
        {
            // Every keypad change passes through here: the value is clamped, then the displayed
            // text and preview are refreshed together.
            _value = Clamp(value, _number.Min, _number.Max);
            _vm.InputText = Format(_value);
            _vm.Detail = PreviewText();
        }

        private static string PreviewText()
        {
            string p = _number?.Preview != null ? _number.Preview(_value) : null;
            return string.IsNullOrEmpty(p) ? _req.FootNote : p;
        }

        private static string BuildRangeHint(M2NumberInputSpec spec)
        {
            string hint = Localizer.Get("m2_range_hint", spec.Min, spec.Max);
            // Step wording is added unless both steps are zero.
            if (spec.StepSmall != 0 || spec.StepLarge != 0)
                hint += Localizer.Get("m2_range_step", spec.StepSmall, spec.StepLarge);
            return hint + Localizer.Get("m2_range_foot");
        }

        private static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
        /// <summary>
        /// N0 groups thousands with the current culture's separator and shows no decimals, so 6000
        /// displays as 6,000 under an English culture.
        /// </summary>
        private static string Format(int v) => v.ToString("N0");   // 千分位

        private static void OnPrevPageRequested()
        {
            if (_page <= 0) return;
            _page--;
            RenderPage();
        }

        private static void OnNextPageRequested()
        {
            // PageCount - 1 is the last valid page; with 3 pages, _page runs from 0 to 2.
            if (_page >= PageCount(_req) - 1) return;
            _page++;
            RenderPage();
        }

        // 把当前页的 7 槽 + 页脚 + 详情落到 VM。
        private static void RenderPage()
        {
            var items = _req.Items;
            int total = items.Count;
            int pages = PageCount(_req);
            // Clamping keeps _page inside 0..pages-1 before any slot is indexed.
            if (_page >= pages) _page = pages - 1;
            if (_page < 0) _page = 0;

            for (int slot = 0; slot < SlotsPerPage; slot++)
            {
                // Slot s on page p shows item p*7+s, so page 1, slot 2 shows item 9.
                int idx = _page * SlotsPerPage + slot;
                if (idx >= total)
                {
                    _vm.SetSlot(slot, "", " ", "#FFF0DBFF", false);
                    continue;
                }
                var it = items[idx];
                bool isSel = _selected.Contains(it.Id);
                // Disabled rows get their own colour whether or not they are ticked; ticked
                // enabled rows get another colour plus a check-mark prefix.
                string color = !it.Enabled ? "#DCC69F66" : (isSel ? "#DCC69FFF" : "#FFF0DBFF");
                string title = (isSel ? "✓ " : "") + it.Title;
                _vm.SetSlot(slot, title, string.IsNullOrEmpty(it.Hint) ? " " : it.Hint, color, true);
            }

            var sub = new StringBuilder();
            // The page indicator appears only when there is more than one page, and the selected
            // count only in multi-select.
            if (pages > 1) sub.Append(Localizer.Get("m2_page_of", _page + 1, pages));
            sub.Append(Localizer.Get("m2_total_items", total));
            if (_req.MultiSelect) sub.Append(Localizer.Get("m2_selected_count", _selected.Count));
            _vm.SubRight = sub.ToString();

            _vm.Detail = BuildDetail();
        }

        private static string BuildDetail()
        {
            // The fallback order is FootNote when nothing was clicked or the Id is not found, then
            // the item's Detail, then Title with Hint.
            if (string.IsNullOrEmpty(_detailId)) return _req.FootNote;
            // Find returns the first item with that Id, so when Ids repeat, the first item's text
            // is shown.
            var it = _req.Items.Find(x => x.Id == _detailId);
            if (it == null) return _req.FootNote;
            if (!string.IsNullOrEmpty(it.Detail)) return it.Detail;
            // 没有专门的详情文案时退一档：Title —— Hint，便于玩家知道这条在做什么。
            return string.IsNullOrEmpty(it.Hint) ? it.Title : it.Title + " —— " + it.Hint;
        }

        // 把屏幕槽位（0..6）映射回当前页的选项序号。
        private static M2ChoiceItem ItemAtSlot(int slot)
        {
            // Both the slot range and the item range are checked, so clicks on blank slots on the
            // last page map to null.
            if (slot < 0 || slot >= SlotsPerPage) return null;
            int idx = _page * SlotsPerPage + slot;
            if (idx < 0 || idx >= _req.Items.Count) return null;
            return _req.Items[idx];
        }

        private static int PageCount(M2ChoiceRequest req)
        {
            // An empty or missing list still counts as one page, which keeps _page at 0.
            if (req?.Items == null || req.Items.Count == 0) return 1;
            return (req.Items.Count + SlotsPerPage - 1) / SlotsPerPage;
        }

        private static void DetachEvents()
        {
            if (_vm == null) return;
            _vm.ChoiceRequested -= OnChoiceRequested;
            _vm.PrimaryRequested -= OnPrimaryRequested;
            _vm.CancelRequested -= OnCancelRequested;
            _vm.PrevPageRequested -= OnPrevPageRequested;
            _vm.NextPageRequested -= OnNextPageRequested;
            _vm.DigitRequested -= OnDigitRequested;
            _vm.BackspaceRequested -= OnBackspaceRequested;
            _vm.ClearRequested -= OnClearRequested;
            _vm.StepRequested -= OnStepRequested;
        }

        private static void CloseInternal()
        {
            // Resets all per-screen state but leaves _pendingHandoff, _pendingOpen and _pendingReq
            // alone, so a parked callback survives the close.
            Host.Close();
            _vm = null;
            _req = null;
            _selected.Clear();
            _detailId = null;
            _page = 0;
            _number = null;
            _value = 0;
        }
    }
}
