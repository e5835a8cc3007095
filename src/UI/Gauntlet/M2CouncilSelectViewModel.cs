/*
 * Holds the values a Gauntlet movie binds to for a choice screen with six card slots, and turns
 * that screen's button presses into events. The top strip has three band labels, three index
 * values with matching texts, and a spirit text and a fortune text. Below it are six fixed slots,
 * each with a name, vector, fit, labels, values, button label and dimmed flag. Callers fill the
 * strip with SetTopIndices and each slot by index through SetCardContent, SetCardDimmed and
 * SetCardButtonLabel, which route to per-slot properties that notify only when a value differs.
 * The Execute methods raise SelectRequested with the slot number, ConfirmRequested or
 * AbstainRequested, and any subscriber reacts.
 */
using CalradiaRoundtable.Core;
using TaleWorlds.Library;

namespace CalradiaRoundtable.UI.Gauntlet
{
    /// <summary>
    /// Derives from the TaleWorlds ViewModel so OnPropertyChangedWithValue can push each change to
    /// widgets bound to the [DataSourceProperty] members by name. The string passed with each
    /// notification has to match the property name exactly for the bound widget to update.
    /// </summary>
    public class M2CouncilSelectViewModel : ViewModel
    {
        /// <summary>
        /// _title, _govLine, _summary, _primaryLabel and _abstainLabel get their first values only
        /// from the constructor arguments, so a null argument stays null until the matching setter
        /// replaces it.
        /// </summary>
        private string _title;
        private string _govLine;
        private string _summary;
        /// <summary>
        /// _detail alone starts as an empty string and is not a constructor argument, so the bound
        /// text is blank until Detail is assigned.
        /// </summary>
        private string _detail = "";
        private string _primaryLabel;
        private string _abstainLabel;

        /// <summary>
        /// These four labels are resolved through Localizer.Get once per instance, because field
        /// initializers run before the constructor body. A later change to what Localizer.Get
        /// returns does not reach them unless their setters are called.
        /// </summary>
        private string _bandIdLabel = Localizer.Get("m2_band_id");
        private string _bandEgoLabel = Localizer.Get("m2_band_ego");
        private string _bandSuperEgoLabel = Localizer.Get("m2_band_superego");
        private string _cardRowHeader = Localizer.Get("m2_card_row_header");

        /// <summary>
        /// The three index floats start at 0. The matching text fields carry their display form,
        /// and SetTopIndices writes both, but nothing here checks that a float and its text agree.
        /// </summary>
        private float _idIndexValue;
        private float _egoIndexValue;
        private float _superEgoIndexValue;
        private string _idIndexText = "";
        private string _egoIndexText = "";
        private string _superEgoIndexText = "";
        private string _spiritText = "";
        private string _fortuneText = "";

        /// <summary>
        /// Each slot 0 to 5 has the same five strings, all starting empty so an unfilled slot binds
        /// blank text rather than null. SetCardContent writes all five together with the slot's
        /// fit.
        /// </summary>
        private string _card0Name = "";
        private string _card0Vector = "";
        private string _card0Labels = "";
        private string _card0Values = "";
        private string _card0ButtonLabel = "";

        private string _card1Name = "";
        private string _card1Vector = "";
        private string _card1Labels = "";
        private string _card1Values = "";
        private string _card1ButtonLabel = "";

        private string _card2Name = "";
        private string _card2Vector = "";
        private string _card2Labels = "";
        private string _card2Values = "";
        private string _card2ButtonLabel = "";

        private string _card3Name = "";
        private string _card3Vector = "";
        private string _card3Labels = "";
        private string _card3Values = "";
        private string _card3ButtonLabel = "";

        private string _card4Name = "";
        private string _card4Vector = "";
        private string _card4Labels = "";
        private string _card4Values = "";
        private string _card4ButtonLabel = "";

        private string _card5Name = "";
        private string _card5Vector = "";
        private string _card5Labels = "";
        private string _card5Values = "";
        private string _card5ButtonLabel = "";

        /// <summary>
        /// Fit per slot starts at 0 and is stored exactly as passed. The class never clamps or
        /// scales it, so the caller has to supply whatever range the bound widgets expect.
        /// </summary>
        private float _card0Fit;
        private float _card1Fit;
        private float _card2Fit;
        private float _card3Fit;
        private float _card4Fit;
        private float _card5Fit;

