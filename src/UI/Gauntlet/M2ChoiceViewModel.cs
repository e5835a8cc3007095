/*
 * Acts as a Gauntlet view model for a choice screen: a header and action bar, up to seven
 * selectable slots, and an optional numeric keypad input. The owning code pushes state in through
 * SetHeader, SetSlot, SetSlotFill and SetNumberMode. Each bound property raises a change
 * notification only when its value actually differs. The view model holds no selection or number
 * logic of its own. Every Execute method just raises an event carrying a fixed argument, and the
 * subscriber decides what happens and writes the new state back through the setters.
 */
using TaleWorlds.Library;

namespace CalradiaRoundtable.UI.Gauntlet
{
    /// <summary>
    /// Extends the TaleWorlds ViewModel so the DataSourceProperty members below can be bound by a
    /// Gauntlet view, and OnPropertyChangedWithValue can push each change to it.
    /// </summary>
    public class M2ChoiceViewModel : ViewModel
    {
        /// <summary>
        /// Backing fields for the keypad read-out start empty and stay that way until SetNumberMode
        /// or the InputText, InputUnit and InputRange setters are called.
        /// </summary>
        private string _inputText = "";
        private string _inputUnit = "";
        private string _inputRange = "";

        // Header + action bar
        private string _title = "";
        private string _headLine = "";
        private string _subLine = "";
        private string _subRight = "";
        private string _detail = "";
        private string _primaryLabel = "";
        private string _cancelLabel = "";
        /// <summary>
        /// These labels are resolved through Core.Localizer once, when the instance is constructed.
        /// A later change in what Localizer returns reaches the view only if the matching setter is
        /// called again.
        /// </summary>
        private string _prevPageLabel = Core.Localizer.Get("m2_prev_page");
        private string _nextPageLabel = Core.Localizer.Get("m2_next_page");
        private string _backspaceLabel = Core.Localizer.Get("m2_keypad_backspace");
        private string _clearLabel = Core.Localizer.Get("m2_keypad_clear");
        /// <summary>
        /// The pager starts hidden, but Cancel starts visible. This matches the default of
        /// SetHeader's cancelVisible parameter, so a header set without that argument keeps Cancel
        /// shown.
        /// </summary>
        private bool _pagerVisible;
        private bool _cancelVisible = true;

        /// <summary>
        /// The keypad starts off. NumberMode is the only flag here that switches it, through
        /// SetNumberMode or its own setter.
        /// </summary>
        private bool _numberMode;
        private string _slot0Name = "";
        private string _slot0Hint = " ";
        /// <summary>
        /// Every slot starts with the same fill string, and its hint starts as a single space
        /// rather than an empty string. SetSlot and SetSlotFill overwrite both.
        /// </summary>
        private string _slot0Fill = "#FFF0DBFF";
        private bool _slot0Visible;
        private string _slot1Name = "";
        private string _slot1Hint = " ";
        private string _slot1Fill = "#FFF0DBFF";
        private bool _slot1Visible;

        private string _slot2Name = "";
        private string _slot2Hint = " ";
        private string _slot2Fill = "#FFF0DBFF";
        private bool _slot2Visible;
        private string _slot3Name = "";
        private string _slot3Hint = " ";
        private string _slot3Fill = "#FFF0DBFF";
        private bool _slot3Visible;

        private string _slot4Name = "";
        private string _slot4Hint = " ";
        private string _slot4Fill = "#FFF0DBFF";
        private bool _slot4Visible;
        private string _slot5Name = "";
        private string _slot5Hint = " ";
        private string _slot5Fill = "#FFF0DBFF";
        private bool _slot5Visible;

        private string _slot6Name = "";
        private string _slot6Hint = " ";
        private string _slot6Fill = "#FFF0DBFF";
        private bool _slot6Visible;

        /// <summary>
        /// ChoiceRequested, DigitRequested and StepRequested carry an int whose meaning is fixed by
        /// the Execute method that raises it: slot index 0 to 6, digit 0 to 9, or step -10, -1, 1
        /// or 10.
        /// </summary>
        public event System.Action<int> ChoiceRequested;
        public event System.Action PrimaryRequested;
        public event System.Action CancelRequested;
        public event System.Action PrevPageRequested;
        public event System.Action NextPageRequested;
        public event System.Action<int> DigitRequested;
        public event System.Action BackspaceRequested;
        public event System.Action ClearRequested;
        public event System.Action<int> StepRequested;

