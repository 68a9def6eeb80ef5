/*
 * Registers the two trash bin block classes and the block entity class under the codes that block
 * definitions use to refer to them.
 */
using Vintagestory.API.Common;

namespace Trashbin
{
    public sealed class ModSystemTrashbin : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            api.RegisterBlockClass("Trashbin", typeof(BlockTrashbin));
            api.RegisterBlockClass("TrashbinAttachable", typeof(BlockTrashbinAttachable));
            api.RegisterBlockEntityClass("Trashbin", typeof(BlockEntityTrashbin));
        }
    }
}