        /// <summary>
        /// Dimmed flags start false, so every slot shows undimmed until SetCardDimmed is called.
        /// SetCardContent never touches them, so a slot filled again keeps its previous dim state.
        /// </summary>
        private bool _card0Dimmed;
        private bool _card1Dimmed;
        private bool _card2Dimmed;
        private bool _card3Dimmed;
        private bool _card4Dimmed;
        private bool _card5Dimmed;

        /// <summary>
        /// Raised by ExecuteSelect0 through ExecuteSelect5 with the slot number 0 to 5. The number
        /// is the card's position, so the subscriber maps it back to whatever it put into that
        /// slot.
        /// </summary>
        public event System.Action<int>? SelectRequested;
        /// <summary>
        /// Raised by ExecutePrimary with no data, so any notion of which card is selected has to be
        /// kept by the subscriber.
        /// </summary>
        public event System.Action? ConfirmRequested;
        /// <summary>
        /// Raised by ExecuteAbstain. Like the other two events it is invoked with ?., so a button
        /// press with no subscriber does nothing.
        /// </summary>
        public event System.Action? AbstainRequested;

        /// <summary>
        /// Takes the five header strings as they are. Card data and index values are not part of
        /// construction and are supplied afterwards through the Set methods, whose notifications
        /// update any widgets already bound.
        /// </summary>
        public M2CouncilSelectViewModel(string title, string govLine, string summary, string primaryLabel, string abstainLabel)
        {
            _title = title;
            _govLine = govLine;
            _summary = summary;
            _primaryLabel = primaryLabel;
            _abstainLabel = abstainLabel;
        }

        [DataSourceProperty]
        public string Title
        {
            get => _title;
            // Every setter here follows one pattern: compare with the stored value, store it, then
            // notify under the literal property name. String != compares content, so assigning an
            // equal string, even a different instance, raises no notification.
            set { if (value != _title) { _title = value; OnPropertyChangedWithValue(value, "Title"); } }
        }

        [DataSourceProperty]
        public string GovLine
        {
            get => _govLine;
            set { if (value != _govLine) { _govLine = value; OnPropertyChangedWithValue(value, "GovLine"); } }
        }

        [DataSourceProperty]
        public string Summary
        {
            get => _summary;
            set { if (value != _summary) { _summary = value; OnPropertyChangedWithValue(value, "Summary"); } }
        }

        [DataSourceProperty]
        public string Detail
        {
            // Detail has no helper method and is set only through this property. Assigning null
            // after text stores null and raises a change carrying null.
            get => _detail;
            set { if (value != _detail) { _detail = value; OnPropertyChangedWithValue(value, "Detail"); } }
        }

        [DataSourceProperty]
        public string PrimaryLabel
        {
            get => _primaryLabel;
            set { if (value != _primaryLabel) { _primaryLabel = value; OnPropertyChangedWithValue(value, "PrimaryLabel"); } }
        }

        [DataSourceProperty]
        public string AbstainLabel
        {
            get => _abstainLabel;
            set { if (value != _abstainLabel) { _abstainLabel = value; OnPropertyChangedWithValue(value, "AbstainLabel"); } }
        }

        [DataSourceProperty]
        public string BandIdLabel
        {
            get => _bandIdLabel;
            // The band and row-header labels keep setters even though their first values come from
            // Localizer.Get, so a caller can override any of them on a single instance.
            set { if (value != _bandIdLabel) { _bandIdLabel = value; OnPropertyChangedWithValue(value, "BandIdLabel"); } }
        }

        [DataSourceProperty]
        public string BandEgoLabel
        {
            get => _bandEgoLabel;
            set { if (value != _bandEgoLabel) { _bandEgoLabel = value; OnPropertyChangedWithValue(value, "BandEgoLabel"); } }
        }

        [DataSourceProperty]
        public string BandSuperEgoLabel
        {
            get => _bandSuperEgoLabel;
            set { if (value != _bandSuperEgoLabel) { _bandSuperEgoLabel = value; OnPropertyChangedWithValue(value, "BandSuperEgoLabel"); } }
        }

        [DataSourceProperty]
        public string CardRowHeader
        {
            get => _cardRowHeader;
            set { if (value != _cardRowHeader) { _cardRowHeader = value; OnPropertyChangedWithValue(value, "CardRowHeader"); } }
        }

