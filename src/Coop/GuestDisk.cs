using System.Collections.Generic;
using HarmonyLib;

namespace PapersCoop.Coop
{
    /// <summary>
    /// While connected as a guest, the game's persistent strings are read from
    /// and written to a table supplied by the host instead of the local disk.
    /// </summary>
    internal static class GuestDisk
    {
        /// <summary>Host's files while we are connected as a guest. Null the
        /// rest of the time, which leaves the real disk untouched.</summary>
        static Dictionary<string, string> files;

        public static bool Active { get { return files != null; } }

        public static void Use(Dictionary<string, string> hostFiles)
        {
            // Writes go into this same dictionary, so its owner sees them.
            files = hostFiles;
        }

        public static void Release()
        {
            files = null;
        }

        [HarmonyPatch(typeof(HostUnity.UnityPlatformDisk), nameof(HostUnity.UnityPlatformDisk.getPersistentString))]
        static class Read
        {
            static bool Prefix(string name, ref string __result)
            {
                // Not a guest: run the real disk call.
                if (files == null) return true;
                // A missing name yields null, and the disk is never read.
                files.TryGetValue(name, out __result);
                return false;
            }
        }

        [HarmonyPatch(typeof(HostUnity.UnityPlatformDisk), nameof(HostUnity.UnityPlatformDisk.setPersistentString))]
        static class Write
        {
            static bool Prefix(string name, string value)
            {
                if (files == null) return true;
                // A null value deletes the entry, so later reads return null.
                if (value == null) files.Remove(name);
                else files[name] = value;
                return false;
            }
        }

    }
}
