/*
 * Builds two summonable characters. The whelp is cloned from the vanilla Lemurian and gets its own
 * stats, skills, skin and AI drivers; the mirror is cloned from the survivor's own body and master
 * and given another material. Create needs LemurianSurvivor's prefabs and VoidRiftSkill to exist
 * first, because the mirror clones them and the whelp reuses the skill. The mirror's body index is
 * resolved on load and read by the death hook, which sets off a void blast where a mirror dies,
 * credited to its owner when it has one.
 */
using System;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using VoidLemurian.States;

namespace VoidLemurian
{
    internal static class Summons
    {
        public static GameObject WhelpBody, WhelpMaster, MirrorBody, MirrorMaster;
        /// <summary>
        /// Stays None until the catalogs load; the death hook ignores None so no body can match
        /// early.
        /// </summary>
        public static BodyIndex MirrorBodyIndex = BodyIndex.None;
        public const float MirrorBurstRadius = 12f;
        /// <summary>
        /// Multiplier on the attacker's damage stat for the mirror's death blast.
        /// </summary>
        public const float MirrorBurstDamage = 4f;

        public static void Create()
        {
            CreateWhelp();
            CreateWhelpMaster();
            CreateMirror();
            // Body indices exist only after catalog load, so the lookup is deferred to onLoad.
            RoR2Application.onLoad += delegate { MirrorBodyIndex = BodyCatalog.FindBodyIndex(MirrorBody); };
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        }

        private static void CreateWhelp()
        {
            WhelpBody = PrefabAPI.InstantiateClone(Asset.Load<GameObject>("RoR2/Base/Lemurian/LemurianBody.prefab"), "VoidLemurianWhelpBody", true);
            CharacterBody body = WhelpBody.GetComponent<CharacterBody>();
            body.baseNameToken = "VOIDLEMURIAN_WHELP_NAME";
            body.subtitleNameToken = "VOIDLEMURIAN_WHELP_SUBTITLE";
            // Adds the Void and ImmuneToExecutes flags to whatever flags the vanilla Lemurian
            // already had.
            body.bodyFlags |= CharacterBody.BodyFlags.Void | CharacterBody.BodyFlags.ImmuneToExecutes;
            body.portraitIcon = VoidAssets.WhelpPortrait;
            body.bodyColor = VoidAssets.VoidPurple;
            // Turning off automatic level stats makes the per-level values below apply as written:
            // at level 3, max health is 110 + 2 × 33 = 176.
            body.autoCalculateLevelStats = false;
            body.baseMaxHealth = 110f; body.levelMaxHealth = 33f; body.baseRegen = 1f; body.levelRegen = .2f;
            body.baseDamage = 12f; body.levelDamage = 2.4f; body.baseArmor = 0f;
            body.baseMoveSpeed = 9f; body.baseJumpPower = 16f;
            DeathRewards rewards = WhelpBody.GetComponent<DeathRewards>();
            // Without DeathRewards, killing a whelp gives no reward.
            if (rewards) UnityEngine.Object.DestroyImmediate(rewards);
            SetStateOnHurt pain = WhelpBody.GetComponent<SetStateOnHurt>();
            if (pain) pain.canBeHitStunned = false;
            // Interaction components are added only when missing, so the clone never ends up with
            // two of them.
            if (!WhelpBody.GetComponent<Interactor>()) WhelpBody.AddComponent<Interactor>().maxInteractionDistance = 3f;
            if (!WhelpBody.GetComponent<InteractionDriver>()) WhelpBody.AddComponent<InteractionDriver>();
            if (!WhelpBody.GetComponent<EquipmentSlot>()) WhelpBody.AddComponent<EquipmentSlot>();
            foreach (var esm in WhelpBody.GetComponents<EntityStateMachine>())
                if (esm.customName == "Body") esm.mainStateType = new EntityStates.SerializableEntityStateType(typeof(VoidLemurianMain));
            CreateWhelpSkills();
            CreateWhelpSkin();
            ContentAddition.AddBody(WhelpBody);
        }