        [DataSourceProperty]
        public float IdIndexValue
        {
            get => _idIndexValue;
            // Float setters use exact equality. For example, 0.5f replacing 0.5f is skipped, but
            // 0.50001f replacing 0.5f notifies. A NaN never equals itself, so assigning NaN
            // notifies on every call.
            set { if (value != _idIndexValue) { _idIndexValue = value; OnPropertyChangedWithValue(value, "IdIndexValue"); } }
        }

        [DataSourceProperty]
        public float EgoIndexValue
        {
            get => _egoIndexValue;
            set { if (value != _egoIndexValue) { _egoIndexValue = value; OnPropertyChangedWithValue(value, "EgoIndexValue"); } }
        }

        [DataSourceProperty]
        public float SuperEgoIndexValue
        {
            get => _superEgoIndexValue;
            set { if (value != _superEgoIndexValue) { _superEgoIndexValue = value; OnPropertyChangedWithValue(value, "SuperEgoIndexValue"); } }
        }

        [DataSourceProperty]
        public string IdIndexText
        {
            get => _idIndexText;
            set { if (value != _idIndexText) { _idIndexText = value; OnPropertyChangedWithValue(value, "IdIndexText"); } }
        }

        [DataSourceProperty]
        public string EgoIndexText
        {
            get => _egoIndexText;
            set { if (value != _egoIndexText) { _egoIndexText = value; OnPropertyChangedWithValue(value, "EgoIndexText"); } }
        }

        [DataSourceProperty]
        public string SuperEgoIndexText
        {
            get => _superEgoIndexText;
            set { if (value != _superEgoIndexText) { _superEgoIndexText = value; OnPropertyChangedWithValue(value, "SuperEgoIndexText"); } }
        }

        [DataSourceProperty]
        public string SpiritText
        {
            get => _spiritText;
            // SpiritText and FortuneText have no float counterpart. They are plain strings set
            // only here or through SetTopIndices.
            set { if (value != _spiritText) { _spiritText = value; OnPropertyChangedWithValue(value, "SpiritText"); } }
        }

        [DataSourceProperty]
        public string FortuneText
        {
            get => _fortuneText;
            set { if (value != _fortuneText) { _fortuneText = value; OnPropertyChangedWithValue(value, "FortuneText"); } }
        }

        /// <summary>
        /// Updates the whole top strip in one call: the three floats, then their three texts, then
        /// the two trailing texts. Each property compares on its own, so only changed fields
        /// notify; calling this twice with identical arguments raises nothing the second time.
        /// </summary>
        public void SetTopIndices(float idValue, float egoValue, float superEgoValue, string idText, string egoText, string superEgoText, string spiritText, string fortuneText)
        {
            // Values are written before texts, so between these assignments a widget bound to
            // IdIndexValue already sees the new number while IdIndexText still holds the old text.
            IdIndexValue = idValue;
            EgoIndexValue = egoValue;
            SuperEgoIndexValue = superEgoValue;
            IdIndexText = idText;
            EgoIndexText = egoText;
            SuperEgoIndexText = superEgoText;
            SpiritText = spiritText;
            FortuneText = fortuneText;
        }

        /// <summary>
        /// The per-slot properties are named Card, then the slot number, then the field. Code
        /// reaches them only through the index-based Set methods below, while the movie binds to
        /// these exact names.
        /// </summary>
        [DataSourceProperty]
        public string Card0Name
        {
            get => _card0Name;
            set { if (value != _card0Name) { _card0Name = value; OnPropertyChangedWithValue(value, "Card0Name"); } }
        }

        [DataSourceProperty]
        public string Card0Vector
        {
            get => _card0Vector;
            set { if (value != _card0Vector) { _card0Vector = value; OnPropertyChangedWithValue(value, "Card0Vector"); } }
        }

        [DataSourceProperty]
        public float Card0Fit
        {
            get => _card0Fit;
            // Card fit values use the same exact float comparison as the index values, so
            // resending an identical fit raises nothing.
            set { if (value != _card0Fit) { _card0Fit = value; OnPropertyChangedWithValue(value, "Card0Fit"); } }
        }

        [DataSourceProperty]
        public string Card0Labels
        {
            get => _card0Labels;
            set { if (value != _card0Labels) { _card0Labels = value; OnPropertyChangedWithValue(value, "Card0Labels"); } }
        }

        [DataSourceProperty]
        public string Card0Values
        {
            get => _card0Values;
            set { if (value != _card0Values) { _card0Values = value; OnPropertyChangedWithValue(value, "Card0Values"); } }
        }

