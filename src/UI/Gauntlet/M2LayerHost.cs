/*
 * Attaches one Gauntlet layer with a movie and view model to the current top screen and detaches
 * it again, optionally stopping campaign time while it is shown. Open refuses a second open and
 * any top screen whose type name does not end in MapScreen or ClanScreen. It then adds a focused
 * layer restricted to all input, loads an optional sprite category and the movie, and saves the
 * time mode before setting Stop. Close removes the layer, restores the saved mode and unloads the
 * sprite category, skipping any step that never happened. PollEscape calls Close when Escape is
 * pressed.
 */
using CalradiaRoundtable.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;
using TaleWorlds.TwoDimension;

namespace CalradiaRoundtable.UI.Gauntlet
{
    public sealed class M2LayerHost
    {
        private readonly string _tag;
        private readonly string _layerName;
        private readonly int _order;
        private ScreenBase? _hostScreen;
        private GauntletLayer? _layer;
        private SpriteCategory? _spriteCategory;
        /// <summary>
        /// Null unless PauseCampaign stored a mode, which is how RestoreCampaignTime decides
        /// whether to touch campaign time at all.
        /// </summary>
        private CampaignTimeControlMode? _savedTimeControl;

        /// <summary>
        /// True only between a successful Open and the next Close. An Open that fails or is refused
        /// leaves it false.
        /// </summary>
        public bool IsOpen { get; private set; }

        public M2LayerHost(string tag, string layerName, int order = 500)
        {
            _tag = tag;
            _layerName = layerName;
            _order = order;
        }

        public bool Open(string movieName, ViewModel viewModel, string? spriteCategoryName = null, bool pauseCampaign = true)
        {
            // A second Open before Close is refused rather than stacking another layer from the
            // same host.
            if (IsOpen)
            {
                RoundtableDiagnostics.LogError(_tag + " 开屏被拒：本界面已打开");
                return false;
            }
            if (viewModel == null)
            {
                RoundtableDiagnostics.LogError(_tag + " 开屏被拒：viewModel 为 null");
                return false;
            }

            var topScreen = ScreenManager.TopScreen;
            if (topScreen == null)
            {
                RoundtableDiagnostics.LogError(_tag + " 开屏被拒：TopScreen 为 null（自绘界面只在地图屏上可用）");
                return false;
            }
            if (!IsAllowedHost(topScreen))
            {
                RoundtableDiagnostics.LogError(_tag + " 开屏被拒：TopScreen=" + topScreen.GetType().Name + " 不是可挂屏（仅地图屏 / 家族界面）");
                return false;
            }

            try
            {
                // The host is remembered so Close removes the layer from the screen it was added
                // to, even if another screen is on top by then.
                _hostScreen = topScreen;
                _layer = new GauntletLayer(_layerName, _order);
                _layer.IsFocusLayer = true;
                _hostScreen.AddLayer(_layer);
                _layer.InputRestrictions.SetInputRestrictions(true, InputUsageMask.All);

                if (!string.IsNullOrEmpty(spriteCategoryName))
                {
                    try
                    {
                        // A failed load leaves _spriteCategory null, so Close has nothing to
                        // unload.
                        _spriteCategory = UIResourceManager.LoadSpriteCategory(spriteCategoryName);
                    }
                    catch (System.Exception sce)
                    {
                        // 精灵类别加载失败时只记录，不阻塞界面。
                        RoundtableDiagnostics.LogError(_tag + " 精灵类别 " + spriteCategoryName + " 加载失败：" + sce.GetType().Name + ": " + sce.Message);
                    }
                }

                _layer.LoadMovie(movieName, viewModel);
                // IsOpen and the pause come only after LoadMovie returns, so an exception from
                // LoadMovie leaves campaign time untouched.
                IsOpen = true;
                if (pauseCampaign)
                    PauseCampaign();
                RoundtableDiagnostics.Log(_tag + " 已挂层：宿主=" + topScreen.GetType().Name + "，层=" + _layerName + "，movie=" + movieName);
                return true;
            }
            catch (System.Exception ex)
            {
                RoundtableDiagnostics.LogError(_tag + " 挂层失败：" + ex.GetType().Name + ": " + ex.Message);
                // Close takes down whatever was already attached, such as the added layer or a
                // loaded sprite category, and resets IsOpen to false.
                Close();
                return false;
            }
        }

