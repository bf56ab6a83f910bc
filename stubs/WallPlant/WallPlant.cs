// Stand-in for the WallPlant mod: its ability of planting on a wall, which the game's player starts.
using System.Runtime.CompilerServices;

namespace WallPlant
{
    public class WallPlantAbility : Reptile.Ability
    {
        public WallPlantAbility(Reptile.Player player) : base(player)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStartAbility()
        {
        }
    }
}
