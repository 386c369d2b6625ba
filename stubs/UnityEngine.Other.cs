// Stand-in for the smaller Unity modules the plug-in touches: Localization (selected and
// available locales), Profiling (managed heap size), UI (Button with its click event),
// SceneManagement (only imported).
// Plain data holders; the start may set the locales (stand-in only setters/ctors).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        /// <summary>Stand-in only (a real constructor too): a locale code such as "en" or "fr-FR".</summary>
        public LocaleIdentifier(string code) { Code = code; } // stand-in only
        public string Code { get; }
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
    }

    /// <summary>Stand-in only: a plain list of locales for LocalizationSettings.AvailableLocales.</summary>
    public class LocalesProvider : ILocalesProvider // stand-in only
    {
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    public class LocalizationSettings : ScriptableObject
    {
        /// <summary>Null until the start sets it (setter: stand-in only).</summary>
        public static Locale SelectedLocale { get; set; }
        /// <summary>Null until the start sets it (setter: stand-in only).</summary>
        public static ILocalesProvider AvailableLocales { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>No member is used: it exists so that `using UnityEngine.SceneManagement;` compiles.</summary>
    public static class SceneManager { }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>The managed heap in use, from the .NET GC.</summary>
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>Clicking is onClick.Invoke() (the start does it; nothing renders a button here).</summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
