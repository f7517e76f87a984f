// Stand-in for the optional in-game settings mod (RiskOfOptions): it keeps the options and mod
// descriptions that plugins register, so the host can list them and press their buttons.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.Options;
using UnityEngine.Events;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> Options = new List<BaseOption>();
        public static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>(); // mod GUID -> text

        /// <summary>
        /// Unlike RiskOfOptions, which adds each option to its in-game settings menu, this stub
        /// only stamps the mod GUID and name on the option and appends it to Options, with no check
        /// for duplicates.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            option.ModGuid = modGuid;
            option.ModName = modName;
            Options.Add(option);
        }

        public static void SetModDescription(string description, string modGuid, string modName) => Descriptions[modGuid] = description;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public string ModGuid, ModName;
        public string Name, Category, Description;
        public ConfigEntryBase Entry; // null for buttons
        protected BaseOption(ConfigEntryBase entry)
        {
            Entry = entry;
            Name = entry.Definition.Key;
            Category = entry.Definition.Section;
            Description = entry.Description.Description;
        }
        protected BaseOption() { }
    }

    public class CheckBoxOption : BaseOption { public CheckBoxOption(ConfigEntry<bool> e) : base(e) { } }
    public class IntFieldOption : BaseOption { public IntFieldOption(ConfigEntry<int> e) : base(e) { } }
    public class FloatFieldOption : BaseOption { public FloatFieldOption(ConfigEntry<float> e) : base(e) { } }
    public class StringInputFieldOption : BaseOption { public StringInputFieldOption(ConfigEntry<string> e) : base(e) { } }
    public class ChoiceOption : BaseOption { public ChoiceOption(ConfigEntryBase e) : base(e) { } }

    public class GenericButtonOption : BaseOption
    {
        public string ButtonText;
        readonly UnityAction onPressed;
        public GenericButtonOption(string name, string category, string description, string buttonText, UnityAction onButtonPressed)
        {
            Name = name; Category = category; Description = description; ButtonText = buttonText; onPressed = onButtonPressed;
        }
        public void Press() => onPressed?.Invoke();
    }
}
