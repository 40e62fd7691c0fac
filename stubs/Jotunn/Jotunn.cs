// Stand-in for the Jotunn mod library: the mod GUID, the network-compatibility attribute, the
// admin-only tag and the server config sync event, which the host raises as a server would.
using System;
using System.Linq;
using BepInEx.Configuration;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }

    /// <summary>Entries tagged IsAdminOnly are the ones the server sends to clients.</summary>
    public class ConfigurationManagerAttributes { public bool? IsAdminOnly; }
}

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs { public bool InitialSynchronization { get; set; } }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// Applies values sent by the server ("Section/Key" → text) to the admin-only entries, without
        /// saving them to the local file, then raises OnConfigurationSynchronized.
        /// </summary>
        public static void ReceiveFromServer(ConfigFile cfg, (string path, string value)[] values)
        {
            var save = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            foreach (var (path, value) in values)
            {
                var entry = cfg.Entries.FirstOrDefault(e => e.Definition.Section + "/" + e.Definition.Key == path
                    && e.Description.Tags.OfType<Jotunn.Utils.ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true));
                entry?.SetSerializedValue(value);
            }
            cfg.SaveOnConfigSet = save;
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = false });
        }
    }
}