        private void PauseCampaign()
        {
            try
            {
                Campaign campaign = Campaign.Current;
                if (campaign == null) return;
                // The current mode is saved before switching to Stop, so RestoreCampaignTime can
                // put back whatever mode was running.
                _savedTimeControl = campaign.TimeControlMode;
                campaign.TimeControlMode = CampaignTimeControlMode.Stop;
            }
            catch (System.Exception ex)
            {
                RoundtableDiagnostics.LogError(_tag + " 暂停战役时间失败：" + ex.GetType().Name + ": " + ex.Message);
                // Clearing the saved mode keeps Close from writing a mode back when the pause may
                // not have taken effect.
                _savedTimeControl = null;
            }
        }

        private void RestoreCampaignTime()
        {
            if (!_savedTimeControl.HasValue) return;
            try
            {
                Campaign campaign = Campaign.Current;
                if (campaign != null)
                    campaign.TimeControlMode = _savedTimeControl.Value;
            }
            catch (System.Exception ex)
            {
                RoundtableDiagnostics.LogError(_tag + " 还原战役时间失败：" + ex.GetType().Name + ": " + ex.Message);
            }
            // Cleared even when restoring failed, so a repeated Close never reapplies an old mode.
            _savedTimeControl = null;
        }

        /// <summary>
        /// Used by callers, by Open's failure path and by PollEscape. Each step checks its own
        /// state, so calling it with nothing open only resets the fields.
        /// </summary>
        public void Close()
        {
            try
            {
                // The layer is removed only if the host still holds it, and focus is dropped
                // before removal.
                if (_layer != null && _hostScreen != null && _hostScreen.HasLayer(_layer))
                {
                    _layer.IsFocusLayer = false;
                    ScreenManager.TryLoseFocus(_layer);
                    _hostScreen.RemoveLayer(_layer);
                }
            }
            catch (System.Exception ex)
            {
                RoundtableDiagnostics.LogError(_tag + " 摘层异常：" + ex.GetType().Name + ": " + ex.Message);
            }
            RestoreCampaignTime();
            _layer = null;
            if (_spriteCategory != null)
            {
                try { _spriteCategory.Unload(); }
                catch (System.Exception ex) { RoundtableDiagnostics.LogError(_tag + " 精灵类别卸载异常：" + ex.Message); }
                _spriteCategory = null;
            }
            _hostScreen = null;
            IsOpen = false;
        }

        public bool PollEscape()
        {
            // Reads Escape only at the moment of the call, so the owner has to poll this every
            // frame. Returns true only when it closed the layer.
            if (!IsOpen) return false;
            if (!Input.IsKeyPressed(InputKey.Escape)) return false;
            Close();
            return true;
        }

        /// <summary>当前宿主是否允许挂层。</summary>
        public static bool CanOpenNow()
        {
            // Uses the same host test as Open, so a true result means Open's host check would pass
            // at this moment.
            return IsAllowedHost(ScreenManager.TopScreen);
        }

        /// <summary>可挂自绘界面的屏：地图屏 / 家族界面。</summary>
        private static bool IsAllowedHost(ScreenBase? screen)
        {
            return IsMapScreen(screen) || IsClanScreen(screen);
        }

        private static bool IsClanScreen(ScreenBase? screen)
        {
            // Matches on the runtime type name with an ordinal, case-sensitive suffix test, so any
            // screen type whose name ends in ClanScreen qualifies, whatever its namespace.
            return screen != null && screen.GetType().Name.EndsWith("ClanScreen", System.StringComparison.Ordinal);
        }

        private static bool IsMapScreen(ScreenBase? screen)
        {
            // Same suffix test for MapScreen. A null screen fails both checks, so CanOpenNow
            // returns false when there is no top screen.
            return screen != null && screen.GetType().Name.EndsWith("MapScreen", System.StringComparison.Ordinal);
        }

    }
}
