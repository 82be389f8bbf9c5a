// Stand-in for the options mod (RiskOfOptions): keeps the registered description and options so a
// host's menu can list them, set their values and press the button.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;
using UnityEngine.Events;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static string Description { get; private set; }
        public static List<BaseOption> Options { get; } = new List<BaseOption>();

        public static void SetModDescription(string description)
        {
            Description = description;
        }

        public static void AddOption(BaseOption option)
        {
            Options.Add(option);
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class SliderConfig
    {
        public float min;
        public float max = 100f;
        public string FormatString = "{0}";
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        /// <summary>The config key of a setting, or the caption of a button.</summary>
        public abstract string Name { get; }

        /// <summary>Sets the value from the text a user typed, as the menu's control would.</summary>
        public virtual void SetValue(string text)
        {
            throw new InvalidOperationException(Name + " has no value.");
        }
    }

    public class CheckBoxOption : BaseOption
    {
        private readonly ConfigEntry<bool> _entry;

        public CheckBoxOption(ConfigEntry<bool> configEntry)
        {
            _entry = configEntry;
        }

        public override string Name => _entry.Key;

        public override void SetValue(string text)
        {
            _entry.Value = bool.Parse(text);
        }

        public override string ToString() => $"{Name} = {_entry.Value}";
    }

    public class SliderOption : BaseOption
    {
        private readonly ConfigEntry<float> _entry;
        private readonly SliderConfig _config;

        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config)
        {
            _entry = configEntry;
            _config = config;
        }

        public override string Name => _entry.Key;

        /// <summary>A slider cannot leave its range, so a typed value is clamped to it.</summary>
        public override void SetValue(string text)
        {
            _entry.Value = Mathf.Clamp(float.Parse(text, CultureInfo.InvariantCulture), _config.min, _config.max);
        }

        public override string ToString() => $"{Name} = " + string.Format(CultureInfo.InvariantCulture, _config.FormatString, _entry.Value);
    }

    public class GenericButtonOption : BaseOption
    {
        private readonly string _name;
        private readonly string _buttonText;
        private readonly UnityAction _onButtonPressed;

        public GenericButtonOption(string name, string category, string description, string buttonText, UnityAction onButtonPressed)
        {
            _name = name;
            _buttonText = buttonText;
            _onButtonPressed = onButtonPressed;
        }

        public override string Name => _name;

        public void Press()
        {
            _onButtonPressed();
        }

        public override string ToString() => $"{Name} [{_buttonText}]";
    }
}
