// Stand-in for the game's entities: items lying in the world and the player's body.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public long EntityId;
        public bool Alive = true;
        public Vec3d Pos = new();
        public AnimationManager AnimManager = new();

        public void Die() => Alive = false;
    }

    /// <summary>The animations an entity plays right now, by code.</summary>
    public class AnimationManager
    {
        public HashSet<string> ActiveAnimations = new();
        public bool IsAnimationActive(params string[] codes) => codes.Any(ActiveAnimations.Contains);
    }
}

namespace Vintagestory.API.Common
{
    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
    }

    public class EntityPlayer : Entity
    {
        public IPlayer Player;
        public EntityControls Controls = new();
    }

    public class EntityControls
    {
        public bool LeftMouseDown;
    }
}
