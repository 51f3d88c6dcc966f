using HarmonyLib;

namespace LightBat;

/// <summary>
/// Follows the facility's power switch, so drained lights stay drained when the power comes back.
/// </summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.TurnOnAllLights))]
internal static class LightBatPowerSwitchPatch
{
    // The power is on until the game switches it off.
    internal static bool FacilityPowerIsOn = true;

    [HarmonyPostfix]
    private static void AfterPowerSwitch(bool on)
    {
        FacilityPowerIsOn = on;
        if (on)
        {
            LightBatAI.ReapplyDrainedFacilityLights();
        }
    }
}

/// <summary>
/// A rebuilt light list invalidates the shared light states, which are keyed by light and instance id.
/// </summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshLightsList))]
internal static class LightBatLightListPatch
{
    [HarmonyPostfix]
    private static void AfterLightsListRefresh()
    {
        LightBatAI.ClearSharedFacilityLights();
    }
}