        /// <summary>
        /// Every property below follows one pattern. The string or bool is compared with its
        /// backing field, and the field is written and the named property is notified only on a
        /// change. Setting Title to its current text therefore raises nothing. Setting it to null
        /// when it holds "" does notify, because null differs from "".
        /// </summary>
        [DataSourceProperty]
        public string Title { get => _title; set { if (value != _title) { _title = value; OnPropertyChangedWithValue(value, "Title"); } } }
        [DataSourceProperty]
        public string HeadLine { get => _headLine; set { if (value != _headLine) { _headLine = value; OnPropertyChangedWithValue(value, "HeadLine"); } } }
        [DataSourceProperty]
        public string SubLine { get => _subLine; set { if (value != _subLine) { _subLine = value; OnPropertyChangedWithValue(value, "SubLine"); } } }
        [DataSourceProperty]
        public string SubRight { get => _subRight; set { if (value != _subRight) { _subRight = value; OnPropertyChangedWithValue(value, "SubRight"); } } }
        [DataSourceProperty]
        public string Detail { get => _detail; set { if (value != _detail) { _detail = value; OnPropertyChangedWithValue(value, "Detail"); } } }
        [DataSourceProperty]
        public string PrimaryLabel { get => _primaryLabel; set { if (value != _primaryLabel) { _primaryLabel = value; OnPropertyChangedWithValue(value, "PrimaryLabel"); } } }
        [DataSourceProperty]
        public string CancelLabel { get => _cancelLabel; set { if (value != _cancelLabel) { _cancelLabel = value; OnPropertyChangedWithValue(value, "CancelLabel"); } } }
        [DataSourceProperty]
        public string PrevPageLabel { get => _prevPageLabel; set { if (value != _prevPageLabel) { _prevPageLabel = value; OnPropertyChangedWithValue(value, "PrevPageLabel"); } } }
        [DataSourceProperty]
        public string NextPageLabel { get => _nextPageLabel; set { if (value != _nextPageLabel) { _nextPageLabel = value; OnPropertyChangedWithValue(value, "NextPageLabel"); } } }
        [DataSourceProperty]
        public string BackspaceLabel { get => _backspaceLabel; set { if (value != _backspaceLabel) { _backspaceLabel = value; OnPropertyChangedWithValue(value, "BackspaceLabel"); } } }
        [DataSourceProperty]
        public string ClearLabel { get => _clearLabel; set { if (value != _clearLabel) { _clearLabel = value; OnPropertyChangedWithValue(value, "ClearLabel"); } } }
        [DataSourceProperty]
        public bool PagerVisible { get => _pagerVisible; set { if (value != _pagerVisible) { _pagerVisible = value; OnPropertyChangedWithValue(value, "PagerVisible"); } } }
        [DataSourceProperty]
        public bool CancelVisible { get => _cancelVisible; set { if (value != _cancelVisible) { _cancelVisible = value; OnPropertyChangedWithValue(value, "CancelVisible"); } } }
        /// <summary>
        /// NumberMode is exposed separately from the input strings, so the view can switch keypad
        /// layout on this flag alone.
        /// </summary>
        [DataSourceProperty]
        public bool NumberMode { get => _numberMode; set { if (value != _numberMode) { _numberMode = value; OnPropertyChangedWithValue(value, "NumberMode"); } } }
        /// <summary>
        /// The view model never edits InputText itself. Digit, backspace, clear and step presses
        /// only raise events, and the subscriber must write the resulting text back here or through
        /// SetNumberMode.
        /// </summary>
        [DataSourceProperty]
        public string InputText { get => _inputText; set { if (value != _inputText) { _inputText = value; OnPropertyChangedWithValue(value, "InputText"); } } }
        [DataSourceProperty]
        public string InputUnit { get => _inputUnit; set { if (value != _inputUnit) { _inputUnit = value; OnPropertyChangedWithValue(value, "InputUnit"); } } }
        [DataSourceProperty]
        public string InputRange { get => _inputRange; set { if (value != _inputRange) { _inputRange = value; OnPropertyChangedWithValue(value, "InputRange"); } } }

        /// <summary>
        /// Sets the keypad flag and its three display strings in one call. Each assignment notifies
        /// on its own, so the view can see NumberMode change before the text updates. Passing on as
        /// false still stores the given text, unit and range.
        /// </summary>
        public void SetNumberMode(bool on, string text, string unit, string range)
        {
            NumberMode = on;
            InputText = text;
            InputUnit = unit;
            InputRange = range;
        }