        [DataSourceProperty]
        public string Card0ButtonLabel
        {
            get => _card0ButtonLabel;
            // The button label is written both by SetCardContent and by SetCardButtonLabel, and
            // whichever of the two runs last decides the shown text.
            set { if (value != _card0ButtonLabel) { _card0ButtonLabel = value; OnPropertyChangedWithValue(value, "Card0ButtonLabel"); } }
        }

        [DataSourceProperty]
        public string Card1Name
        {
            get => _card1Name;
            set { if (value != _card1Name) { _card1Name = value; OnPropertyChangedWithValue(value, "Card1Name"); } }
        }

        [DataSourceProperty]
        public string Card1Vector
        {
            get => _card1Vector;
            set { if (value != _card1Vector) { _card1Vector = value; OnPropertyChangedWithValue(value, "Card1Vector"); } }
        }

        [DataSourceProperty]
        public float Card1Fit
        {
            get => _card1Fit;
            set { if (value != _card1Fit) { _card1Fit = value; OnPropertyChangedWithValue(value, "Card1Fit"); } }
        }

        [DataSourceProperty]
        public string Card1Labels
        {
            get => _card1Labels;
            set { if (value != _card1Labels) { _card1Labels = value; OnPropertyChangedWithValue(value, "Card1Labels"); } }
        }

        [DataSourceProperty]
        public string Card1Values
        {
            get => _card1Values;
            set { if (value != _card1Values) { _card1Values = value; OnPropertyChangedWithValue(value, "Card1Values"); } }
        }

        [DataSourceProperty]
        public string Card1ButtonLabel
        {
            get => _card1ButtonLabel;
            set { if (value != _card1ButtonLabel) { _card1ButtonLabel = value; OnPropertyChangedWithValue(value, "Card1ButtonLabel"); } }
        }

        [DataSourceProperty]
        public string Card2Name
        {
            get => _card2Name;
            set { if (value != _card2Name) { _card2Name = value; OnPropertyChangedWithValue(value, "Card2Name"); } }
        }

        [DataSourceProperty]
        public string Card2Vector
        {
            get => _card2Vector;
            set { if (value != _card2Vector) { _card2Vector = value; OnPropertyChangedWithValue(value, "Card2Vector"); } }
        }

        [DataSourceProperty]
        public float Card2Fit
        {
            get => _card2Fit;
            set { if (value != _card2Fit) { _card2Fit = value; OnPropertyChangedWithValue(value, "Card2Fit"); } }
        }

        [DataSourceProperty]
        public string Card2Labels
        {
            get => _card2Labels;
            set { if (value != _card2Labels) { _card2Labels = value; OnPropertyChangedWithValue(value, "Card2Labels"); } }
        }

        [DataSourceProperty]
        public string Card2Values
        {
            get => _card2Values;
            set { if (value != _card2Values) { _card2Values = value; OnPropertyChangedWithValue(value, "Card2Values"); } }
        }

        [DataSourceProperty]
        public string Card2ButtonLabel
        {
            get => _card2ButtonLabel;
            set { if (value != _card2ButtonLabel) { _card2ButtonLabel = value; OnPropertyChangedWithValue(value, "Card2ButtonLabel"); } }
        }

        [DataSourceProperty]
        public string Card3Name
        {
            get => _card3Name;
            set { if (value != _card3Name) { _card3Name = value; OnPropertyChangedWithValue(value, "Card3Name"); } }
        }

        [DataSourceProperty]
        public string Card3Vector
        {
            get => _card3Vector;
            set { if (value != _card3Vector) { _card3Vector = value; OnPropertyChangedWithValue(value, "Card3Vector"); } }
        }

        [DataSourceProperty]
        public float Card3Fit
        {
            get => _card3Fit;
            set { if (value != _card3Fit) { _card3Fit = value; OnPropertyChangedWithValue(value, "Card3Fit"); } }
        }

        [DataSourceProperty]
        public string Card3Labels
        {
            get => _card3Labels;
            set { if (value != _card3Labels) { _card3Labels = value; OnPropertyChangedWithValue(value, "Card3Labels"); } }
        }

        [DataSourceProperty]
        public string Card3Values
        {
            get => _card3Values;
            set { if (value != _card3Values) { _card3Values = value; OnPropertyChangedWithValue(value, "Card3Values"); } }
        }

