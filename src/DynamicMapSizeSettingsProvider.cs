/*
 * Decides which settings object the panel edits and when changes are written. Global settings come
 * from the mod. ActiveSettings swaps in the running game's per-save profile when that option is
 * on, and falls back to global when there is no game or component.
 */
using Verse;

namespace DynamicMapSize
{
    internal static class DynamicMapSizeSettingsProvider
    {
        internal static DynamicMapSizeSettings GlobalSettings
        {
            get
            {
                return DynamicMapSizeMod.Settings;
            }
        }

        internal static DynamicMapSizeSettings ActiveSettings
        {
            get
            {
                DynamicMapSizeSettings global = GlobalSettings;
                if (global == null)
                {
                    return null;
                }

                if (!global.UsePerSaveSettings || Current.Game == null)
                {
                    return global;
                }

                DynamicMapSizeGameComponent component = Current.Game.GetComponent<DynamicMapSizeGameComponent>();
                // The component is handed the global settings; if it is absent or returns null,
                // the global object is used.
                return component?.GetOrCreatePerSaveSettings(global) ?? global;
            }
        }

        internal static bool IsUsingPerSaveSettings
        {
            get
            {
                DynamicMapSizeSettings global = GlobalSettings;
                return global != null && global.UsePerSaveSettings && Current.Game != null;
            }
        }

        internal static void WriteGlobalSettings()
        {
            LoadedModManager.GetMod<DynamicMapSizeMod>()?.WriteSettings();
        }

        /// <summary>
        /// Per-save values are not written here; only changes to the global profile trigger a
        /// write.
        /// </summary>
        internal static void NotifyActiveSettingsChanged()
        {
            if (!IsUsingPerSaveSettings)
            {
                WriteGlobalSettings();
            }
        }
    }
}