        /// <summary>
        /// Replaces the whole header and action bar at once. Any argument equal to the current
        /// value produces no notification for that property. Omitting cancelVisible resets Cancel
        /// to visible, even if an earlier call hid it.
        /// </summary>
        public void SetHeader(string title, string headLine, string subLine,
            string subRight, string detail, string primaryLabel, string cancelLabel,
            bool pagerVisible, bool cancelVisible = true)
        {
            Title = title;
            HeadLine = headLine;
            SubLine = subLine;
            SubRight = subRight;
            Detail = detail;
            PrimaryLabel = primaryLabel;
            CancelLabel = cancelLabel;
            // The pager flag only controls whether the previous and next buttons are shown. Paging
            // itself is left to whoever handles PrevPageRequested and NextPageRequested.
            PagerVisible = pagerVisible;
            CancelVisible = cancelVisible;
        }

        /// <summary>
        /// The seven slots are exposed as separate flat properties, Slot0 to Slot6, each with Name,
        /// Hint, Fill and Visible. A slot added here also needs a backing field, a case in SetSlot
        /// and SetSlotFill, and an ExecuteChoice method.
        /// </summary>
        [DataSourceProperty]
        public string Slot0Name { get => _slot0Name; set { if (value != _slot0Name) { _slot0Name = value; OnPropertyChangedWithValue(value, "Slot0Name"); } } }
        [DataSourceProperty]
        public string Slot0Hint { get => _slot0Hint; set { if (value != _slot0Hint) { _slot0Hint = value; OnPropertyChangedWithValue(value, "Slot0Hint"); } } }
        [DataSourceProperty]
        public string Slot0Fill { get => _slot0Fill; set { if (value != _slot0Fill) { _slot0Fill = value; OnPropertyChangedWithValue(value, "Slot0Fill"); } } }
        [DataSourceProperty]
        public bool Slot0Visible { get => _slot0Visible; set { if (value != _slot0Visible) { _slot0Visible = value; OnPropertyChangedWithValue(value, "Slot0Visible"); } } }
        [DataSourceProperty]
        public string Slot1Name { get => _slot1Name; set { if (value != _slot1Name) { _slot1Name = value; OnPropertyChangedWithValue(value, "Slot1Name"); } } }
        [DataSourceProperty]
        public string Slot1Hint { get => _slot1Hint; set { if (value != _slot1Hint) { _slot1Hint = value; OnPropertyChangedWithValue(value, "Slot1Hint"); } } }
        [DataSourceProperty]
        public string Slot1Fill { get => _slot1Fill; set { if (value != _slot1Fill) { _slot1Fill = value; OnPropertyChangedWithValue(value, "Slot1Fill"); } } }
        [DataSourceProperty]
        public bool Slot1Visible { get => _slot1Visible; set { if (value != _slot1Visible) { _slot1Visible = value; OnPropertyChangedWithValue(value, "Slot1Visible"); } } }

        [DataSourceProperty]
        public string Slot2Name { get => _slot2Name; set { if (value != _slot2Name) { _slot2Name = value; OnPropertyChangedWithValue(value, "Slot2Name"); } } }
        [DataSourceProperty]
        public string Slot2Hint { get => _slot2Hint; set { if (value != _slot2Hint) { _slot2Hint = value; OnPropertyChangedWithValue(value, "Slot2Hint"); } } }
        [DataSourceProperty]
        public string Slot2Fill { get => _slot2Fill; set { if (value != _slot2Fill) { _slot2Fill = value; OnPropertyChangedWithValue(value, "Slot2Fill"); } } }
        [DataSourceProperty]
        public bool Slot2Visible { get => _slot2Visible; set { if (value != _slot2Visible) { _slot2Visible = value; OnPropertyChangedWithValue(value, "Slot2Visible"); } } }
        [DataSourceProperty]
        public string Slot3Name { get => _slot3Name; set { if (value != _slot3Name) { _slot3Name = value; OnPropertyChangedWithValue(value, "Slot3Name"); } } }
        [DataSourceProperty]
        public string Slot3Hint { get => _slot3Hint; set { if (value != _slot3Hint) { _slot3Hint = value; OnPropertyChangedWithValue(value, "Slot3Hint"); } } }
        [DataSourceProperty]
        public string Slot3Fill { get => _slot3Fill; set { if (value != _slot3Fill) { _slot3Fill = value; OnPropertyChangedWithValue(value, "Slot3Fill"); } } }
        [DataSourceProperty]
        public bool Slot3Visible { get => _slot3Visible; set { if (value != _slot3Visible) { _slot3Visible = value; OnPropertyChangedWithValue(value, "Slot3Visible"); } } }