        [DataSourceProperty]
        public string Card3ButtonLabel
        {
            get => _card3ButtonLabel;
            set { if (value != _card3ButtonLabel) { _card3ButtonLabel = value; OnPropertyChangedWithValue(value, "Card3ButtonLabel"); } }
        }

        [DataSourceProperty]
        public string Card4Name
        {
            get => _card4Name;
            set { if (value != _card4Name) { _card4Name = value; OnPropertyChangedWithValue(value, "Card4Name"); } }
        }

        [DataSourceProperty]
        public string Card4Vector
        {
            get => _card4Vector;
            set { if (value != _card4Vector) { _card4Vector = value; OnPropertyChangedWithValue(value, "Card4Vector"); } }
        }

        [DataSourceProperty]
        public float Card4Fit
        {
            get => _card4Fit;
            set { if (value != _card4Fit) { _card4Fit = value; OnPropertyChangedWithValue(value, "Card4Fit"); } }
        }

        [DataSourceProperty]
        public string Card4Labels
        {
            get => _card4Labels;
            set { if (value != _card4Labels) { _card4Labels = value; OnPropertyChangedWithValue(value, "Card4Labels"); } }
        }

        [DataSourceProperty]
        public string Card4Values
        {
            get => _card4Values;
            set { if (value != _card4Values) { _card4Values = value; OnPropertyChangedWithValue(value, "Card4Values"); } }
        }

        [DataSourceProperty]
        public string Card4ButtonLabel
        {
            get => _card4ButtonLabel;
            set { if (value != _card4ButtonLabel) { _card4ButtonLabel = value; OnPropertyChangedWithValue(value, "Card4ButtonLabel"); } }
        }

        [DataSourceProperty]
        public string Card5Name
        {
            get => _card5Name;
            set { if (value != _card5Name) { _card5Name = value; OnPropertyChangedWithValue(value, "Card5Name"); } }
        }

        [DataSourceProperty]
        public string Card5Vector
        {
            get => _card5Vector;
            set { if (value != _card5Vector) { _card5Vector = value; OnPropertyChangedWithValue(value, "Card5Vector"); } }
        }

        [DataSourceProperty]
        public float Card5Fit
        {
            get => _card5Fit;
            set { if (value != _card5Fit) { _card5Fit = value; OnPropertyChangedWithValue(value, "Card5Fit"); } }
        }

        [DataSourceProperty]
        public string Card5Labels
        {
            get => _card5Labels;
            set { if (value != _card5Labels) { _card5Labels = value; OnPropertyChangedWithValue(value, "Card5Labels"); } }
        }

        [DataSourceProperty]
        public string Card5Values
        {
            get => _card5Values;
            set { if (value != _card5Values) { _card5Values = value; OnPropertyChangedWithValue(value, "Card5Values"); } }
        }

        [DataSourceProperty]
        public string Card5ButtonLabel
        {
            get => _card5ButtonLabel;
            set { if (value != _card5ButtonLabel) { _card5ButtonLabel = value; OnPropertyChangedWithValue(value, "Card5ButtonLabel"); } }
        }

        /// <summary>
        /// Dimmed flags are kept apart from card content, so a caller can dim or undim a slot
        /// without resending its name, vector, fit, labels or values.
        /// </summary>
        [DataSourceProperty]
        public bool Card0Dimmed
        {
            get => _card0Dimmed;
            set { if (value != _card0Dimmed) { _card0Dimmed = value; OnPropertyChangedWithValue(value, "Card0Dimmed"); } }
        }

        [DataSourceProperty]
        public bool Card1Dimmed
        {
            get => _card1Dimmed;
            set { if (value != _card1Dimmed) { _card1Dimmed = value; OnPropertyChangedWithValue(value, "Card1Dimmed"); } }
        }

        [DataSourceProperty]
        public bool Card2Dimmed
        {
            get => _card2Dimmed;
            set { if (value != _card2Dimmed) { _card2Dimmed = value; OnPropertyChangedWithValue(value, "Card2Dimmed"); } }
        }

        [DataSourceProperty]
        public bool Card3Dimmed
        {
            get => _card3Dimmed;
            set { if (value != _card3Dimmed) { _card3Dimmed = value; OnPropertyChangedWithValue(value, "Card3Dimmed"); } }
        }

        [DataSourceProperty]
        public bool Card4Dimmed
        {
            get => _card4Dimmed;
            set { if (value != _card4Dimmed) { _card4Dimmed = value; OnPropertyChangedWithValue(value, "Card4Dimmed"); } }
        }

