using System;
using BepInEx.Configuration;

namespace BrasaVo.Core
{
    public static class Settings
    {
        /// <summary>
        /// Where changed is not null, it is called with the new value whenever the entry changes.
        /// </summary>
        public static Setting<T> Register<T>(string pluginName, ConfigEntry<T> entry, Scope scope, Action<T> changed)
        {
            if (changed != null) entry.SettingChanged += (sender, args) => changed(entry.Value);
            return new Setting<T>(pluginName, entry, scope);
        }
    }
}