        [DataSourceProperty]
        public string Slot4Name { get => _slot4Name; set { if (value != _slot4Name) { _slot4Name = value; OnPropertyChangedWithValue(value, "Slot4Name"); } } }
        [DataSourceProperty]
        public string Slot4Hint { get => _slot4Hint; set { if (value != _slot4Hint) { _slot4Hint = value; OnPropertyChangedWithValue(value, "Slot4Hint"); } } }
        [DataSourceProperty]
        public string Slot4Fill { get => _slot4Fill; set { if (value != _slot4Fill) { _slot4Fill = value; OnPropertyChangedWithValue(value, "Slot4Fill"); } } }
        [DataSourceProperty]
        public bool Slot4Visible { get => _slot4Visible; set { if (value != _slot4Visible) { _slot4Visible = value; OnPropertyChangedWithValue(value, "Slot4Visible"); } } }
        [DataSourceProperty]
        public string Slot5Name { get => _slot5Name; set { if (value != _slot5Name) { _slot5Name = value; OnPropertyChangedWithValue(value, "Slot5Name"); } } }
        [DataSourceProperty]
        public string Slot5Hint { get => _slot5Hint; set { if (value != _slot5Hint) { _slot5Hint = value; OnPropertyChangedWithValue(value, "Slot5Hint"); } } }
        [DataSourceProperty]
        public string Slot5Fill { get => _slot5Fill; set { if (value != _slot5Fill) { _slot5Fill = value; OnPropertyChangedWithValue(value, "Slot5Fill"); } } }
        [DataSourceProperty]
        public bool Slot5Visible { get => _slot5Visible; set { if (value != _slot5Visible) { _slot5Visible = value; OnPropertyChangedWithValue(value, "Slot5Visible"); } } }

        [DataSourceProperty]
        public string Slot6Name { get => _slot6Name; set { if (value != _slot6Name) { _slot6Name = value; OnPropertyChangedWithValue(value, "Slot6Name"); } } }
        [DataSourceProperty]
        public string Slot6Hint { get => _slot6Hint; set { if (value != _slot6Hint) { _slot6Hint = value; OnPropertyChangedWithValue(value, "Slot6Hint"); } } }
        [DataSourceProperty]
        public string Slot6Fill { get => _slot6Fill; set { if (value != _slot6Fill) { _slot6Fill = value; OnPropertyChangedWithValue(value, "Slot6Fill"); } } }
        [DataSourceProperty]
        public bool Slot6Visible { get => _slot6Visible; set { if (value != _slot6Visible) { _slot6Visible = value; OnPropertyChangedWithValue(value, "Slot6Visible"); } } }

        /// <summary>
        /// Writes all four properties of one slot in the order name, hint, fill, visible. For
        /// example, SetSlot(2, name, hint, fill, false) hides slot 2 but still stores its text and
        /// fill.
        /// </summary>
        public void SetSlot(int index, string name, string hint, string fill, bool visible)
        {
            // There is no default branch, so an index outside 0 to 6 changes nothing and raises no
            // notification. A caller filling more than seven entries sees the extra ones silently
            // dropped.
            switch (index)
            {
                case 0:
                    Slot0Name = name;
                    Slot0Hint = hint;
                    Slot0Fill = fill;
                    Slot0Visible = visible;
                    break;
                case 1:
                    Slot1Name = name;
                    Slot1Hint = hint;
                    Slot1Fill = fill;
                    Slot1Visible = visible;
                    break;
                case 2:
                    Slot2Name = name;
                    Slot2Hint = hint;
                    Slot2Fill = fill;
                    Slot2Visible = visible;
                    break;
                case 3:
                    Slot3Name = name;
                    Slot3Hint = hint;
                    Slot3Fill = fill;
                    Slot3Visible = visible;
                    break;
                case 4:
                    Slot4Name = name;
                    Slot4Hint = hint;
                    Slot4Fill = fill;
                    Slot4Visible = visible;
                    break;
                case 5:
                    Slot5Name = name;
                    Slot5Hint = hint;
                    Slot5Fill = fill;
                    Slot5Visible = visible;
                    break;
                case 6:
                    Slot6Name = name;
                    Slot6Hint = hint;
                    Slot6Fill = fill;
                    Slot6Visible = visible;
                    break;
            }
        }

