// Stand-in for the LocalizationManager library's Localizer: loads the plug-in's embedded YAML texts into the game.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using YamlDotNet.Serialization;

namespace LocalizationManager;

public static class Localizer
{
    /// <summary>Adds translations/English.yml, then the selected language's file over it when there is one.</summary>
    public static void Load()
    {
        Assembly plugin = typeof(Localizer).Assembly; // compiled into the plug-in
        string language = Localization.instance.GetSelectedLanguage();
        IDeserializer yaml = new DeserializerBuilder().Build();
        foreach (string lang in language == "English" ? new[] { "English" } : new[] { "English", language })
        {
            string? name = plugin.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".translations." + lang + ".yml"));
            if (name is null) continue;
            using StreamReader reader = new(plugin.GetManifestResourceStream(name)!);
            foreach (KeyValuePair<string, string> word in yaml.Deserialize<Dictionary<string, string>?>(reader) ?? new())
                Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}