        private static void CreateWhelpSkills()
        {
            var bite = Asset.Load<SkillDef>("RoR2/Base/Lemurian/LemurianBodyBite.asset");
            // Spit has no cooldown; the bite waits 1.5 seconds and runs on the vanilla bite's
            // machine when that asset loads, otherwise on "Weapon".
            var spit = Build.Skill("WhelpSpit", typeof(WhelpSpit), "Weapon", 0, EntityStates.InterruptPriority.Any, VoidAssets.PrimaryIcon);
            var whelpBite = Build.Skill("WhelpBite", typeof(EntityStates.LemurianMonster.Bite), bite ? bite.activationStateMachineName : "Weapon", 1.5f, EntityStates.InterruptPriority.Skill, VoidAssets.BiteIcon);
            // The old slots are cleared first, so every locator slot is reassigned here, and
            // special is left empty.
            Build.ClearSlots(WhelpBody);
            SkillLocator loc = WhelpBody.GetComponent<SkillLocator>();
            loc.primary = Build.Slot(WhelpBody, "VoidLemurianWhelpPrimaryFamily", spit);
            loc.secondary = Build.Slot(WhelpBody, "VoidLemurianWhelpSecondaryFamily", whelpBite);
            loc.utility = Build.Slot(WhelpBody, "VoidLemurianWhelpUtilityFamily", LemurianSurvivor.VoidRiftSkill);
            loc.special = null;
            loc.passiveSkill = new SkillLocator.PassiveSkill { enabled = true, skillNameToken = "VOIDLEMURIAN_WHELP_PASSIVE_NAME", skillDescriptionToken = "VOIDLEMURIAN_WHELP_PASSIVE_DESCRIPTION", icon = VoidAssets.RebirthIcon };
        }

        private static void CreateWhelpSkin()
        {
            GameObject model = WhelpBody.GetComponent<ModelLocator>().modelTransform.gameObject;
            // PrepareMeshes runs before Skin so the skin records the vanilla Lemurian meshes
            // rather than whatever the clone held.
            var renderers = Build.PrepareMeshes(model, "RoR2/Base/Lemurian/skinLemurianBodyDefault_params.asset", VoidAssets.WhelpMaterial);
            SkinDef whelp = Build.Skin("WHELP", model, renderers, VoidAssets.WhelpMaterial, new Color(.09f, .03f, .18f), VoidAssets.VoidPurple, new Color(.24f, .08f, .42f), new Color(1f, .45f, 1f));
            model.GetComponent<ModelSkinController>().skins = new[] { whelp };
        }

        private static void CreateWhelpMaster()
        {
            WhelpMaster = PrefabAPI.InstantiateClone(Asset.Load<GameObject>("RoR2/Base/Lemurian/LemurianMaster.prefab"), "VoidLemurianWhelpMaster", true);
            WhelpMaster.GetComponent<CharacterMaster>().bodyPrefab = WhelpBody;
            Build.ClearDrivers(WhelpMaster);
            // Drivers are tried in the order added, so this is their priority: with an enemy 20
            // away, Bite fails its 6-unit range and Spit runs if ready and in sight; otherwise
            // ReturnWhenFar takes over once the leader is 50 or more away.
            Build.Driver(WhelpMaster, "Bite", SkillSlot.Secondary, AISkillDriver.TargetType.CurrentEnemy, 0, 6, AISkillDriver.MovementType.ChaseMoveTarget, true, false);
            Build.Driver(WhelpMaster, "Spit", SkillSlot.Primary, AISkillDriver.TargetType.CurrentEnemy, 0, 35, AISkillDriver.MovementType.StrafeMovetarget, true, false);
            Build.Driver(WhelpMaster, "ReturnWhenFar", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, 50, Mathf.Infinity, AISkillDriver.MovementType.ChaseMoveTarget, false, true);
            Build.Driver(WhelpMaster, "Chase", SkillSlot.None, AISkillDriver.TargetType.CurrentEnemy, 0, 60, AISkillDriver.MovementType.ChaseMoveTarget, false, true);
            Build.Driver(WhelpMaster, "ReturnToLeader", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, 12, Mathf.Infinity, AISkillDriver.MovementType.ChaseMoveTarget, false, true);
            // The catch-all last driver makes the whelp stand still whenever nothing above
            // applies.
            Build.Driver(WhelpMaster, "Idle", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, 0, Mathf.Infinity, AISkillDriver.MovementType.Stop, false, false);
            ContentAddition.AddMaster(WhelpMaster);
        }

