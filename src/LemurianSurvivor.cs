/*
 * Builds a playable void lemurian survivor by cloning the game's LemurianBruiser body and master
 * prefabs, then overriding their stats, skills, skins, menu display and AI. Create runs the steps
 * in a fixed order: states are registered, the body is cloned and shrunk, skills and skins are
 * attached to that body, the display is cloned from the finished model, the survivor def links
 * body and display, and the master is pointed at the body. The static prefab and skill fields are
 * the shared state that each step reads or fills. BodyIndex stays None until the game has loaded
 * and the catalog is queried.
 */
using System;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using VoidLemurian.States;

namespace VoidLemurian
{
    internal static class LemurianSurvivor
    {
        public const string BodyName = "VoidLemurianBody";
        /// <summary>
        /// Holds None until the onLoad handler in Create runs, so any code that compares against it
        /// before the game has loaded matches nothing.
        /// </summary>
        public static BodyIndex BodyIndex = BodyIndex.None;
        public static GameObject BodyPrefab, DisplayPrefab, MasterPrefab;
        public static SurvivorDef Survivor;
        public static SkillDef DevouringPassive, RebirthPassive, VoidRiftSkill;

        private const float DisplayScale = 0.19f;
        private const string VanillaSkinParams = "RoR2/Base/LemurianBruiser/skinLemurianBruiserBodyDefault_params.asset";

        public static void Create()
        {
            RegisterStates();
            CreateBody();
            CreateSkills();
            // Skins must exist before CreateDisplay clones the model, so that the menu copy
            // carries the same ModelSkinController skins and the same shrunk scale.
            CreateSkins();
            CreateDisplay();
            CreateSurvivorDef();
            CreateMaster();
            // The body catalog assigns indices only once content loading is done, so the lookup
            // waits for onLoad instead of running here.
            RoR2Application.onLoad += delegate { BodyIndex = BodyCatalog.FindBodyIndex(BodyPrefab); };
        }

        /// <summary>
        /// The skills and the main state refer to these types, so each one is added to the mod's
        /// content for the game to recognise and network it.
        /// </summary>
        private static void RegisterStates()
        {
            ContentAddition.AddEntityState<VoidLemurianMain>(out _);
            ContentAddition.AddEntityState<FireVoidBolt>(out _);
            ContentAddition.AddEntityState<FireVoidBarrage>(out _);
            ContentAddition.AddEntityState<NullBreath>(out _);
            ContentAddition.AddEntityState<BroodCall>(out _);
            ContentAddition.AddEntityState<VoidRift>(out _);
            ContentAddition.AddEntityState<SummonVoidMirror>(out _);
            ContentAddition.AddEntityState<ChargeEventHorizon>(out _);
            ContentAddition.AddEntityState<FireEventHorizon>(out _);
            ContentAddition.AddEntityState<BarnacleNest>(out _);
            ContentAddition.AddEntityState<CastNullDomain>(out _);
            ContentAddition.AddEntityState<WhelpSpit>(out _);
        }

