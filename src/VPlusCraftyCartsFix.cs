/*
 * Installs Harmony patches that stop a ValheimPlus area repair from repairing pieces other than
 * the hovered one while the piece selected for placement is named "$piece_upgradecart". Awake
 * resolves every target by name and patches only when all of them resolve. A prefix and finalizer
 * on RepairNearby bracket each area-repair pass, recording the hovered piece and the mode in
 * thread-static fields. The prefix on Player.Repair reads that state and skips any repair where
 * the player's current hovering piece is not the recorded object.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace NORTETRA.ValheimCompat
{
    /// <summary>
    /// Prevents ValheimPlus AreaRepair from repairing pieces other than the
    /// hovered one while the UpgradeCart piece is selected.
    /// </summary>
    [BepInPlugin("NORTETRA.VPlusCraftyCartsFix", "NORTETRA VPlus CraftyCarts Fix", "1.0.0")]
    [BepInDependency("Azumatt.CraftyCarts", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.valheim_plus", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class VPlusCraftyCartsFix : BaseUnityPlugin
    {
        private static MethodInfo _getHoveringPiece;
        private static MethodInfo _getSelectedPiece;
        private static FieldInfo _pieceName;

        /// <summary>
        /// Nesting depth of RepairNearby on this thread; only the outermost call captures and
        /// clears the recorded piece and mode, so nested calls keep the outer pass's state.
        /// </summary>
        [ThreadStatic] private static int _areaDepth;
        [ThreadStatic] private static object _directPiece;
        [ThreadStatic] private static bool _upgradeCartMode;

        private Harmony _harmony;

        private void Awake()
        {
            try
            {
                // Names with '+' are nested types; if any lookup returns null the other mods are
                // absent and nothing is patched.
                Type cartRepairPatchType = AccessTools.TypeByName("CraftyCartsRemake.UpgradeCartRepairPatch");
                Type areaRepairTranspilerType = AccessTools.TypeByName("ValheimPlus.GameClasses.AreaRepair+Player_UpdatePlacement_Transpiler");
                Type playerType = AccessTools.TypeByName("Player");

                if (cartRepairPatchType == null || areaRepairTranspilerType == null || playerType == null)
                {
                    Logger.LogInfo("Compatibility targets not present; no patches applied.");
                    return;
                }

                MethodInfo repairNearby = AccessTools.Method(areaRepairTranspilerType, "RepairNearby");
                MethodInfo playerRepair = FindPlayerRepair(playerType);
                _getHoveringPiece = AccessTools.Method(playerType, "GetHoveringPiece");
                _getSelectedPiece = AccessTools.Method(playerType, "GetSelectedPiece");
                // The name field is looked up on whatever type GetSelectedPiece returns, so it can
                // only resolve after that method does.
                if (_getSelectedPiece != null)
                    _pieceName = AccessTools.Field(_getSelectedPiece.ReturnType, "m_name");

                if (repairNearby == null || playerRepair == null || _getHoveringPiece == null || _getSelectedPiece == null || _pieceName == null)
                {
                    Logger.LogError("Could not resolve one or more compatibility targets; no patches applied.");
                    return;
                }

                _harmony = new Harmony("NORTETRA.VPlusCraftyCartsFix");

                var prefix = new HarmonyMethod(typeof(VPlusCraftyCartsFix), nameof(RepairNearbyPrefix));
                var finalizer = new HarmonyMethod(typeof(VPlusCraftyCartsFix), nameof(RepairNearbyFinalizer));
                _harmony.CreateProcessor(repairNearby)
                    .AddPrefix(prefix)
                    .AddFinalizer(finalizer)
                    .Patch();

                var playerPrefix = new HarmonyMethod(typeof(VPlusCraftyCartsFix), nameof(PlayerRepairPrefix));
                // Runs ahead of other prefixes on Repair, so the filter sees the call first.
                playerPrefix.priority = Priority.First;
                _harmony.CreateProcessor(playerRepair)
                    .AddPrefix(playerPrefix)
                    .Patch();

                Logger.LogInfo("V+ AreaRepair / CraftyCarts UpgradeCart compatibility guard active.");
            }
            catch (Exception ex)
            {
                // Any reflection or patching failure is only logged and the game continues with no
                // patches from this plugin.
                Logger.LogError($"Failed to install compatibility guard: {ex}");
            }
        }

        private static MethodInfo FindPlayerRepair(Type playerType)
        {
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(playerType))
            {
                if (method.Name != "Repair")
                    continue;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 2)
                    continue;

                // FullName can be null, in which case Name is used; nested types appear with '+',
                // as in "ItemDrop+ItemData".
                string firstParameterType = parameters[0].ParameterType.FullName ?? parameters[0].ParameterType.Name;
                string secondParameterType = parameters[1].ParameterType.FullName ?? parameters[1].ParameterType.Name;
                if (firstParameterType == "ItemDrop+ItemData" && secondParameterType == "Piece")
                    return method;
            }

            return null;
        }

        private static void RepairNearbyPrefix(object[] __args)
        {
            // Post-increment: the outer call sees 0, sets depth to 1 and records state; a nested
            // call sees 1, raises depth to 2 and returns without touching the state.
            if (_areaDepth++ != 0)
                return;

            _directPiece = null;
            _upgradeCartMode = false;

            try
            {
                // The first argument is taken as the player; without one the mode stays false and
                // every repair is allowed.
                object player = __args != null && __args.Length > 0 ? __args[0] : null;
                if (player == null)
                    return;

                _directPiece = _getHoveringPiece.Invoke(player, null);
                object selectedPiece = _getSelectedPiece.Invoke(player, null);
                if (selectedPiece == null)
                    return;

                string selectedName = _pieceName.GetValue(selectedPiece) as string;
                // Exact ordinal match; a null or differently cased name leaves the mode off.
                _upgradeCartMode = string.Equals(selectedName, "$piece_upgradecart", StringComparison.Ordinal);
            }
            catch
            {
                // If reflection fails, the state falls back to allowing all repairs.
                _directPiece = null;
                _upgradeCartMode = false;
            }
        }

        private static Exception RepairNearbyFinalizer(Exception __exception)
        {
            // The finalizer runs even when RepairNearby throws, so the depth always unwinds; the
            // guard keeps it from going below zero.
            if (_areaDepth > 0)
                _areaDepth--;

            if (_areaDepth == 0)
            {
                _directPiece = null;
                _upgradeCartMode = false;
            }

            // Returning the exception unchanged lets Harmony rethrow it, or continue normally when
            // it is null.
            return __exception;
        }

        /// <summary>
        /// Inside a V+ area repair, only the hovered piece may be repaired
        /// when UpgradeCart mode is active. Other selected pieces still use the
        /// original V+ area repair behaviour.
        /// </summary>
        private static bool PlayerRepairPrefix(object __instance)
        {
            // Outside an area-repair pass, or when the mode is off, the original Repair runs.
            if (_areaDepth <= 0 || !_upgradeCartMode)
                return true;

            try
            {
                object hoveringPiece = _getHoveringPiece.Invoke(__instance, null);
                // Reference comparison with the piece recorded at the start of the pass; if both
                // are null the repair is still allowed.
                return ReferenceEquals(hoveringPiece, _directPiece);
            }
            catch
            {
                // Errors while checking let the original repair run.
                return true;
            }
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under this plugin's Harmony id.
            if (_harmony != null)
                _harmony.UnpatchSelf();
        }
    }
}
