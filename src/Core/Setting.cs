using BepInEx.Configuration;

namespace BrasaVo.Core
{
    public class Setting<T>
    {
        private readonly ConfigEntry<T> _entry;

        public Setting(string pluginName, ConfigEntry<T> entry, Scope scope)
        {
            PluginName = pluginName;
            _entry = entry;
            Scope = scope;
        }

        public string PluginName { get; }
        public Scope Scope { get; }

        // Read from the entry each time, so a changed value is seen at once.
        public T Value => _entry.Value;
    }
}