        private static void CreateBody()
        {
            // The final true registers the clone as a network prefab, which a body spawned in
            // multiplayer needs.
            BodyPrefab = PrefabAPI.InstantiateClone(Asset.Load<GameObject>("RoR2/Base/LemurianBruiser/LemurianBruiserBody.prefab"), BodyName, true);
            // The config value is read once here, so a changed body size takes effect only on the
            // next load.
            Shrink(VoidLemurianPlugin.BodySize.Value);
            CharacterBody body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "VOIDLEMURIAN_NAME";
            body.subtitleNameToken = "VOIDLEMURIAN_SUBTITLE";
            // Assignment replaces every flag the cloned LemurianBruiser body had rather than
            // adding to them.
            body.bodyFlags = CharacterBody.BodyFlags.Void | CharacterBody.BodyFlags.ImmuneToExecutes;
            body.portraitIcon = VoidAssets.Portrait;
            body.bodyColor = VoidAssets.VoidPurple;
            body.preferredPodPrefab = VoidAssets.SurvivorPod;
            body.hullClassification = HullClassification.Golem;
            body.isChampion = false;
            // With automatic calculation off, the level values below are used as written. They
            // match the usual ratios anyway: 48 is 30% of 160, and 2.4 is 20% of 12.
            body.autoCalculateLevelStats = false;
            body.baseMaxHealth = 160f; body.levelMaxHealth = 48f; body.baseRegen = 1.5f; body.levelRegen = .3f;
            body.baseArmor = 20f; body.levelArmor = 0f; body.baseDamage = 12f; body.levelDamage = 2.4f;
            body.baseAttackSpeed = 1f; body.baseCrit = 1f; body.baseMoveSpeed = 7f; body.levelMoveSpeed = 0f;
            body.baseAcceleration = 60f; body.baseJumpPower = 17f; body.baseJumpCount = 1; body.sprintingSpeedMultiplier = 1.45f;
            BodyPrefab.GetComponent<CharacterDirection>().turnSpeed = 480f;
            BodyPrefab.GetComponent<Interactor>().maxInteractionDistance = 5f;
            BodyPrefab.GetComponent<SetStateOnHurt>().canBeHitStunned = false;
            // Vanilla survivor third-person cameras. No distance, height or sight changes.
            BodyPrefab.GetComponent<CameraTargetParams>().cameraParams = Asset.Load<GameObject>("RoR2/Base/Croco/CrocoBody.prefab").GetComponent<CameraTargetParams>().cameraParams;
            // Without DeathRewards, a killed body of this type hands out none of the rewards that
            // component grants.
            UnityEngine.Object.DestroyImmediate(BodyPrefab.GetComponent<DeathRewards>());
            // Only the machine named "Body" gets the new main state. The "Weapon" machine keeps
            // its cloned states, and the skills below target one of these two names.
            foreach (var esm in BodyPrefab.GetComponents<EntityStateMachine>())
                if (esm.customName == "Body")
                {
                    esm.initialStateType = new EntityStates.SerializableEntityStateType(typeof(VoidLemurianMain));
                    esm.mainStateType = new EntityStates.SerializableEntityStateType(typeof(VoidLemurianMain));
                }
            ContentAddition.AddBody(BodyPrefab);
        }

        /// <summary>
        /// Multiplies in place: direct children of the prefab root (not their descendants), the
        /// model scale, and the motor capsule. Because the capsule is read back from the collider,
        /// a second call would shrink it again. With a scale of 0.5, a radius of 2 becomes 1 and
        /// the centre height is halved with it.
        /// </summary>
        private static void Shrink(float scale)
        {
            foreach (Transform child in BodyPrefab.transform)
                child.localPosition *= scale;
            BodyPrefab.GetComponent<ModelLocator>().modelTransform.localScale *= scale;
            var capsule = BodyPrefab.GetComponent<CapsuleCollider>();
            BodyPrefab.GetComponent<KinematicCharacterController.KinematicCharacterMotor>()
                .SetCapsuleDimensions(capsule.radius * scale, capsule.height * scale, capsule.center.y * scale);
        }

