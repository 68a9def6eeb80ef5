/*
 * Keeps a trash bin's yaw angle and lid state, saves both in tree attributes, and on the client
 * drives a "lidopen" animation through the animatable behavior's animation util. Interaction with
 * an empty hand toggles the lid on both sides, and the server marks the entity dirty so the new
 * state is saved and sent out. Client code can't apply the lid state until the animator's renderer
 * exists, so pendingAnimationStateSync records that work is owed, and GenMesh and
 * UpdateLidAnimation pay it off. During tesselation the entity either leaves drawing to the
 * animator while an animation runs or adds its cached mesh rotated by MeshAngle.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Trashbin;

public sealed class BlockEntityTrashbin : BlockEntity, IRotatable, IInteractable
{
    /// <summary>
    /// Yaw in degrees, given to InitializeAnimator so the animated renderer faces the same way as
    /// the static mesh.
    /// </summary>
    private readonly Vec3f rendererRot = new();
    private float meshAngle = 0;
    private MeshData? ownMesh;
    /// <summary>
    /// Set whenever the lid state may not yet be applied to the animation, and cleared only in
    /// UpdateLidAnimation once a renderer exists.
    /// </summary>
    private bool pendingAnimationStateSync;

    public bool IsOpen = false;

    public float MeshAngle
    {
        get => meshAngle;
        // Acts only on a real change: radians become degrees for the renderer (PI/2 becomes 90),
        // and clearing ownMesh makes GenMesh rebuild the animator with the new rotation.
        set
        {
            if (meshAngle != value)
            {
                meshAngle = value;
                rendererRot.Y = value * GameMath.RAD2DEG;
                ownMesh = null;
            }
        }
    }



    /// <summary>
    /// Null when the block has no animatable behavior, and callers treat null as not ready yet.
    /// </summary>
    private BlockEntityAnimationUtil? AnimUtil => GetBehavior<BEBehaviorAnimatable>()?.animUtil;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        // At load the animator isn't built, so an open lid is only flagged here and applied later
        // from GenMesh during tesselation.
        if (api.Side == EnumAppSide.Client && IsNormalTrashbin() && IsOpen)
        {
            pendingAnimationStateSync = true;
        }
    }
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        // Old values let the client tell whether this sync changed anything; missing keys keep the
        // current values.
        float oldMeshAngle = MeshAngle;
        bool oldIsOpen = IsOpen;
        base.FromTreeAttributes(tree, worldForResolving);
        MeshAngle = tree.GetFloat("meshAngle", MeshAngle);
        IsOpen = tree.GetBool("isOpen", IsOpen);

        if (Api != null && Api.Side == EnumAppSide.Client)
        {
            if (oldMeshAngle != MeshAngle)
            {
                MarkDirty(true);
            }
            // A lid change from the server replays the animation here, or stays pending if the
            // renderer isn't ready.
            if (oldIsOpen != IsOpen && IsNormalTrashbin())
            {
                pendingAnimationStateSync = true;
                UpdateLidAnimation();
                MarkDirty(true);
            }
        }
    }
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetFloat("meshAngle", MeshAngle);
        tree.SetBool("isOpen", IsOpen);
    }

    /// <summary>
    /// Returns false with handling left at PassThrough for other bin codes or a non-empty hand, so
    /// BlockTrashbin falls back to the base block behavior.
    /// </summary>
    public bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
    {
        if (!IsNormalTrashbin())
        {
            return false;
        }
        //the lid is only toggled with an empty hand
        if (byPlayer?.InventoryManager?.ActiveHotbarSlot == null || !byPlayer.InventoryManager.ActiveHotbarSlot.Empty) { return false; }
        handling = EnumHandling.PreventDefault;


        // The client toggles at once for quick feedback.
        IsOpen = !IsOpen;
        
        pendingAnimationStateSync = true;
   
        if (world != null && world.Side == EnumAppSide.Client)
        {
            UpdateLidAnimation();
            MarkDirty(true);
        }
        if (world != null && world.Side == EnumAppSide.Server)
        {
            MarkDirty(true);
        }

        return true;
    }

    /// <summary>
    /// Matches "trashbin" and any "trashbin-" variant, but not a code like "trashbinsmall".
    /// </summary>
    private bool IsNormalTrashbin()
    {
        string code = Block?.Code?.Path ?? string.Empty;
        return code == "trashbin" || code.StartsWith("trashbin-");
    }

    private void UpdateLidAnimation()
    {
        if (Api == null || Api.Side != EnumAppSide.Client)
        {
            return;
        }

        if (!IsNormalTrashbin()) return;

        var animationUtil = AnimUtil;
        // Without a renderer the flag stays set, so a later GenMesh call retries.
        if (animationUtil?.renderer == null)
        {
            pendingAnimationStateSync = true;
            return;
        }
        pendingAnimationStateSync = false;

        if (IsOpen)
        {
			OpenLid();
        }
        else
        {
			CloseLid();
        }
    }
    public void OpenLid()
    {
		var animationUtil = AnimUtil;
		if (animationUtil == null)
		{
			pendingAnimationStateSync = true;
			return;
		}

        // The check keeps a running open animation from being restarted.
        if (!animationUtil.activeAnimationsByAnimCode.ContainsKey("lidopen"))
        {
			animationUtil.StartAnimation(new AnimationMetaData
            {
                Animation = "lidopen",
                Code = "lidopen",
                AnimationSpeed = 1.8f,
                EaseOutSpeed = 6.0f,
                EaseInSpeed = 15.0f
            });
        }

        if (animationUtil.renderer != null)
        {
			animationUtil.renderer.ShouldRender = true;
        }
    }

    public void CloseLid()
    {
		var animationUtil = AnimUtil;
		if (animationUtil == null)
		{
			pendingAnimationStateSync = true;
			return;
		}

        if (animationUtil.activeAnimationsByAnimCode.ContainsKey("lidopen"))
        {
			// Stopping the only lid animation leaves the model in its closed pose.
			animationUtil.StopAnimation("lidopen");
        }

        if (animationUtil.renderer != null)
        {
			animationUtil.renderer.ShouldRender = true;
        }
    }

    private Shape? GetShape(ICoreAPI api)
    {
        // Resolves to the block's domain plus "shapes/block/trashbin.json"; WithPathPrefixOnce
        // adds "shapes/" only when it is missing.
        AssetLocation shapeLoc = new(Block!.Code.Domain, "block/trashbin");
        shapeLoc = shapeLoc.WithPathPrefixOnce("shapes/");
        return Shape.TryGet(api, shapeLoc + ".json");
    }

    private MeshData? GenMesh(ITesselatorAPI tesselator)
    {
        if (Api == null || Block == null || !IsNormalTrashbin()) return null;

        var shape = GetShape(Api!);
        if (shape == null) return null;

        BlockEntityAnimationUtil? animUtil = AnimUtil;
        if (animUtil == null) return null;

        // The animator is built only when no renderer or cached mesh exists, and its cache key
        // comes from the block's short code.
        if (animUtil.renderer == null || ownMesh == null)
        {
            ownMesh = animUtil.InitializeAnimator("trashbin-" + Block.Code.ToShortString(), shape, tesselator.GetTextureSource(Block), rendererRot);
        }

        // Pays off a pending sync, or asserts the open state again each time the mesh is
        // generated.
        if (pendingAnimationStateSync || IsOpen)
        {
            UpdateLidAnimation();
        }

        return ownMesh;
    }


    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
    {
        if (!IsNormalTrashbin())
        {
            return base.OnTesselation(mesher, tesselator);
        }

        MeshData? animatedMesh = GenMesh(tesselator);
        BlockEntityAnimationUtil? animUtil = AnimUtil;

        // While any animation is active, the animator's renderer draws the bin, so no chunk mesh
        // is added.
        bool hasGpuAnimation =
            animUtil != null &&
            (animUtil.activeAnimationsByAnimCode.Count > 0 ||
             (animUtil.animator != null && animUtil.animator.ActiveAnimationCount > 0));

        if (hasGpuAnimation)
        {
            return true;
        }

        if (animatedMesh == null)
        {
            return false;
        }

        // Cloning keeps the cached ownMesh unrotated, so rotations don't add up across calls; the
        // turn is about the block centre.
        mesher.AddMeshData(animatedMesh.Clone().Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, MeshAngle, 0), 1);

        return true;
    }
    public void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation>? oldBlockIdMapping, Dictionary<int, AssetLocation>? oldItemIdMapping, EnumAxis? flipAxis)
    {
        // A schematic rotation of 90 degrees on angle 0 stores -PI/2; the lid flag is written back
        // unchanged.
        MeshAngle = tree.GetFloat("meshAngle", 0);
        MeshAngle -= degreeRotation * GameMath.DEG2RAD;
        tree.SetFloat("meshAngle", MeshAngle);
        tree.SetBool("isOpen", tree.GetBool("isOpen", IsOpen));
    }
}
