// Stand-in for the host game: TaleWorlds.Library (vectors, colours, read-only lists, messages,
// inquiries, view models). Messages and inquiries are handed to HostUi, which the console host
// prints and answers.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float x, y;
        public Vec2(float x, float y) { this.x = x; this.y = y; }
        public float Distance(Vec2 v) => (float)Math.Sqrt((x - v.x) * (x - v.x) + (y - v.y) * (y - v.y));
        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator /(Vec2 a, float f) => new Vec2(a.x / f, a.y / f);
        public override string ToString() => $"({x:0.#}, {y:0.#})";
    }

    public struct Color
    {
        public float Red, Green, Blue, Alpha;
        public Color(float red, float green, float blue, float alpha = 1f) { Red = red; Green = green; Blue = blue; Alpha = alpha; }
    }

    /// <summary>
    /// Deriving from List&lt;T&gt; leaves Add, Remove and the indexer setter open to callers, which
    /// the host's read-only list does not offer.
    /// </summary>
    public class MBReadOnlyList<T> : List<T>
    {
        public MBReadOnlyList() { }
        public MBReadOnlyList(IEnumerable<T> items) : base(items) { }
    }

    public class InformationMessage
    {
        public string Information { get; }
        public Color Color { get; }
        public InformationMessage(string information) : this(information, new Color(1f, 1f, 1f)) { }
        public InformationMessage(string information, Color color) { Information = information; Color = color; }
    }

    public class TextInquiryData
    {
        public string TitleText, Text, AffirmativeText, NegativeText, DefaultInputText;
        public bool IsAffirmativeOptionShown, IsNegativeOptionShown;
        public Action<string> AffirmativeAction;
        public Action NegativeAction;
        public TextInquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown,
            string affirmativeText, string negativeText, Action<string> affirmativeAction, Action negativeAction,
            bool shouldInputBeObfuscated = false, Func<string, Tuple<bool, string>> textCondition = null,
            string soundEventPath = "", string defaultInputText = "")
        {
            TitleText = titleText; Text = text; IsAffirmativeOptionShown = isAffirmativeOptionShown;
            IsNegativeOptionShown = isNegativeOptionShown; AffirmativeText = affirmativeText; NegativeText = negativeText;
            AffirmativeAction = affirmativeAction; NegativeAction = negativeAction; DefaultInputText = defaultInputText;
        }
    }

    public class InquiryData
    {
        public string TitleText, Text, AffirmativeText, NegativeText;
        public bool IsAffirmativeOptionShown, IsNegativeOptionShown;
        public Action AffirmativeAction, NegativeAction;
        /// <summary>
        /// expireTime and timeoutAction are dropped, so an inquiry here never times out, while the
        /// host calls timeoutAction once expireTime has passed.
        /// </summary>
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown,
            string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction,
            string soundEventPath = "", float expireTime = 0f, Action timeoutAction = null)
        {
            TitleText = titleText; Text = text; IsAffirmativeOptionShown = isAffirmativeOptionShown;
            IsNegativeOptionShown = isNegativeOptionShown; AffirmativeText = affirmativeText; NegativeText = negativeText;
            AffirmativeAction = affirmativeAction; NegativeAction = negativeAction;
        }
    }

    public static class InformationManager
    {
        /// <summary>
        /// Only the text reaches HostUi and the colour is lost, whereas the host shows the message
        /// in its colour.
        /// </summary>
        public static void DisplayMessage(InformationMessage message) => HostUi.Message(message?.Information);
        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false, bool prioritize = false) => HostUi.Show(data);
        public static void ShowTextInquiry(TextInquiryData data, bool pauseGameActiveState = false, bool prioritize = false) => HostUi.Show(data);
    }

    /// <summary>
    /// The host's message feed and its one open inquiry. The console host prints each as it comes
    /// and answers the open inquiry by typed commands.
    /// </summary>
    public static class HostUi
    {
        public static object OpenInquiry { get; private set; }
        public static event Action<string> Printed;

        public static void Message(string text) => Printed?.Invoke(text);

        public static void Show(object inquiry)
        {
            if (OpenInquiry != null) Queue.Add(inquiry); else { OpenInquiry = inquiry; Opened?.Invoke(inquiry); }
        }

        private static readonly List<object> Queue = new List<object>();
        public static event Action<object> Opened;

        /// <summary>Closes the open inquiry and opens the next queued one.</summary>
        public static void Close()
        {
            OpenInquiry = null;
            if (Queue.Count == 0) return;
            var next = Queue[0];
            Queue.RemoveAt(0);
            Show(next);
        }

        public static void Clear() { OpenInquiry = null; Queue.Clear(); }
    }

    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChangedWithValue<T>(T value, string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DataSourcePropertyAttribute : Attribute { }
}