        private static void CreateSkills()
        {
            // Passives carry no state type and take up their own loadout family instead of a
            // SkillLocator slot.
            DevouringPassive = Build.Passive("DevouringAbyss", VoidAssets.PassiveIcon, "VOIDLEMURIAN_KEYWORD_COLLAPSE");
            RebirthPassive = Build.Passive("VoidRebirth", VoidAssets.RebirthIcon);
            // Both primaries have a cooldown of 0 and can be interrupted by anything, so they fire
            // as fast as their states allow.
            var bolt = Build.Skill("VoidBolt", typeof(FireVoidBolt), "Weapon", 0f, InterruptPriority.Any, VoidAssets.PrimaryIcon);
            var barrage = Build.Skill("VoidBarrage", typeof(FireVoidBarrage), "Weapon", 0f, InterruptPriority.Any, VoidAssets.BarrageIcon);
            var breath = Build.Skill("NullBreath", typeof(NullBreath), "Weapon", 5f, InterruptPriority.Skill, VoidAssets.SecondaryIcon, "VOIDLEMURIAN_KEYWORD_NULLIFY");
            var brood = Build.Skill("BroodCall", typeof(BroodCall), "Weapon", 12f, InterruptPriority.Skill, VoidAssets.BroodIcon);
            // mustKeyPress means holding the button does not recast the skill once its cooldown
            // ends, so each cast needs a new press.
            brood.mustKeyPress = true;
            // Runs on the "Body" machine, so it takes over movement from VoidLemurianMain. Turning
            // off sprint cancelling keeps the sprint going through the cast.
            VoidRiftSkill = Build.Skill("VoidRift", typeof(VoidRift), "Body", 6f, InterruptPriority.PrioritySkill, VoidAssets.UtilityIcon, "VOIDLEMURIAN_KEYWORD_NULLIFY");
            VoidRiftSkill.cancelSprintingOnActivation = false;
            VoidRiftSkill.mustKeyPress = true;
            var mirror = Build.Skill("VoidMirror", typeof(SummonVoidMirror), "Body", 16f, InterruptPriority.PrioritySkill, VoidAssets.MirrorIcon, "VOIDLEMURIAN_KEYWORD_NULLIFY");
            mirror.cancelSprintingOnActivation = false;
            mirror.mustKeyPress = true;
            var horizon = Build.Skill("EventHorizon", typeof(ChargeEventHorizon), "Weapon", 12f, InterruptPriority.Skill, VoidAssets.SpecialIcon, "VOIDLEMURIAN_KEYWORD_COLLAPSE");
            horizon.mustKeyPress = true;
            var nest = Build.Skill("BarnacleNest", typeof(BarnacleNest), "Weapon", 20f, InterruptPriority.Skill, VoidAssets.BarnacleIcon);
            nest.mustKeyPress = true;
            var nullDomain = Build.Skill("NullDomain", typeof(CastNullDomain), "Weapon", 14f, InterruptPriority.Skill, VoidAssets.NullDomainIcon);
            nullDomain.mustKeyPress = true;

            // The cloned LemurianBruiser families are cleared first. Otherwise the new families
            // would sit beside the old GenericSkill slots.
            Build.ClearSlots(BodyPrefab);
            SkillLocator loc = BodyPrefab.GetComponent<SkillLocator>();
            var passiveFamily = Build.Slot(BodyPrefab, "VoidLemurianPassiveFamily", DevouringPassive, RebirthPassive);
            passiveFamily.loadoutTitleToken = "VOIDLEMURIAN_LOADOUT_PASSIVE";
            loc.primary = Build.Slot(BodyPrefab, "VoidLemurianPrimaryFamily", bolt, barrage);
            loc.secondary = Build.Slot(BodyPrefab, "VoidLemurianSecondaryFamily", breath, brood);
            loc.utility = Build.Slot(BodyPrefab, "VoidLemurianUtilityFamily", VoidRiftSkill, mirror);
            loc.special = Build.Slot(BodyPrefab, "VoidLemurianSpecialFamily", horizon, nest, nullDomain);
            loc.passiveSkill = new SkillLocator.PassiveSkill { enabled = false };
        }

        private static void CreateSkins()
        {
            // Every skin is built against this one model and the single renderer set prepared from
            // the vanilla skin params.
            GameObject model = BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            var renderers = Build.PrepareMeshes(model, VanillaSkinParams, VoidAssets.AbyssMaterial);
            SkinDef abyss = Build.Skin("ABYSS", model, renderers, VoidAssets.AbyssMaterial, new Color(.09f, .03f, .18f), VoidAssets.VoidPurple, new Color(.24f, .08f, .42f), new Color(1f, .45f, 1f));
            SkinDef starless = Build.Skin("STARLESS", model, renderers, VoidAssets.StarlessMaterial, new Color(.02f, .02f, .04f), new Color(.55f, .9f, 1f), new Color(.13f, .15f, .25f), new Color(.92f, .96f, 1f));
            SkinDef elder = Build.Skin("ELDER", model, renderers, VoidAssets.ElderMaterial, new Color(.55f, .18f, .1f), new Color(.95f, .6f, .2f), new Color(.35f, .25f, .15f), new Color(.86f, .73f, .27f));
            // The array order sets the skin indices, and ABYSS at index 0 is the default loadout
            // skin.
            model.GetComponent<ModelSkinController>().skins = new[] { abyss, starless, elder };
        }