        [DataSourceProperty]
        public bool Card5Dimmed
        {
            get => _card5Dimmed;
            set { if (value != _card5Dimmed) { _card5Dimmed = value; OnPropertyChangedWithValue(value, "Card5Dimmed"); } }
        }

        /// <summary>
        /// Routes one card's six content fields to a slot. Index 2 writes Card2Name through
        /// Card2ButtonLabel. An index outside 0 to 5, such as -1 or 6, matches no case, so the call
        /// changes nothing and reports nothing. The slot's dimmed flag is left as it was.
        /// </summary>
        public void SetCardContent(int index, string name, string vector, float fit, string labels, string values, string buttonLabel)
        {
            switch (index)
            {
                case 0:
                    // Fields are assigned in the order name, vector, fit, labels, values, button
                    // label, and each raises its own notification only if its value changed.
                    Card0Name = name; Card0Vector = vector; Card0Fit = fit; Card0Labels = labels; Card0Values = values; Card0ButtonLabel = buttonLabel;
                    break;
                case 1:
                    Card1Name = name; Card1Vector = vector; Card1Fit = fit; Card1Labels = labels; Card1Values = values; Card1ButtonLabel = buttonLabel;
                    break;
                case 2:
                    Card2Name = name; Card2Vector = vector; Card2Fit = fit; Card2Labels = labels; Card2Values = values; Card2ButtonLabel = buttonLabel;
                    break;
                case 3:
                    Card3Name = name; Card3Vector = vector; Card3Fit = fit; Card3Labels = labels; Card3Values = values; Card3ButtonLabel = buttonLabel;
                    break;
                case 4:
                    Card4Name = name; Card4Vector = vector; Card4Fit = fit; Card4Labels = labels; Card4Values = values; Card4ButtonLabel = buttonLabel;
                    break;
                case 5:
                    Card5Name = name; Card5Vector = vector; Card5Fit = fit; Card5Labels = labels; Card5Values = values; Card5ButtonLabel = buttonLabel;
                    break;
            }
        }

        /// <summary>
        /// Sets only one slot's dimmed flag. Out-of-range indices fall through the switch and are
        /// ignored, as in SetCardContent.
        /// </summary>
        public void SetCardDimmed(int index, bool dimmed)
        {
            switch (index)
            {
                case 0: Card0Dimmed = dimmed; break;
                case 1: Card1Dimmed = dimmed; break;
                case 2: Card2Dimmed = dimmed; break;
                case 3: Card3Dimmed = dimmed; break;
                case 4: Card4Dimmed = dimmed; break;
                case 5: Card5Dimmed = dimmed; break;
            }
        }

        /// <summary>
        /// Replaces just one slot's button text and leaves the other five content fields as
        /// SetCardContent left them. An index outside 0 to 5 is ignored.
        /// </summary>
        public void SetCardButtonLabel(int index, string buttonLabel)
        {
            switch (index)
            {
                case 0: Card0ButtonLabel = buttonLabel; break;
                case 1: Card1ButtonLabel = buttonLabel; break;
                case 2: Card2ButtonLabel = buttonLabel; break;
                case 3: Card3ButtonLabel = buttonLabel; break;
                case 4: Card4ButtonLabel = buttonLabel; break;
                case 5: Card5ButtonLabel = buttonLabel; break;
            }
        }

        /// <summary>
        /// Each slot has its own parameterless method forwarding a fixed number, so ExecuteSelect3
        /// always reports 3. That holds whatever the slot currently shows, including an empty or
        /// dimmed card.
        /// </summary>
        public void ExecuteSelect0() => SelectRequested?.Invoke(0);
        public void ExecuteSelect1() => SelectRequested?.Invoke(1);
        public void ExecuteSelect2() => SelectRequested?.Invoke(2);
        public void ExecuteSelect3() => SelectRequested?.Invoke(3);
        public void ExecuteSelect4() => SelectRequested?.Invoke(4);
        public void ExecuteSelect5() => SelectRequested?.Invoke(5);
        /// <summary>
        /// The primary button only raises ConfirmRequested. Nothing here checks that a card was
        /// selected first.
        /// </summary>
        public void ExecutePrimary() => ConfirmRequested?.Invoke();
        /// <summary>
        /// Abstain only raises its event. Nothing here closes the screen or clears any card state.
        /// </summary>
        public void ExecuteAbstain() => AbstainRequested?.Invoke();
    }
}