        private static void CreateMirror()
        {
            MirrorBody = PrefabAPI.InstantiateClone(LemurianSurvivor.BodyPrefab, "VoidLemurianMirrorBody", true);
            CharacterBody body = MirrorBody.GetComponent<CharacterBody>();
            body.baseNameToken = "VOIDLEMURIAN_MIRROR_NAME";
            body.subtitleNameToken = "VOIDLEMURIAN_SUBTITLE";
            // A null pod prefab keeps the mirror from arriving in a drop pod.
            body.preferredPodPrefab = null;
            GameObject model = MirrorBody.GetComponent<ModelLocator>().modelTransform.gameObject;
            // The mirror keeps the meshes it was cloned with; only each renderer's material is
            // swapped.
            var skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var baseInfos = new CharacterModel.RendererInfo[skinned.Length];
            for (int i = 0; i < skinned.Length; i++) baseInfos[i] = Build.RendererInfo(skinned[i], VoidAssets.StarlessMaterial);
            model.GetComponent<CharacterModel>().baseRendererInfos = baseInfos;
            SkinDef starless = Build.Skin("MIRROR", model, skinned, VoidAssets.StarlessMaterial, new Color(.02f, .02f, .04f), new Color(.55f, .9f, 1f), new Color(.13f, .15f, .25f), new Color(.92f, .96f, 1f));
            model.GetComponent<ModelSkinController>().skins = new[] { starless };
            ContentAddition.AddBody(MirrorBody);

            MirrorMaster = PrefabAPI.InstantiateClone(LemurianSurvivor.MasterPrefab, "VoidLemurianMirrorMaster", true);
            MirrorMaster.GetComponent<CharacterMaster>().bodyPrefab = MirrorBody;
            ContentAddition.AddMaster(MirrorMaster);
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            CharacterBody dead = report.victimBody;
            // Only a mirror's death sets off the blast; every other body returns here.
            if (!dead || dead.bodyIndex == BodyIndex.None || dead.bodyIndex != MirrorBodyIndex) return;
            CharacterBody owner = report.victimMaster && report.victimMaster.minionOwnership && report.victimMaster.minionOwnership.ownerMaster
                ? report.victimMaster.minionOwnership.ownerMaster.GetBody() : null;
            // The blast credits the owner's body when one exists, and otherwise the dead mirror,
            // so it always has an attacker whose damage it can scale from.
            CharacterBody attacker = owner ? owner : dead;
            Vector3 position = dead.corePosition;
            new BlastAttack
            {
                attacker = attacker.gameObject, inflictor = dead.gameObject,
                teamIndex = report.victimTeamIndex, position = position,
                radius = MirrorBurstRadius, baseDamage = attacker.damage * MirrorBurstDamage,
                baseForce = 800f, crit = attacker.RollCrit(),
                damageType = new DamageTypeCombo(DamageType.AOE, DamageTypeExtended.Generic, DamageSource.Utility),
                damageColorIndex = DamageColorIndex.Void, falloffModel = BlastAttack.FalloffModel.None, procCoefficient = 1f,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            // The effect is scaled to the burst radius, so the visual matches the area the blast
            // hits.
            EffectManager.SpawnEffect(VoidAssets.RiftExplosion, new EffectData { origin = position, scale = MirrorBurstRadius }, true);
        }
    }
}
