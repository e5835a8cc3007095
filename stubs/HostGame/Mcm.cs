// Stand-in for the settings-panel mod (MCM): one settings instance per type, the setting
// attributes the panel reads, and the dropdown value type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MCM.Abstractions.Base.Global
{
    public abstract class GlobalSettings<T> where T : GlobalSettings<T>, new()
    {
        private static T _instance;
        /// <summary>
        /// Instance is a new T with its default values and nothing is loaded or saved, whereas MCM
        /// restores the player's stored settings for it.
        /// </summary>
        public static T Instance => _instance ??= new T();

        public abstract string Id { get; }
        public abstract string DisplayName { get; }
        public virtual string FolderName => "";
        public virtual string SubFolder => "";
    }

    public abstract class AttributeGlobalSettings<T> : GlobalSettings<T> where T : GlobalSettings<T>, new() { }
}

namespace MCM.Abstractions.Attributes
{
    public abstract class BaseSettingPropertyAttribute : Attribute
    {
        protected BaseSettingPropertyAttribute(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; }
        public int Order { get; set; }
        public bool RequireRestart { get; set; } = true;
        public string HintText { get; set; } = "";
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingPropertyGroupAttribute : Attribute
    {
        public SettingPropertyGroupAttribute(string groupName) { GroupName = groupName; }
        public string GroupName { get; }
        public int GroupOrder { get; set; }
    }
}

namespace MCM.Abstractions.Attributes.v2
{
    using MCM.Abstractions.Attributes;

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingPropertyBoolAttribute : BaseSettingPropertyAttribute
    {
        public SettingPropertyBoolAttribute(string displayName) : base(displayName) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingPropertyIntegerAttribute : BaseSettingPropertyAttribute
    {
        /// <summary>
        /// valueFormat is dropped here, while MCM keeps it as ValueFormat to format the shown
        /// number.
        /// </summary>
        public SettingPropertyIntegerAttribute(string displayName, int minValue, int maxValue, string valueFormat = "")
            : base(displayName) { MinValue = minValue; MaxValue = maxValue; }
        public int MinValue { get; }
        public int MaxValue { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingPropertyDropdownAttribute : BaseSettingPropertyAttribute
    {
        public SettingPropertyDropdownAttribute(string displayName) : base(displayName) { }
    }
}

namespace MCM.Common
{
    public class Dropdown<T>
    {
        public Dropdown(IEnumerable<T> values, int selectedIndex)
        {
            Values = values.ToList();
            SelectedIndex = selectedIndex;
        }

        public List<T> Values { get; }
        public int SelectedIndex { get; set; }

        /// <summary>Setting a value that is not in the list leaves the selection as it was.</summary>
        public T SelectedValue
        {
            get => SelectedIndex >= 0 && SelectedIndex < Values.Count ? Values[SelectedIndex] : default;
            set { int i = Values.IndexOf(value); if (i >= 0) SelectedIndex = i; }
        }

        public override string ToString() => SelectedValue?.ToString() ?? "";
    }
}