        private static void CreateDisplay()
        {
            // False skips network registration, because the display exists only locally in the
            // menu.
            DisplayPrefab = PrefabAPI.InstantiateClone(BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject, "VoidLemurianDisplay", false);
            // The display's own scale comes on top of the body shrink so it fits the menu pedestal.
            DisplayPrefab.transform.localScale *= DisplayScale;
            // Hurt boxes, aim targets, aim animation and footsteps are removed so the menu model
            // cannot be hit or targeted and does not react as a live body would.
            UnityEngine.Object.DestroyImmediate(DisplayPrefab.GetComponent<HurtBoxGroup>());
            foreach (var hurtbox in DisplayPrefab.GetComponentsInChildren<HurtBox>(true)) UnityEngine.Object.DestroyImmediate(hurtbox.gameObject);
            foreach (var target in DisplayPrefab.GetComponentsInChildren<AimAssistTarget>(true)) UnityEngine.Object.DestroyImmediate(target.gameObject);
            UnityEngine.Object.DestroyImmediate(DisplayPrefab.GetComponent<AimAnimator>());
            UnityEngine.Object.DestroyImmediate(DisplayPrefab.GetComponent<FootstepHandler>());
            // The display has no CharacterBody to link to, so the model's body reference is
            // cleared.
            DisplayPrefab.GetComponent<CharacterModel>().body = null;
        }

        private static void CreateSurvivorDef()
        {
            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.cachedName = "VoidLemurian";
            Survivor.bodyPrefab = BodyPrefab;
            Survivor.displayPrefab = DisplayPrefab;
            Survivor.displayNameToken = "VOIDLEMURIAN_NAME";
            Survivor.descriptionToken = "VOIDLEMURIAN_DESCRIPTION";
            Survivor.outroFlavorToken = "VOIDLEMURIAN_OUTRO_FLAVOR";
            Survivor.mainEndingEscapeFailureFlavorToken = "VOIDLEMURIAN_OUTRO_FAILURE";
            Survivor.primaryColor = VoidAssets.VoidPurple;
            // This sets where the survivor falls in the character select order. A higher value
            // sorts later.
            Survivor.desiredSortPosition = 100f;
            ContentAddition.AddSurvivorDef(Survivor);
        }

        private static void CreateMaster()
        {
            // The final true registers the master as a network prefab, and the next line swaps its
            // body for the void lemurian one.
            MasterPrefab = PrefabAPI.InstantiateClone(Asset.Load<GameObject>("RoR2/Base/LemurianBruiser/LemurianBruiserMaster.prefab"), "VoidLemurianMonsterMaster", true);
            MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = BodyPrefab;
            // The vanilla drivers are removed so that only the six below remain. They are added in
            // priority order: the three attacks first, then Chase, ReturnToLeader and Idle, which
            // only move or stand.
            Build.ClearDrivers(MasterPrefab);
            Build.Driver(MasterPrefab, "Breath", SkillSlot.Secondary, AISkillDriver.TargetType.CurrentEnemy, 0, 20, AISkillDriver.MovementType.StrafeMovetarget, true, false);
            Build.Driver(MasterPrefab, "Special", SkillSlot.Special, AISkillDriver.TargetType.CurrentEnemy, 0, 45, AISkillDriver.MovementType.StrafeMovetarget, true, false);
            Build.Driver(MasterPrefab, "Bolt", SkillSlot.Primary, AISkillDriver.TargetType.CurrentEnemy, 0, 60, AISkillDriver.MovementType.StrafeMovetarget, true, false);
            Build.Driver(MasterPrefab, "Chase", SkillSlot.None, AISkillDriver.TargetType.CurrentEnemy, 0, Mathf.Infinity, AISkillDriver.MovementType.ChaseMoveTarget, false, true);
            // This driver and Idle target CurrentLeader, so they only matter for a master that has
            // a leader, such as a minion.
            Build.Driver(MasterPrefab, "ReturnToLeader", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, 15, Mathf.Infinity, AISkillDriver.MovementType.ChaseMoveTarget, false, true);
            Build.Driver(MasterPrefab, "Idle", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, 0, Mathf.Infinity, AISkillDriver.MovementType.Stop, false, false);
            // Registers the master so the game can spawn this body under AI control.
            ContentAddition.AddMaster(MasterPrefab);
        }
    }
}
