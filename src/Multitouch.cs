/*
 * Harmony patches that switch booth multitouch on: hasUpgrade reports the multitouch upgrade as
 * owned, and each DeskItem is constructed with multitouch enabled.
 */
using HarmonyLib;

namespace PapersCoop
{
    internal static class Multitouch
    {
        [HarmonyPatch(typeof(play.StoryState), "hasUpgrade")]
        static class Upgrade
        {
            static void Postfix(play.Upgrade upgrade, ref bool __result)
            {
                // Only a false result for the multitouch upgrade type becomes true; every other
                // answer is left as it was.
                if (!__result && upgrade != null && upgrade.TryCast<play.Upgrade_BOOTH_MULTITOUCH>() != null)
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(play.day.booth.DeskItem), "__hx_ctor_play_day_booth_DeskItem")]
        static class Items
        {
            static void Prefix(ref bool multitouchEnabled_)
            {
                // The prefix overwrites the argument before the constructor body runs.
                multitouchEnabled_ = true;
            }
        }
    }
}
