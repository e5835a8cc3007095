// Stand-in for the host game: TaleWorlds.Core (the game object, inquiries, texts, scene
// notifications, equipment, cultures). Inquiries and notifications go to HostUi.
using System;
using System.Collections.Generic;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.Core
{
    public interface IGameStarter { }

    public abstract class GameType { }

    public class GameState { }

    public class GameStateManager
    {
        public GameState ActiveState { get; set; }
    }

    public class Game
    {
        public static Game Current { get; set; }
        public GameType GameType { get; }
        public GameStateManager GameStateManager { get; } = new GameStateManager();
        public Game(GameType gameType) { GameType = gameType; }
    }

    public class Banner { }

    public class CultureObject : TaleWorlds.ObjectSystem.MBObjectBase
    {
        public TextObject Name { get; set; }
        public override string ToString() => Name?.ToString() ?? StringId;
    }

    public class BasicCharacterObject : TaleWorlds.ObjectSystem.MBObjectBase
    {
        public virtual TextObject Name { get; set; }
    }

    public class ItemObject
    {
        public enum ItemTypeEnum { Invalid, Horse, OneHandedWeapon, Shield, Banner }
        public ItemTypeEnum ItemType { get; set; }
    }

    public struct EquipmentElement
    {
        public ItemObject Item { get; set; }
        public EquipmentElement(ItemObject item) { Item = item; }
    }

    public class Equipment
    {
        private readonly EquipmentElement[] _slots = new EquipmentElement[12];
        public EquipmentElement this[int index] { get => _slots[index]; set => _slots[index] = value; }
        /// <summary>
        /// cloneWithoutWeapons is ignored here and all twelve slots are always copied, whereas the
        /// host's Clone leaves the weapon slots empty when it is true.
        /// </summary>
        public Equipment Clone(bool cloneWithoutWeapons = false)
        {
            var copy = new Equipment();
            Array.Copy(_slots, copy._slots, _slots.Length);
            return copy;
        }
    }

    public struct BodyProperties { }

    public class InquiryElement
    {
        public object Identifier { get; }
        public string Title { get; }
        public bool IsEnabled { get; }
        public string Hint { get; }
        public InquiryElement(object identifier, string title, object imageIdentifier, bool isEnabled, string hint)
        {
            Identifier = identifier; Title = title; IsEnabled = isEnabled; Hint = hint;
        }
    }

    public class MultiSelectionInquiryData
    {
        public string TitleText, DescriptionText, AffirmativeText, NegativeText;
        public List<InquiryElement> InquiryElements;
        public bool IsExitShown;
        public int MinSelectableOptionCount, MaxSelectableOptionCount;
        public Action<List<InquiryElement>> AffirmativeAction, NegativeAction;
        public MultiSelectionInquiryData(string titleText, string descriptionText, List<InquiryElement> inquiryElements,
            bool isExitShown, int minSelectableOptionCount, int maxSelectableOptionCount, string affirmativeText,
            string negativeText, Action<List<InquiryElement>> affirmativeAction, Action<List<InquiryElement>> negativeAction,
            string soundEventPath = "", bool isSeachAvailable = false)
        {
            TitleText = titleText; DescriptionText = descriptionText; InquiryElements = inquiryElements;
            IsExitShown = isExitShown; MinSelectableOptionCount = minSelectableOptionCount;
            MaxSelectableOptionCount = maxSelectableOptionCount; AffirmativeText = affirmativeText;
            NegativeText = negativeText; AffirmativeAction = affirmativeAction; NegativeAction = negativeAction;
        }
    }

    public class SceneNotificationCharacter
    {
        public BasicCharacterObject Character { get; }
        /// <summary>
        /// Only the character is kept in this stub; the equipment, body, colour and horse arguments
        /// are dropped, while the host's notification character stores them for the scene.
        /// </summary>
        public SceneNotificationCharacter(BasicCharacterObject character, Equipment overriddenEquipment = null,
            BodyProperties bodyProperties = default, bool useCivilianEquipment = false, uint customColor1 = 0,
            uint customColor2 = 0, bool useHorse = false)
        {
            Character = character;
        }
    }

    public abstract class SceneNotificationData
    {
        public virtual TextObject TitleText => TextObject.Empty;
        public virtual string SceneID => "";
        public virtual TextObject AffirmativeText => TextObject.Empty;
        public virtual SceneNotificationCharacter[] GetSceneNotificationCharacters() => Array.Empty<SceneNotificationCharacter>();
        public virtual Banner[] GetBanners() => Array.Empty<Banner>();
    }

    public static class MBInformationManager
    {
        public static void ShowMultiSelectionInquiry(MultiSelectionInquiryData data, bool pauseGameActiveState = false, bool prioritize = false)
            => HostUi.Show(data);
        public static void ShowSceneNotification(SceneNotificationData data) => HostUi.Show(data);
    }

    public static class GameTexts
    {
        /// <summary>The host's own texts the mod asks for; an unknown id gives an error text, as the host does.</summary>
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["str_last_seen_encyclopedia_entry"] = "{=str_last_seen_encyclopedia_entry}Last seen near {SETTLEMENT}",
            ["str_never_seen_encyclopedia_entry"] = "{=str_never_seen_encyclopedia_entry}Never seen",
        };

        /// <summary>
        /// Only the two ids in Texts resolve here and variation is ignored, unlike the host, which
        /// looks the id up in its full loaded text table and can pick a variation.
        /// </summary>
        public static TextObject FindText(string id, string variation = null)
            => new TextObject(Texts.TryGetValue(id, out var t) ? t : "ERROR: " + id + " not found");
    }
}

namespace TaleWorlds.Core.ImageIdentifiers
{
    /// <summary>The picture beside an inquiry element; the console shows none.</summary>
    public class ImageIdentifier { }
}
