// Stand-in for the ValheimPlus mod: its plug-in and the area repair that the guard restricts.
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace ValheimPlus
{
    [BepInPlugin("org.bepinex.plugins.valheim_plus", "Valheim Plus", "1.0.0")]
    public class ValheimPlusPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("org.bepinex.plugins.valheim_plus").PatchAll(typeof(ValheimPlusPlugin).Assembly);
    }
}

namespace ValheimPlus.GameClasses
{
    public static class AreaRepair
    {
        /// <summary>Makes the build key's repair an area repair.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        public static class Player_UpdatePlacement_Transpiler
        {
            private const float Radius = 10f;

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo repair = AccessTools.Method(typeof(Player), nameof(Player.Repair));
                MethodInfo repairNearby = AccessTools.Method(typeof(Player_UpdatePlacement_Transpiler), nameof(RepairNearby));
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(repair))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = repairNearby;
                    }
                    yield return instruction;
                }
            }

            /// <summary>
            /// Repairs every piece within Radius of the hovered one, hovering each in turn, then hovers
            /// the first again. With nothing hovered, repairs as the game would.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void RepairNearby(Player player, ItemDrop.ItemData toolItem, Piece repairPiece)
            {
                Piece hovered = player.GetHoveringPiece();
                if (hovered == null)
                {
                    player.Repair(toolItem, repairPiece);
                    return;
                }

                foreach (Piece piece in Piece.s_allPieces)
                {
                    if (Vector3.Distance(piece.m_position, hovered.m_position) > Radius)
                        continue;
                    player.m_hoveringPiece = piece;
                    player.Repair(toolItem, repairPiece);
                }

                player.m_hoveringPiece = hovered;
            }
        }
    }
}
