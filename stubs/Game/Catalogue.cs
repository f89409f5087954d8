// Stand-in for the game's addressable asset catalogue: a placeholder for every key that src/ loads.
// Missing art is blank (mid-grey textures, not readable, as the game's are); prefabs carry the
// components src/ looks up; entity state configurations hold the fields src/ reads. Made on first
// load and kept, so the same key gives the same object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using HG.GeneralSerializer;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2 {
  static class GameAssets {
    static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

    internal static Object Load(object key) {
      // Only string keys are served, and any other key or any path not listed in Make gives null
      // here, without the error that Addressables reports for an unknown key.
      if (!(key is string path)) return null;
      if (!loaded.TryGetValue(path, out Object asset)) {
        asset = Make(path, Path.GetFileNameWithoutExtension(path));
        if (asset) asset.name = Path.GetFileNameWithoutExtension(path);
        loaded[path] = asset;
      }
      return asset;
    }

    static Object Make(string key, string name) {
      switch (key) {
        case "RoR2/Base/Common/ColorRamps/texRampNullifier.png":
        case "RoR2/DLC1/Common/ColorRamps/texRampVoidArenaShield.png":
        case "RoR2/Base/LemurianBruiser/LemurianBruiserBody.png":
        case "RoR2/Base/Lemurian/LemurianBody.png":
        case "RoR2/DLC1/ExtraLifeVoid/texHippoVoidIcon.png":
        case "RoR2/Base/GhostOnKill/texMaskIcon.png":
          return Blank(name);
        case "RoR2/Base/Lemurian/matLemurianBruiser.mat":
        case "RoR2/Base/Lemurian/matLemurian.mat":
          return Mat(name, "Hopoo Games/Deferred/Standard", ("_MainTex", Blank(name + "Diffuse")), ("_EmTex", Blank(name + "Emission")));
        case "RoR2/DLC1/VoidSurvivor/ChargeMegaBlaster.asset":
        case "RoR2/DLC1/VoidSurvivor/FireHandBeam.asset":
        case "RoR2/DLC1/VoidSurvivor/VoidBlinkUp.asset":
        case "RoR2/DLC1/VoidSurvivor/FireCorruptDisk.asset":
        case "RoR2/DLC1/VoidSurvivor/VoidSurvivorPassive.asset":
        case "RoR2/DLC1/VoidSurvivor/CrushCorruption.asset":
        case "RoR2/DLC1/VoidSurvivor/SwingMelee.asset":
        case "RoR2/Base/Mage/MageBodyFireFirebolt.asset":
        case "RoR2/Base/Engi/EngiBodyPlaceTurret.asset":
        case "RoR2/Base/Lemurian/LemurianBodyBite.asset":
          SkillDef skill = ScriptableObject.CreateInstance<SkillDef>();
          skill.icon = Sprite.Create(Blank(name + "Icon"), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
          skill.activationStateMachineName = "Weapon";
          return skill;
        case "RoR2/Base/LemurianBruiser/skinLemurianBruiserBodyDefault_params.asset":
        case "RoR2/Base/Lemurian/skinLemurianBodyDefault_params.asset":
          SkinDefParams skin = ScriptableObject.CreateInstance<SkinDefParams>();
          skin.meshReplacements = new[] { new SkinDefParams.MeshReplacement { mesh = new Mesh { name = name + "Mesh" } } };
          return skin;
        case "RoR2/Base/LemurianBruiser/LemurianBruiserBody.prefab":
          return Body(name, 560f, 20f, typeof(Interactor), typeof(InteractionDriver), typeof(EquipmentSlot));
        case "RoR2/Base/Lemurian/LemurianBody.prefab":
          return Body(name, 80f, 11f);
        case "RoR2/Base/Croco/CrocoBody.prefab":
          return Body(name, 110f, 12f);
        case "RoR2/DLC1/VoidBarnacle/VoidBarnacleAllyBody.prefab":
          return Body(name, 80f, 12f);
        case "RoR2/Base/LemurianBruiser/LemurianBruiserMaster.prefab":
          return Master(name, "RoR2/Base/LemurianBruiser/LemurianBruiserBody.prefab", "FlameBreath", "Fireball", "Chase");
        case "RoR2/Base/Lemurian/LemurianMaster.prefab":
          return Master(name, "RoR2/Base/Lemurian/LemurianBody.prefab", "Bite", "Fireball", "Chase");
        case "RoR2/DLC1/VoidBarnacle/VoidBarnacleAllyMaster.prefab":
          return Master(name, "RoR2/DLC1/VoidBarnacle/VoidBarnacleAllyBody.prefab", "Shoot");
        case "RoR2/DLC1/VoidSurvivor/VoidSurvivorPod.prefab":
          return Prefab(name);
        case "RoR2/DLC1/ExtraLifeVoid/VoidRezEffect.prefab":
        case "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab":
        case "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab":
        case "RoR2/DLC1/ElementalRingVoid/ElementalRingVoidImplodeEffect.prefab":
          return Effect(name);
        case "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallProjectile.prefab":
          return Projectile(name, 80f, typeof(ProjectileSteerTowardTarget));
        case "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterBigProjectile.prefab":
          GameObject big = Projectile(name, 50f, typeof(ProjectileImpactExplosion));
          big.GetComponent<ProjectileImpactExplosion>().lifetime = 1f;
          big.GetComponent<ProjectileImpactExplosion>().blastRadius = 5f;
          return big;
        case "RoR2/Base/Nullifier/NullifierDeathBombProjectile.prefab":
          GameObject bomb = Projectile(name, 0f, typeof(ProjectileImpactExplosion));
          bomb.GetComponent<ProjectileImpactExplosion>().lifetime = 3f;
          bomb.GetComponent<ProjectileImpactExplosion>().blastRadius = 12f;
          bomb.GetComponent<ProjectileImpactExplosion>().fireChildren = true;
          return bomb;
        case "RoR2/DLC1/ElementalRingVoid/ElementalRingVoidBlackHole.prefab":
          GameObject hole = Projectile(name, 0f, typeof(ProjectileExplosion), typeof(ProjectileFuse), typeof(RadialForce), typeof(ObjectScaleCurve));
          Child(hole, "Sphere", Vector3.zero).AddComponent<ObjectScaleCurve>().timeMax = 2f;
          hole.GetComponent<ObjectScaleCurve>().timeMax = 0.5f;
          return hole;
        case "RoR2/Base/Lemurian/EntityStates.LemurianMonster.Bite.asset":
          return Esc(("damageCoefficient", "2"));
        case "RoR2/Base/LemurianBruiser/EntityStates.LemurianBruiserMonster.SpawnState.asset":
          return Esc(("spawnSoundString", "Play_lemurianBruiser_spawn"));
        case "RoR2/Base/LemurianBruiser/EntityStates.LemurianBruiserMonster.Flamebreath.asset":
          return Esc(("flamethrowerEffectPrefab", Effect("FlamebreathEffect")), ("startAttackSoundString", "Play_flamebreath_start"), ("endAttackSoundString", "Play_flamebreath_end"));
        case "RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.VoidBlinkBase+VoidBlinkUp.asset":
          return Esc(("blinkVfxPrefab", Effect("VoidBlinkVfx")), ("blinkEffectPrefab", Effect("VoidBlinkMuzzleflash")),
            ("overlayMaterial", Mat("matVoidBlinkOverlay", "Hopoo Games/FX/Cloud Remap", ("_TintColor", new Color(1f, 0.5f, 1f)))),
            ("beginSoundString", "Play_voidBlink_start"), ("endSoundString", "Play_voidBlink_end"));
        case "RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.Weapon.FireMegaBlasterSmall.asset":
          return Esc(("muzzleflashEffectPrefab", Effect("MegaBlasterSmallMuzzleflash")), ("attackSoundString", "Play_megaBlaster_small"));
        case "RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.Weapon.FireMegaBlasterBig.asset":
          return Esc(("muzzleflashEffectPrefab", Effect("MegaBlasterBigMuzzleflash")), ("attackSoundString", "Play_megaBlaster_big"));
        case "RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.Weapon.ChargeMegaBlaster.asset":
          return Esc(("chargeEffectPrefab", Effect("ChargeMegaBlasterEffect")), ("chargeSoundString", "Play_megaBlaster_charge"));
        default:
          return null;
      }
    }

    static Texture2D Blank(string name) {
      var texture = new Texture2D(16, 16) { name = name };
      texture.SetPixels(Enumerable.Repeat(new Color(0.5f, 0.5f, 0.5f), 256).ToArray());
      texture.Apply(false, true);
      return texture;
    }

    static Material Mat(string name, string shader, params (string property, object value)[] properties) {
      var material = new Material(Shader.Find(shader)) { name = name };
      foreach (var (property, value) in properties) {
        if (value is Texture texture) material.SetTexture(property, texture);
        else material.SetColor(property, (Color)value);
      }
      return material;
    }

    static GameObject Prefab(string name, params Type[] components) {
      var go = new GameObject(name, false);
      foreach (Type type in components) go.AddComponent(type);
      return go;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition, params Type[] components) {
      GameObject child = Prefab(name, components);
      child.transform.SetParent(parent.transform);
      child.transform.localPosition = localPosition;
      return child;
    }

    static EntityStateConfiguration Esc(params (string field, object value)[] fields) {
      EntityStateConfiguration esc = ScriptableObject.CreateInstance<EntityStateConfiguration>();
      esc.serializedFieldsCollection.serializedFields = fields.Select(f => new SerializedField {
        fieldName = f.field,
        fieldValue = f.value is string text ? new SerializedValue { stringValue = text } : new SerializedValue { objectValue = (Object)f.value }
      }).ToArray();
      return esc;
    }

    // Particles (one with a remap material, one tinted), a distortion and a light.
    static GameObject Effect(string name) {
      GameObject effect = Prefab(name, typeof(ScaleParticleSystemDuration), typeof(Light));
      effect.GetComponent<Light>().color = new Color(1f, 0.55f, 0.1f);
      Particles(effect, "Flames", new ParticleSystem.MinMaxGradient(new Color(1f, 0.5f, 0f)),
        Mat("matFlames", "Hopoo Games/FX/Cloud Remap", ("_RemapTex", Blank("texRampFire")), ("_TintColor", new Color(1f, 0.6f, 0.2f))));
      Particles(effect, "Glow", new ParticleSystem.MinMaxGradient(new Color(1f, 0.3f, 0f), new Color(1f, 0.8f, 0.2f)),
        Mat("matGlow", "Hopoo Games/FX/Additive", ("_TintColor", new Color(1f, 0.4f, 0f)), ("_Color", new Color(0.6f, 0.55f, 0.5f))));
      Particles(effect, "Distortion", new ParticleSystem.MinMaxGradient(Color.white),
        Mat("matDistortion", "Hopoo Games/FX/Distortion", ("_TintColor", new Color(1f, 0.5f, 0f))));
      return effect;
    }

    static void Particles(GameObject effect, string name, ParticleSystem.MinMaxGradient startColor, Material material) {
      GameObject child = Child(effect, name, Vector3.zero, typeof(ParticleSystem), typeof(ParticleSystemRenderer));
      ParticleSystem.MainModule main = child.GetComponent<ParticleSystem>().main;
      main.startColor = startColor;
      child.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
    }

    static GameObject Projectile(string name, float speed, params Type[] parts) {
      GameObject projectile = Prefab(name, new[] { typeof(ProjectileController), typeof(TeamFilter), typeof(ProjectileDamage), typeof(ProjectileSimple) }.Concat(parts).ToArray());
      projectile.GetComponent<ProjectileSimple>().desiredForwardSpeed = speed;
      projectile.GetComponent<ProjectileController>().ghostPrefab = Effect(name + "Ghost");
      return projectile;
    }

    static GameObject Body(string name, float health, float damage, params Type[] extras) {
      GameObject body = Prefab(name, new[] {
        typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent), typeof(CharacterMotor), typeof(KinematicCharacterMotor),
        typeof(CapsuleCollider), typeof(InputBankTest), typeof(SkillLocator), typeof(CharacterDirection), typeof(SetStateOnHurt),
        typeof(CameraTargetParams), typeof(DeathRewards), typeof(ModelLocator)
      }.Concat(extras).ToArray());
      var stats = body.GetComponent<CharacterBody>();
      stats.baseMaxHealth = health;
      stats.baseDamage = damage;
      body.GetComponent<KinematicCharacterMotor>().SetCapsuleDimensions(1f, 3f, 1.5f);
      body.GetComponent<CameraTargetParams>().cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
      foreach (var (machineName, main) in new[] { ("Body", typeof(GenericCharacterMain)), ("Weapon", typeof(Idle)) }) {
        var machine = body.AddComponent<EntityStateMachine>();
        machine.customName = machineName;
        machine.mainStateType = new SerializableEntityStateType(main);
      }
      var locator = body.GetComponent<SkillLocator>();
      locator.primary = body.AddComponent<GenericSkill>();
      locator.secondary = body.AddComponent<GenericSkill>();
      locator.utility = body.AddComponent<GenericSkill>();
      locator.special = body.AddComponent<GenericSkill>();
      Child(body, "CameraPivot", new Vector3(0f, 1.6f, 0f));

      GameObject model = Child(body, "mdl" + name, new Vector3(0f, 0f, 0.2f), typeof(CharacterModel), typeof(ModelSkinController),
        typeof(ChildLocator), typeof(HurtBoxGroup), typeof(AimAnimator), typeof(FootstepHandler));
      body.GetComponent<ModelLocator>().modelTransform = model.transform;
      model.GetComponent<CharacterModel>().body = stats;
      model.GetComponent<ChildLocator>().transformPairs = new[] {
        new ChildLocator.NameTransformPair { name = "MuzzleMouth", transform = Child(model, "MuzzleMouth", new Vector3(0f, 1.5f, 1f)).transform }
      };
      HurtBox hurtBox = Child(model, "HurtBox", new Vector3(0f, 1f, 0f), typeof(HurtBox)).GetComponent<HurtBox>();
      hurtBox.healthComponent = body.GetComponent<HealthComponent>();
      hurtBox.hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
      model.GetComponent<HurtBoxGroup>().hurtBoxes = new[] { hurtBox };
      stats.mainHurtBox = hurtBox;
      Child(model, "AimAssist", Vector3.zero, typeof(AimAssistTarget));
      var infos = new List<CharacterModel.RendererInfo>();
      foreach (string part in new[] { "Body", "Spikes" }) {
        var renderer = Child(model, name + part + "Mesh", Vector3.zero, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = new Mesh { name = name + part };
        infos.Add(new CharacterModel.RendererInfo { renderer = renderer });
      }
      model.GetComponent<CharacterModel>().baseRendererInfos = infos.ToArray();
      return body;
    }

    static GameObject Master(string name, string bodyKey, params string[] drivers) {
      GameObject master = Prefab(name, typeof(CharacterMaster), typeof(Inventory), typeof(MinionOwnership), typeof(BaseAI));
      master.GetComponent<CharacterMaster>().bodyPrefab = (GameObject)Load(bodyKey);
      foreach (string driver in drivers) master.AddComponent<AISkillDriver>().customName = driver;
      return master;
    }
  }
}
