/*
 * Builds skill definitions, skill slots, skins, AI drivers and summoned minions out of vanilla
 * parts, registering each new definition with R2API as it is made. Skill creates one SkillDef, and
 * Slot wraps SkillDefs in a new SkillFamily and hangs it on a fresh GenericSkill. ClearSlots and
 * ClearDrivers strip the components a cloned prefab brought along before the new ones are added.
 * Skin records whatever sharedMesh each renderer holds at call time, so PrepareMeshes has to run
 * first when the vanilla meshes should appear. Summon spawns a minion and, when items are copied,
 * attaches InventorySync so the copy keeps up.
 */
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using SkillSlot = RoR2.SkillSlot;

namespace VoidLemurian;

// Skill/skin/actor plumbing.
internal static class Build
{
    /// <summary>
    /// Looked up once through reflection because Slot must assign a family to this non-public field
    /// of GenericSkill.
    /// </summary>
    private static readonly FieldInfo SkillFamilyField =
        typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

    // A single-stock skill with the given cooldown that starts its cooldown on activation.
    public static SkillDef Skill(
        string id, System.Type state, string machine, float cooldown,
        InterruptPriority priority, Sprite icon, params string[] keywords)
    {
        var skill = ScriptableObject.CreateInstance<SkillDef>();
        // The id is prefixed for the skill name, which also becomes the asset name: "WhelpSpit"
        // gives "VoidLemurianWhelpSpit".
        skill.skillName = "VoidLemurian" + id;
        skill.name = skill.skillName;
        // Tokens are built from the upper-cased id, so "WhelpSpit" yields
        // "VOIDLEMURIAN_WHELPSPIT_NAME" and "VOIDLEMURIAN_WHELPSPIT_DESCRIPTION".
        var token = "VOIDLEMURIAN_" + id.ToUpperInvariant();
        skill.skillNameToken = token + "_NAME";
        skill.skillDescriptionToken = token + "_DESCRIPTION";
        skill.keywordTokens = keywords;
        skill.icon = icon;
        skill.activationStateMachineName = machine;
        skill.activationState = new SerializableEntityStateType(state);
        skill.interruptPriority = priority;
        skill.baseRechargeInterval = cooldown;
        // One charge, refilled one at a time, with one needed and spent per use;
        // fullRestockOnAssign makes a freshly assigned skill start ready.
        skill.baseMaxStock = 1;
        skill.rechargeStock = 1;
        skill.requiredStock = 1;
        skill.stockToConsume = 1;
        skill.fullRestockOnAssign = true;
        skill.cancelSprintingOnActivation = true;
        skill.canceledFromSprinting = false;
        // False starts the cooldown the moment the skill activates, not when its entity state
        // ends.
        skill.beginSkillCooldownOnSkillEnd = false;
        skill.isCombatSkill = true;
        skill.mustKeyPress = false;
        // Registering the def puts it into the game's content, so it can be found in the catalogs
        // once loading is done.
        ContentAddition.AddSkillDef(skill);
        return skill;
    }

    // A passive slot: an idle, non-combat skill that does not cancel sprinting.
    public static SkillDef Passive(string id, Sprite icon, params string[] keywords)
    {
        // Goes through Skill for the shared setup, then undoes the combat and sprint-cancel flags
        // that Skill always sets; the Idle state with no cooldown means activating it does nothing
        // lasting.
        var skill = Skill(id, typeof(Idle), "Weapon", 0f, InterruptPriority.Any, icon, keywords);
        skill.isCombatSkill = false;
        skill.cancelSprintingOnActivation = false;
        return skill;
    }

    /// <summary>
    /// Removes every GenericSkill on the body so the only slots left are the ones added by Slot
    /// afterwards; the caller must then reassign the SkillLocator fields, which still point at the
    /// destroyed components.
    /// </summary>
    public static void ClearSlots(GameObject body)
    {
        foreach (var slot in body.GetComponents<GenericSkill>())
        {
            // DestroyImmediate rather than Destroy, because Destroy waits until the end of the
            // frame and the old slots would still sit beside the new ones during setup.
            Object.DestroyImmediate(slot);
        }
    }

    /// <summary>
    /// Variant order follows the arguments, and each variant's viewable node is named after its
    /// skill's name token; the family is registered before the slot is created.
    /// </summary>
    public static GenericSkill Slot(GameObject body, string familyName, params SkillDef[] variants)
    {
        var family = ScriptableObject.CreateInstance<SkillFamily>();
        family.name = familyName;
        family.variants = new SkillFamily.Variant[variants.Length];
        for (var i = 0; i < variants.Length; i++)
        {
            family.variants[i] = new SkillFamily.Variant
            {
                skillDef = variants[i],
                viewableNode = new ViewablesCatalog.Node(variants[i].skillNameToken, false, null)
            };
        }
        ContentAddition.AddSkillFamily(family);

        var slot = body.AddComponent<GenericSkill>();
        slot.skillName = familyName;
        // The slot's name is the family name, and the family is written straight into the private
        // field looked up above.
        SkillFamilyField.SetValue(slot, family);
        return slot;
    }