        /// <summary>
        /// Changes only the fill of one slot and leaves its name, hint and visibility as they are.
        /// As in SetSlot, an index outside 0 to 6 is ignored.
        /// </summary>
        public void SetSlotFill(int index, string fill)
        {
            switch (index)
            {
                case 0: Slot0Fill = fill; break;
                case 1: Slot1Fill = fill; break;
                case 2: Slot2Fill = fill; break;
                case 3: Slot3Fill = fill; break;
                case 4: Slot4Fill = fill; break;
                case 5: Slot5Fill = fill; break;
                case 6: Slot6Fill = fill; break;
            }
        }

        /// <summary>
        /// Each slot command raises ChoiceRequested with its own fixed index. For example, pressing
        /// slot 3 passes 3. This happens whether or not that slot is currently marked visible, and
        /// with no subscriber the null-conditional call does nothing.
        /// </summary>
        public void ExecuteChoice0() { ChoiceRequested?.Invoke(0); }
        public void ExecuteChoice1() { ChoiceRequested?.Invoke(1); }
        public void ExecuteChoice2() { ChoiceRequested?.Invoke(2); }
        public void ExecuteChoice3() { ChoiceRequested?.Invoke(3); }
        public void ExecuteChoice4() { ChoiceRequested?.Invoke(4); }
        public void ExecuteChoice5() { ChoiceRequested?.Invoke(5); }
        public void ExecuteChoice6() { ChoiceRequested?.Invoke(6); }
        /// <summary>
        /// Primary and Cancel carry no data. The subscriber reads whatever state it needs from its
        /// own side, not from this view model.
        /// </summary>
        public void ExecutePrimary() { PrimaryRequested?.Invoke(); }
        public void ExecuteCancel() { CancelRequested?.Invoke(); }
        /// <summary>
        /// Page commands are raised even when PagerVisible is false. The view model does not track
        /// a page number, so the handler must repopulate the slots with SetSlot after changing
        /// page.
        /// </summary>
        public void ExecutePrevPage() { PrevPageRequested?.Invoke(); }
        public void ExecuteNextPage() { NextPageRequested?.Invoke(); }
        /// <summary>
        /// Each keypad key sends its digit as an int from 0 to 9, not as a character. Appending it
        /// to the input and checking it against the range is left to the DigitRequested handler.
        /// </summary>
        public void ExecuteDigit0() { DigitRequested?.Invoke(0); }
        public void ExecuteDigit1() { DigitRequested?.Invoke(1); }
        public void ExecuteDigit2() { DigitRequested?.Invoke(2); }
        public void ExecuteDigit3() { DigitRequested?.Invoke(3); }
        public void ExecuteDigit4() { DigitRequested?.Invoke(4); }
        public void ExecuteDigit5() { DigitRequested?.Invoke(5); }
        public void ExecuteDigit6() { DigitRequested?.Invoke(6); }
        public void ExecuteDigit7() { DigitRequested?.Invoke(7); }
        public void ExecuteDigit8() { DigitRequested?.Invoke(8); }
        public void ExecuteDigit9() { DigitRequested?.Invoke(9); }
        /// <summary>
        /// Backspace and clear are separate events, so the handler can drop one character or reset
        /// the input independently.
        /// </summary>
        public void ExecuteBackspace() { BackspaceRequested?.Invoke(); }
        public void ExecuteClear() { ClearRequested?.Invoke(); }
        /// <summary>
        /// The four step commands send a signed delta, -10, -1, +1 or +10, through one
        /// StepRequested event. For example, pressing the large up step twice raises two events of
        /// 10 each, and the handler is expected to apply and clamp each one before rewriting
        /// InputText.
        /// </summary>
        public void ExecuteStepDownLarge() { StepRequested?.Invoke(-10); }
        public void ExecuteStepDownSmall() { StepRequested?.Invoke(-1); }
        public void ExecuteStepUpSmall() { StepRequested?.Invoke(1); }
        public void ExecuteStepUpLarge() { StepRequested?.Invoke(10); }
    }
}
