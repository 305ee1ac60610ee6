// Stand-in for the CraftyCarts mod: the plug-in only checks that this class is there.
namespace CraftyCartsRemake
{
    public class UpgradeCartRepairPatch { }
}