    /// <summary>
    /// Default shadows are on and overlays are not ignored, so buff and item overlays can still
    /// draw over the renderer.
    /// </summary>
    public static CharacterModel.RendererInfo RendererInfo(Renderer renderer, Material material)
    {
        return new CharacterModel.RendererInfo
        {
            renderer = renderer,
            defaultMaterial = material,
            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
            ignoreOverlays = false
        };
    }

    // The vanilla mesh for one renderer, taken from the skin params' mesh replacements.
    public static Mesh VanillaMesh(string skinParamsKey, Renderer renderer)
    {
        // Walks the params' mesh replacements looking for one that fits this renderer, and returns
        // the first mesh it finds there.
        var skin = Asset.Load<SkinDefParams>(skinParamsKey);
        if (skin && skin.meshReplacements != null)
        {
            foreach (var replacement in skin.meshReplacements)
            {
                // An entry for another renderer is skipped only when the params hold more than one
                // entry: with [Body: A, Tail: B], renderer "Tail" passes over Body and gets B,
                // while a single-entry list hands its mesh to any renderer, and an entry with no
                // renderer fits all.
                if (replacement.renderer && replacement.renderer.name != renderer.name
                    && skin.meshReplacements.Length > 1)
                {
                    continue;
                }
                // A fitting entry with neither a mesh nor a valid address falls through to the
                // later entries rather than ending the search.
                if (replacement.mesh)
                {
                    return replacement.mesh;
                }
                if (replacement.meshAddress != null && replacement.meshAddress.RuntimeKeyIsValid())
                {
                    // The addressable mesh is loaded synchronously, so this call blocks until the
                    // asset is ready.
                    return Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey)
                        .WaitForCompletion();
                }
            }
        }
        // With no usable entry, the renderer keeps the mesh it already has; only when that is
        // missing too is the error logged and null returned.
        var fallback = (renderer as SkinnedMeshRenderer)?.sharedMesh;
        if (!fallback)
        {
            VoidLemurianPlugin.Log.LogError(
                $"No mesh found for {renderer.name} in {skinParamsKey}; it will be invisible.");
        }
        return fallback;
    }

    public static SkinnedMeshRenderer[] PrepareMeshes(GameObject model, string skinParamsKey, Material material)
    {
        // Inactive children are included, and only skinned renderers count, so any other renderer
        // is left out of baseRendererInfos.
        var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        var infos = new CharacterModel.RendererInfo[renderers.Length];
        for (var i = 0; i < renderers.Length; i++)
        {
            renderers[i].sharedMesh = VanillaMesh(skinParamsKey, renderers[i]);
            infos[i] = RendererInfo(renderers[i], material);
        }
        // Replaces the model's base renderer list wholesale, one entry per skinned renderer in
        // hierarchy order, each with the given material.
        model.GetComponent<CharacterModel>().baseRendererInfos = infos;
        return renderers;
    }

    public static SkinDef Skin(
        string id, GameObject model, SkinnedMeshRenderer[] meshes, Material material,
        Color top, Color right, Color bottom, Color left)
    {
        // Each renderer's current sharedMesh becomes its mesh replacement, so the skin keeps the
        // meshes PrepareMeshes assigned.
        var infos = new CharacterModel.RendererInfo[meshes.Length];
        var replacements = new SkinDefParams.MeshReplacement[meshes.Length];
        for (var i = 0; i < meshes.Length; i++)
        {
            infos[i] = RendererInfo(meshes[i], material);
            replacements[i] = new SkinDefParams.MeshReplacement
            {
                renderer = meshes[i],
                mesh = meshes[i].sharedMesh
            };
        }
        // An id of "WHELP" gives the skin name "skinVoidLemurianWHELP" and the token
        // "VOIDLEMURIAN_SKIN_WHELP_NAME"; the four colors go to CreateSkinIcon in top, right,
        // bottom, left order.
        return Skins.CreateNewSkinDef(new SkinDefParamsInfo
        {
            Name = "skinVoidLemurian" + id,
            NameToken = "VOIDLEMURIAN_SKIN_" + id + "_NAME",
            Icon = Skins.CreateSkinIcon(top, right, bottom, left),
            RootObject = model,
            RendererInfos = infos,
            BaseSkins = System.Array.Empty<SkinDef>(),
            MeshReplacements = replacements,
            GameObjectActivations = System.Array.Empty<SkinDefParams.GameObjectActivation>(),
            ProjectileGhostReplacements = System.Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),
            MinionSkinReplacements = System.Array.Empty<SkinDefParams.MinionSkinReplacement>()
        });
    }

    /// <summary>
    /// Removes every inherited AI driver so that only the drivers added afterwards, in the order
    /// they are added, stay on the master.
    /// </summary>
    public static void ClearDrivers(GameObject master)
    {
        foreach (var driver in master.GetComponents<AISkillDriver>())
        {
            Object.DestroyImmediate(driver);
        }
    }

    public static AISkillDriver Driver(
        GameObject master, string name, SkillSlot slot, AISkillDriver.TargetType target,
        float minDistance, float maxDistance, AISkillDriver.MovementType movement,
        bool requireLoS = false, bool sprint = false)
    {
        var driver = master.AddComponent<AISkillDriver>();
        driver.customName = name;
        driver.skillSlot = slot;
        // Only drivers that use a skill wait for it to be ready; SkillSlot.None drivers control
        // movement alone.
        driver.requireSkillReady = slot != SkillSlot.None;
        driver.moveTargetType = target;
        driver.minDistance = minDistance;
        driver.maxDistance = maxDistance;
        driver.movementType = movement;
        driver.selectionRequiresTargetLoS = requireLoS;
        // The single LoS flag gates both choosing the driver and firing its skill.
        driver.activationRequiresTargetLoS = requireLoS;
        // Drivers that move toward the leader also aim at the leader; all the rest aim at their
        // move target.
        driver.aimType = target == AISkillDriver.TargetType.CurrentLeader
            ? AISkillDriver.AimType.AtCurrentLeader
            : AISkillDriver.AimType.AtMoveTarget;
        driver.shouldSprint = sprint;
        driver.buttonPressType = AISkillDriver.ButtonPressType.Hold;
        return driver;
    }

    // Summons a friendly minion into the world near the owner, facing the owner's aim.
    public static CharacterMaster Summon(GameObject masterPrefab, CharacterBody owner, Vector3 position, float lifetime, bool copyItems)
    {
        // Returns null without spawning when either the prefab or the owner is missing.
        if (!masterPrefab || !owner)
        {
            return null;
        }
        // The owner's aim is flattened to the horizontal plane, so an owner aiming up or down
        // still makes a minion that stands upright and faces the same heading.
        var aim = owner.inputBank ? owner.inputBank.aimDirection : owner.transform.forward;
        aim.y = 0f;
        // ignoreTeamMemberLimit lets the summon spawn however many members the team already has;
        // items are copied once here at spawn only when copyItems is set.
        var result = new MasterSummon
        {
            masterPrefab = masterPrefab,
            position = position,
            rotation = Util.QuaternionSafeLookRotation(aim),
            summonerBodyObject = owner.gameObject,
            ignoreTeamMemberLimit = true,
            inventoryToCopy = copyItems ? owner.inventory : null
        }.Perform();
        // A lifetime of zero or less leaves the minion permanent; any other value kills it after
        // that many seconds.
        if (result && lifetime > 0f)
        {
            result.gameObject.AddComponent<MasterSuicideOnTimer>().lifeTimer = lifetime;
        }
        // The spawn-time copy is a snapshot, so InventorySync is attached to pass on the owner's
        // later pickups; it needs the owner's master.
        if (result && copyItems && owner.master)
        {
            InventorySync.Attach(result, owner.master);
        }
        return result;
    }

    public static Vector3 GroundPoint(Vector3 position)
    {
        // The ray starts 2.5 units above the point and runs 40 units down, so it finds world
        // ground from 2.5 above to 37.5 below; a point at y=10 over a floor at y=0 returns y=0.
        var origin = position + Vector3.up * 2.5f;
        if (Physics.Raycast(origin, Vector3.down, out var hit, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            return hit.point;
        }
        // With no ground in reach, the point comes back unchanged, possibly in mid-air.
        return position;
    }

    // Drops the point on the surface under the crosshair rather than straight down at
    // the feet.
    public static Vector3 AimedGroundPoint(Ray aimRay, float maxRange)
    {
        // Only the world layer is tested and triggers are ignored, so characters and trigger
        // volumes do not stop the ray.
        if (Physics.Raycast(
            aimRay,
            out var hit,
            maxRange,
            LayerIndex.world.mask,
            QueryTriggerInteraction.Ignore
        ))
        {
            return hit.point;
        }
        // Nothing hit within range: snap the far end of the ray down to the ground.
        return GroundPoint(aimRay.GetPoint(maxRange));
    }
}
