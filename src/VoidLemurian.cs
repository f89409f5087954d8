/*
 * Sets up a Risk of Rain 2 character mod through BepInEx. The plugin's Awake binds one config
 * value, registers display text, builds shared visual assets, and then calls the projectile,
 * survivor, summon and hook setup in that order. Tokens adds one prefix to every key and passes
 * the text to R2API's LanguageAPI; it fills one damage figure from a vanilla entity-state asset.
 * VoidAssets loads vanilla materials, textures, skill icons, effects and sound names into public
 * static fields. It derives recoloured copies by reading textures back through a render texture
 * and remapping their pixels, or by cloning prefabs and swapping their materials and colours.
 */
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HG;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace VoidLemurian
{
    /// <summary>
    /// The GUID, name and version here are literals that match the constants below, so a change to
    /// one needs the same change to the other.
    /// </summary>
    [BepInPlugin("com.VoidLemurian", "VoidLemurian", "1.1.0")]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.skins", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    public class VoidLemurianPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.VoidLemurian";
        public const string PluginName = "VoidLemurian";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Null until Awake assigns it. VoidTint writes warnings through it during VoidAssets.Init,
        /// so the assignment has to come before that call.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // One shared size rather than per-player scale: every client must agree on the body radius.
        internal static ConfigEntry<float> BodySize;

        /// <summary>
        /// Runs once at plugin load. VoidAssets.Init fills its static fields before the projectile,
        /// survivor and summon setup runs, so those fields are already set when that setup starts.
        /// </summary>
        void Awake()
        {
            Log = Logger;

            // The default is 0.4. AcceptableValueRange makes BepInEx clamp any value from the
            // config file into 0.25 to 0.8.
            BodySize = Config.Bind("General", "Body size", 0.4f,
                new ConfigDescription(
                    "Size relative to a vanilla Elder Lemurian. Every player in a lobby needs the same value.",
                    new AcceptableValueRange<float>(0.25f, 0.8f)));

            Tokens.Register();
            VoidAssets.Init();
            LemurianProjectiles.Create();
            LemurianSurvivor.Create();
            Summons.Create();
            LemurianPassive.Hook();
            VoidRebirth.Hook();
        }
    }

    static class Tokens
    {
        /// <summary>
        /// Prepended to every key passed to Add, so "NAME" is registered as "VOIDLEMURIAN_NAME".
        /// </summary>
        public const string Prefix = "VOIDLEMURIAN_";

        // The glide is toggled by holding jump mid-air, so it belongs in the same sentence as the
        // skill it extends.
        const string GlideNote = " Hold <style=cIsUtility>Jump</style> while falling to <style=cIsUtility>glide</style>.";

        /// <summary>
        /// Registers each string once under its prefixed key. A few values are built at call time:
        /// some descriptions append GlideNote, and the bite text reads a vanilla asset.
        /// </summary>
        public static void Register()
        {
            Add("NAME", "Void Lemurian");
            Add("SUBTITLE", "Elder of the Abyss");
            Add("DESCRIPTION",
                "The Void Lemurian is an Elder Lemurian that wandered into the Void and came back wrong, hungry for anything that still has a shape." +
                "<color=#CCD3E0>\n\n< ! > Void Bolt homes in on enemies, so keep firing while you reposition." +
                "\n\n< ! > Null Breath roots whole packs in place. Follow it with Event Horizon to finish them together." +
                "\n\n< ! > Void Rift makes you untargetable and cleanses debuffs. Use it to escape or to dive into a crowd." +
                "\n\n< ! > Summons (whelps, mirrors, barnacles) fight for you, so Void Rebirth pairs well with them." +
                "\n\n< ! > Hold Jump while falling to glide. Look up during Void Rift to rise.</color>\n");
            Add("LORE",
                "The survey drone recorded only static, then a shape: an elder lemurian with scales the colour of a bruise and a mouth full of violet light." +
                "\n\nIt did not hunt like the others of Petrichor V. It waited for the planet to open a door, and walked through." +
                "\n\nWhatever it once was, the Void has finished with it. Now it is only hunger.");

            Add("OUTRO_FLAVOR", "..and so it left, the hunger of the Void sated for now.");
            Add("OUTRO_FAILURE", "..and so it vanished, swallowed by the abyss it once called home.");

            Add("LOADOUT_PASSIVE", "Passive");
            Add("SKIN_ABYSS_NAME", "Abyssal");
            Add("SKIN_STARLESS_NAME", "Starless");
            Add("SKIN_ELDER_NAME", "Elder");
            Add("SKIN_WHELP_NAME", "Whelp");
            Add("SKIN_MIRROR_NAME", "Mirror");

            // The passive's description ends with GlideNote, so the glide is explained in the same
            // tooltip.
            Add("DEVOURINGABYSS_NAME", "Devouring Abyss");
            Add("DEVOURINGABYSS_DESCRIPTION",
                "Hits have a <style=cIsDamage>15%</style> chance to <style=cIsDamage>Collapse</style> enemies. Killing a Collapsed enemy <style=cIsHealing>heals 5% of your maximum health</style>." + GlideNote);

            // Like Devouring Abyss, this alternative passive also ends with GlideNote.
            Add("VOIDREBIRTH_NAME", "Void Rebirth");
            Add("VOIDREBIRTH_DESCRIPTION",
                "<style=cIsHealing>Once per stage</style>, when you die you shed your body and rise again as a <style=cIsUtility>Void Whelp</style> with all your items. You become the Void Lemurian again on the next stage." + GlideNote);

            // Skill display names and descriptions.
            Add("VOIDBOLT_NAME", "Void Bolt");
            Add("VOIDBOLT_DESCRIPTION", "Spit a <style=cIsUtility>homing</style> void bolt for <style=cIsDamage>260% damage</style>.");
            Add("VOIDBARRAGE_NAME", "Void Barrage");
            Add("VOIDBARRAGE_DESCRIPTION", "Spit a fan of <style=cIsDamage>3</style> void bolts for <style=cIsDamage>3x120% damage</style>.");
            Add("NULLBREATH_NAME", "Null Breath");
            Add("NULLBREATH_DESCRIPTION", "<style=cIsUtility>Nullifying</style>. Breathe a torrent of void flame that pierces enemies for <style=cIsDamage>1000% damage</style>.");
            Add("BROODCALL_NAME", "Brood Call");
            Add("BROODCALL_DESCRIPTION", "Call <style=cIsUtility>2 Void Whelps</style> out of the ground. They spit void bolts, bite, <style=cIsUtility>copy your items</style> and stay until killed. Recasting replaces them with fresh ones.");
            Add("VOIDRIFT_NAME", "Void Rift");
            Add("VOIDRIFT_DESCRIPTION", "Dissolve into the Void and <style=cIsUtility>rift forward</style>, becoming <style=cIsUtility>intangible</style> and <style=cIsUtility>cleansing all debuffs</style>. Emerge in a <style=cIsUtility>Nullifying</style> burst for <style=cIsDamage>400% damage</style>.");
            Add("VOIDMIRROR_NAME", "Void Mirror");
            Add("VOIDMIRROR_DESCRIPTION", "Split off a <style=cIsUtility>void clone</style> that <style=cIsUtility>copies your items</style> and fights for <style=cIsUtility>12 seconds</style>, then collapses in a <style=cIsUtility>Nullifying</style> burst for <style=cIsDamage>400% damage</style>. You turn <style=cIsUtility>invisible</style> for <style=cIsUtility>3 seconds</style>.");
            Add("EVENTHORIZON_NAME", "Event Horizon");
            Add("EVENTHORIZON_DESCRIPTION", "Launch a void orb for <style=cIsDamage>300% damage</style> that tears open a <style=cIsUtility>singularity</style>. It drags enemies in for <style=cIsDamage>9x50% damage</style>, then implodes for <style=cIsDamage>1000% damage</style> and <style=cIsDamage>Collapses</style> everything caught.");
            Add("BARNACLENEST_NAME", "Barnacle Nest");
            Add("BARNACLENEST_DESCRIPTION", "Plant <style=cIsUtility>2 Void Barnacles</style> where you aim. They shoot void bullets at enemies, <style=cIsUtility>copy your items</style> and stay until destroyed. Recasting moves them to the new spot.");
            Add("NULLDOMAIN_NAME", "Null Domain");
            Add("NULLDOMAIN_DESCRIPTION", "Open a huge void zone where you aim. Everything inside takes <style=cIsDamage>9x40% damage</style>, then the zone detonates for <style=cIsDamage>1000% damage</style> and <style=cIsHealth>instantly kills</style> non-boss enemies below <style=cIsHealth>30% health</style>.");

            // The whelp strings describe the form the character takes after Void Rebirth, not the
            // summoned whelps.
            Add("WHELP_NAME", "Void Whelp");
            Add("WHELP_SUBTITLE", "Spawn of the Abyss");
            Add("WHELP_PASSIVE_NAME", "What Remains");
            Add("WHELP_PASSIVE_DESCRIPTION",
                "All that's left after Void Rebirth. Survive to the next stage to regrow into the Void Lemurian." + GlideNote);
            Add("WHELPSPIT_NAME", "Void Spit");
            Add("WHELPSPIT_DESCRIPTION", "Spit a <style=cIsUtility>homing</style> void bolt for <style=cIsDamage>200% damage</style>.");
            Add("WHELPBITE_NAME", "Void Bite");
            // The percentage is computed when Register runs, so it follows whatever value the
            // vanilla bite asset holds at that moment.
            Add("WHELPBITE_DESCRIPTION", "Bite an enemy in front of you for <style=cIsDamage>" + VanillaBiteDamage() + " damage</style>.");
            Add("MIRROR_NAME", "Void Mirror");

            // The status effects carried as keywords by the skills above.
            Add("KEYWORD_NULLIFY", "<style=cKeywordName>Nullifying</style><style=cSub>Each hit adds a stack of Nullify. At 3 stacks the enemy is <style=cIsUtility>rooted</style>.</style>");
            Add("KEYWORD_COLLAPSE", "<style=cKeywordName>Collapse</style><style=cSub>After 3 seconds, deal <style=cIsDamage>400%</style> base damage. Stacks.</style>");
        }

        /// <summary>
        /// Turns the vanilla bite's damage coefficient into tooltip text. For example, a
        /// coefficient of 2.5 becomes "250%", and 1.234 rounds to "123%" because of the "0" format.
        /// If the value does not parse, it returns "bite" and the tooltip reads "for bite damage".
        /// </summary>
        static string VanillaBiteDamage()
        {
            // Parsing with the invariant culture means a decimal point is read the same way under
            // any system locale.
            if (float.TryParse(Asset.EscString("RoR2/Base/Lemurian/EntityStates.LemurianMonster.Bite.asset", "damageCoefficient"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float d))
            {
                return (d * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
            }
            return "bite";
        }

        /// <summary>
        /// Every registration goes through here, so no key can be added without the prefix.
        /// </summary>
        static void Add(string key, string text)
        {
            LanguageAPI.Add(Prefix + key, text);
        }
    }

    /// <summary>
    /// Holds every shared material, texture, sprite, prefab and sound name. Init fills them all in
    /// one pass at plugin load, and the private helpers derive recoloured copies without changing
    /// the vanilla assets they start from.
    /// </summary>
    static class VoidAssets
    {
        /// <summary>
        /// Paths of entity-state configuration assets. Init reads named fields from them, such as
        /// effect prefabs and sound strings.
        /// </summary>
        const string FlamebreathEsc = "RoR2/Base/LemurianBruiser/EntityStates.LemurianBruiserMonster.Flamebreath.asset";
        const string BlinkEsc = "RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.VoidBlinkBase+VoidBlinkUp.asset";
        const string BlasterSmallEsc = "RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.Weapon.FireMegaBlasterSmall.asset";
        const string BlasterBigEsc = "RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.Weapon.FireMegaBlasterBig.asset";
        const string ChargeBlasterEsc = "RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.Weapon.ChargeMegaBlaster.asset";

        /// <summary>
        /// Recoloured body materials, plus the untouched vanilla elder material kept for the
        /// "Elder" option.
        /// </summary>
        public static Material AbyssMaterial;
        public static Material StarlessMaterial;
        public static Material ElderMaterial;
        public static Material WhelpMaterial;
        public static Texture2D Portrait;
        public static Texture2D WhelpPortrait;
        public static Sprite PassiveIcon;
        public static Sprite RebirthIcon;
        public static Sprite PrimaryIcon;
        public static Sprite BarrageIcon;
        public static Sprite SecondaryIcon;
        public static Sprite BroodIcon;
        public static Sprite UtilityIcon;
        public static Sprite MirrorIcon;
        public static Sprite SpecialIcon;
        public static Sprite BarnacleIcon;
        public static Sprite NullDomainIcon;
        public static Sprite BiteIcon;

        /// <summary>
        /// Vanilla prefabs reused as they are, without cloning.
        /// </summary>
        public static GameObject SurvivorPod;
        public static GameObject BarnacleAllyMaster;
        public static GameObject RezEffect;

        /// <summary>
        /// Sound event names read from vanilla entity states, kept as strings.
        /// </summary>
        public static string BroodSound;
        public static GameObject BreathEffect;
        public static GameObject BreathImpact;
        public static GameObject BlinkVfx;
        public static GameObject BlinkMuzzleflash;
        public static Material BlinkOverlay;
        public static GameObject RiftExplosion;
        public static GameObject BoltMuzzleflash;
        public static GameObject HorizonMuzzleflash;
        public static GameObject HorizonCharge;
        public static GameObject ImplodeEffect;
        public static string BreathStartSound;
        public static string BreathEndSound;
        public static string BlinkStartSound;
        public static string BlinkEndSound;
        public static string BoltSound;
        public static string HorizonChargeSound;
        public static string HorizonFireSound;

        /// <summary>
        /// Five stops ordered from darkest to brightest. GradientMap places luminance 0 on the
        /// first stop and 1 on the last.
        /// </summary>
        static readonly Color[] AbyssPalette =
        {
            new Color(0.02f, 0.01f, 0.04f),
            new Color(0.09f, 0.03f, 0.18f),
            new Color(0.24f, 0.08f, 0.42f),
            new Color(0.52f, 0.24f, 0.80f),
            new Color(0.93f, 0.78f, 1.00f),
        };

        /// <summary>
        /// Same five-stop layout as AbyssPalette, shifted to blue-grey instead of purple.
        /// </summary>
        static readonly Color[] StarlessPalette =
        {
            new Color(0.01f, 0.01f, 0.02f),
            new Color(0.04f, 0.05f, 0.09f),
            new Color(0.13f, 0.15f, 0.25f),
            new Color(0.42f, 0.48f, 0.68f),
            new Color(0.92f, 0.96f, 1.00f),
        };

        /// <summary>
        /// Tint passed to Recolor for the breath effect.
        /// </summary>
        public static readonly Color VoidPurple = new Color(0.62f, 0.22f, 1f);

        /// <summary>
        /// The order matters inside this method. WhelpPortrait has to exist before BroodIcon wraps
        /// it, and the elder material is loaded once and then used for two body materials.
        /// </summary>
        public static void Init()
        {
            Material elder = Asset.Load<Material>("RoR2/Base/Lemurian/matLemurianBruiser.mat");
            ElderMaterial = elder;
            // Abyss and Starless share the elder source material and differ only in palette,
            // emission colour and fresnel ramp. Emission channels above 1 are intended, to push
            // the glow brighter.
            AbyssMaterial = MakeBodyMaterial(elder, "matVoidLemurianAbyss", AbyssPalette,
                new Color(1.1f, 0.3f, 1.6f),
                Asset.Load<Texture>("RoR2/Base/Common/ColorRamps/texRampNullifier.png"));
            StarlessMaterial = MakeBodyMaterial(elder, "matVoidLemurianStarless", StarlessPalette,
                new Color(0.55f, 1.1f, 1.6f),
                Asset.Load<Texture>("RoR2/DLC1/Common/ColorRamps/texRampVoidArenaShield.png"));

            // Contrast is 1.1 and there are no mipmaps for the portrait, while body textures use
            // 1.5 with mipmaps.
            Portrait = GradientMap(Asset.Load<Texture>("RoR2/Base/LemurianBruiser/LemurianBruiserBody.png"),
                AbyssPalette, 1.1f, false);
            Portrait.name = "texVoidLemurianIcon";
            // The whelp uses the smaller base lemurian material with the same abyss palette,
            // emission and ramp as the Abyss option.
            WhelpMaterial = MakeBodyMaterial(Asset.Load<Material>("RoR2/Base/Lemurian/matLemurian.mat"),
                "matVoidLemurianWhelp", AbyssPalette, new Color(1.1f, 0.3f, 1.6f),
                Asset.Load<Texture>("RoR2/Base/Common/ColorRamps/texRampNullifier.png"));
            WhelpPortrait = GradientMap(Asset.Load<Texture>("RoR2/Base/Lemurian/LemurianBody.png"),
                AbyssPalette, 1.1f, false);
            WhelpPortrait.name = "texVoidLemurianWhelpIcon";

            // Skill icons reuse VoidSurvivor's own.
            PrimaryIcon = SkillIcon("RoR2/DLC1/VoidSurvivor/ChargeMegaBlaster.asset");
            SecondaryIcon = SkillIcon("RoR2/DLC1/VoidSurvivor/FireHandBeam.asset");
            UtilityIcon = SkillIcon("RoR2/DLC1/VoidSurvivor/VoidBlinkUp.asset");
            SpecialIcon = SkillIcon("RoR2/DLC1/VoidSurvivor/FireCorruptDisk.asset");
            PassiveIcon = SkillIcon("RoR2/DLC1/VoidSurvivor/VoidSurvivorPassive.asset");
            NullDomainIcon = SkillIcon("RoR2/DLC1/VoidSurvivor/CrushCorruption.asset");
            BiteIcon = SkillIcon("RoR2/DLC1/VoidSurvivor/SwingMelee.asset");
            // Built from a loose texture instead of a SkillDef, so IconFromTexture returns null if
            // the texture is not a Texture2D.
            RebirthIcon = IconFromTexture(Asset.Load<Texture>("RoR2/DLC1/ExtraLifeVoid/texHippoVoidIcon.png"));
            BroodIcon = IconFromTexture(WhelpPortrait);
            // These icons go through VoidTint, which falls back to the untinted sprite if
            // recolouring throws.
            BarrageIcon = VoidTint(SkillIcon("RoR2/Base/Mage/MageBodyFireFirebolt.asset"));
            BarnacleIcon = VoidTint(SkillIcon("RoR2/Base/Engi/EngiBodyPlaceTurret.asset"));
            MirrorIcon = VoidTint(IconFromTexture(Asset.Load<Texture>("RoR2/Base/GhostOnKill/texMaskIcon.png")));

            SurvivorPod = Asset.Load<GameObject>("RoR2/DLC1/VoidSurvivor/VoidSurvivorPod.prefab");
            BarnacleAllyMaster = Asset.Load<GameObject>("RoR2/DLC1/VoidBarnacle/VoidBarnacleAllyMaster.prefab");
            RezEffect = Asset.Load<GameObject>("RoR2/DLC1/ExtraLifeVoid/VoidRezEffect.prefab");
            BroodSound = Asset.EscString(
                "RoR2/Base/LemurianBruiser/EntityStates.LemurianBruiserMonster.SpawnState.asset",
                "spawnSoundString");
            // The breath effect is cloned first and only the clone is recoloured. Recolor creates
            // new material instances, so the vanilla flamethrower prefab keeps its colours.
            BreathEffect = ScalableClone(
                Asset.EscObject<GameObject>(FlamebreathEsc, "flamethrowerEffectPrefab"),
                "VoidLemurianBreathEffect");
            // The nullifier ramp feeds materials that have a remap texture; the light purple
            // scales their existing tint. VoidPurple retints everything else, including particle
            // start colours and lights.
            Recolor(BreathEffect, Asset.Load<Texture>("RoR2/Base/Common/ColorRamps/texRampNullifier.png"),
                VoidPurple, new Color(0.85f, 0.55f, 1f));
            BreathImpact = Asset.Load<GameObject>("RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab");
            BreathStartSound = Asset.EscString(FlamebreathEsc, "startAttackSoundString");
            BreathEndSound = Asset.EscString(FlamebreathEsc, "endAttackSoundString");
            BlinkVfx = Asset.EscObject<GameObject>(BlinkEsc, "blinkVfxPrefab");
            BlinkMuzzleflash = Asset.EscObject<GameObject>(BlinkEsc, "blinkEffectPrefab");
            BlinkOverlay = Asset.EscObject<Material>(BlinkEsc, "overlayMaterial");
            BlinkStartSound = Asset.EscString(BlinkEsc, "beginSoundString");
            BlinkEndSound = Asset.EscString(BlinkEsc, "endSoundString");
            RiftExplosion = Asset.Load<GameObject>("RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab");
            BoltMuzzleflash = Asset.EscObject<GameObject>(BlasterSmallEsc, "muzzleflashEffectPrefab");
            BoltSound = Asset.EscString(BlasterSmallEsc, "attackSoundString");
            // The charge effect is cloned for hierarchy scaling but not recoloured, because its
            // source already belongs to the void survivor.
            HorizonCharge = ScalableClone(
                Asset.EscObject<GameObject>(ChargeBlasterEsc, "chargeEffectPrefab"),
                "VoidLemurianHorizonCharge");
            HorizonChargeSound = Asset.EscString(ChargeBlasterEsc, "chargeSoundString");
            HorizonMuzzleflash = Asset.EscObject<GameObject>(BlasterBigEsc, "muzzleflashEffectPrefab");
            HorizonFireSound = Asset.EscString(BlasterBigEsc, "attackSoundString");
            ImplodeEffect = Asset.Load<GameObject>("RoR2/DLC1/ElementalRingVoid/ElementalRingVoidImplodeEffect.prefab");
        }

        /// <summary>
        /// Clone whose particle systems scale with their whole hierarchy.
        /// </summary>
        static GameObject ScalableClone(GameObject prefab, string name)
        {
            // The false argument tells PrefabAPI not to register the clone as a networked prefab.
            GameObject clone = PrefabAPI.InstantiateClone(prefab, name, false);
            foreach (ParticleSystem particle in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particle.main;
                // With Hierarchy scaling, particle size and emission follow the scale of the
                // clone's transform and its parents, not just the particle object itself.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            return clone;
        }

        /// <summary>
        /// Returns only the icon of a vanilla SkillDef. If the asset does not load, the Unity null
        /// check makes the result null.
        /// </summary>
        static Sprite SkillIcon(string skillDefKey)
        {
            SkillDef skill = Asset.Load<SkillDef>(skillDefKey);
            return skill ? skill.icon : null;
        }

        /// <summary>
        /// Wraps a loose texture as an icon sprite. Returns null rather than throwing, so a
        /// missing texture leaves the ability without an icon instead of breaking the body.
        /// </summary>
        static Sprite IconFromTexture(Texture texture)
        {
            // Any texture that is not a Texture2D, such as a render texture, fails this cast and
            // produces a null icon.
            Texture2D icon = texture as Texture2D;
            if (!icon) return null;
            // Uses the whole texture with a centred pivot.
            return Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Purple remap for icons whose art isn't tintable enough on its own. A bad texture
        /// drops back to the untinted sprite rather than leaving the ability with no icon at all.
        /// </summary>
        static Sprite VoidTint(Sprite source)
        {
            // A null sprite stays null.
            if (!source) return null;
            try { return VoidTintUnchecked(source); }
            catch (Exception e)
            {
                VoidLemurianPlugin.Log.LogWarning($"Could not recolour icon {source.name}, using it as is: {e.Message}");
                return source;
            }
        }

        static Sprite VoidTintUnchecked(Sprite source)
        {
            // The check comes before textureRect is read.
            if (source.packed && source.packingMode == SpritePackingMode.Tight)
            {
                // Tight packing crops the icon off its transparent margin, so the sprite is used as is.
                return source;
            }
            // The sprite may be one region of a larger atlas. The whole texture is made readable,
            // only its rect is read, and the full copy is destroyed right after.
            Rect r = source.textureRect;
            Texture2D atlas = ReadableCopy(source.texture, false);
            // Rect values are floats, so they are rounded to whole pixel coordinates before
            // GetPixels.
            int x = Mathf.RoundToInt(r.x), y = Mathf.RoundToInt(r.y);
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            Color[] pixels = atlas.GetPixels(x, y, w, h);
            Object.Destroy(atlas);
            for (int i = 0; i < pixels.Length; i++)
            {
                Color.RGBToHSV(pixels[i], out float hue, out float s, out float v);
                // Only pixels with saturation above 0.1 move to hue 0.79, so greys, whites and
                // black outlines keep their look. For example, an orange pixel with hue 0.08,
                // saturation 0.9 and value 0.8 keeps 0.9 and 0.8 but takes hue 0.79.
                if (s > 0.1f) hue = 0.79f;
                Color tinted = Color.HSVToRGB(hue, s, v);
                tinted.a = pixels[i].a; // Color.HSVToRGB drops alpha
                pixels[i] = tinted;
            }
            Texture2D icon = new Texture2D(w, h, TextureFormat.RGBA32, false);
            icon.SetPixels(pixels);
            // Passing true as the second argument makes the texture no longer readable, which
            // frees its CPU-side pixel copy once it is uploaded.
            icon.Apply(false, true);
            return Sprite.Create(icon, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Copies the source material's properties into a new instance and replaces only the
        /// textures and values set here, so the source material is not changed.
        /// </summary>
        static Material MakeBodyMaterial(Material source, string name, Color[] palette, Color emission,
            Texture fresnelRamp)
        {
            Material mat = new Material(source);
            mat.name = name;
            // The main texture is gradient-mapped with contrast 1.5 and mipmaps, since it is drawn
            // on a 3D body at varying distances.
            mat.SetTexture("_MainTex", GradientMap(source.GetTexture("_MainTex"), palette, 1.5f, true));
            Texture em = source.GetTexture("_EmTex");
            // The emission texture becomes greyscale so _EmColor alone decides the glow's hue. If
            // the source has no emission texture, this step is skipped.
            if (em) mat.SetTexture("_EmTex", Grayscale(em));
            mat.SetColor("_EmColor", emission);
            mat.SetFloat("_EmPower", 2.2f);
            mat.SetColor("_Color", Color.white);
            // Fresnel settings are applied only if the ramp texture loaded. Without it, the
            // material keeps the source's fresnel state.
            if (fresnelRamp)
            {
                mat.SetTexture("_FresnelRamp", fresnelRamp);
                mat.SetFloat("_FEON", 1f);
                mat.EnableKeyword("FRESNEL_EMISSION");
                mat.SetFloat("_FresnelPower", 1.6f);
                mat.SetFloat("_FresnelBoost", 2f);
            }
            return mat;
        }

        /// <summary>
        /// Makes a CPU-readable copy of any texture, including ones not marked readable, by drawing
        /// it into a temporary sRGB render texture and reading the pixels back.
        /// </summary>
        static Texture2D ReadableCopy(Texture source, bool mipChain)
        {
            RenderTexture target = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(source, target);
            // ReadPixels reads from the active render texture. The previous active target is saved
            // and restored so other rendering is not left pointing at the temporary one.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            // The final false marks the copy as sRGB, matching the render texture it reads from.
            Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, mipChain, false);
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            RenderTexture.active = previous;
            // Temporary render textures come from a pool and have to be released, or they stay
            // allocated.
            RenderTexture.ReleaseTemporary(target);
            return copy;
        }

        /// <summary>
        /// Luminance through a colour palette, the same way the stock colour-ramp shaders work:
        /// shadow lands on the first stop, highlight on the last. Alpha is kept.
        /// </summary>
        static Texture2D GradientMap(Texture source, Color[] palette, float contrast, bool mipChain)
        {
            Texture2D copy = ReadableCopy(source, mipChain);
            Color32[] pixels = copy.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 px = pixels[i];
                // Uses the Rec. 601 luma weights, so green counts most towards brightness and blue
                // least.
                float lum = (0.299f * px.r + 0.587f * px.g + 0.114f * px.b) / 255f;
                // Stretches luminance around 0.4 and clamps it. With contrast 1.5, a luminance of
                // 0.6 becomes 0.7, while 0.1 becomes -0.05 and clamps to 0, which lands on the
                // darkest stop.
                lum = Mathf.Clamp01((lum - 0.4f) * contrast + 0.4f);
                Color mapped = SamplePalette(palette, lum);
                // Every palette stop is at or below 1, and Lerp between them stays in range, so
                // scaling by 255 never goes past a byte.
                pixels[i] = new Color32((byte)(mapped.r * 255f), (byte)(mapped.g * 255f),
                    (byte)(mapped.b * 255f), px.a);
            }
            copy.SetPixels32(pixels);
            // The second argument is false, so the copy stays readable after upload.
            copy.Apply(mipChain, false);
            // Wrap mode does not carry over through the render texture copy, so it is taken from
            // the source.
            copy.wrapMode = source.wrapMode;
            return copy;
        }

        static Texture2D Grayscale(Texture source)
        {
            Texture2D copy = ReadableCopy(source, true);
            Color32[] pixels = copy.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 px = pixels[i];
                // Uses the brightest channel instead of luminance, so a saturated glow keeps its
                // strength. Pure red (255, 0, 0) becomes white, not about 76 grey.
                byte v = (byte)Mathf.Max(px.r, Mathf.Max(px.g, px.b));
                pixels[i] = new Color32(v, v, v, px.a);
            }
            copy.SetPixels32(pixels);
            // Generates mipmaps and then drops the CPU copy, since the result is not read again.
            copy.Apply(true, true);
            return copy;
        }

        /// <summary>
        /// Needs at least two stops. With five stops and t = 0.7, pos is 2.8, i is 2, and the
        /// result is 80% of the way from stop 2 to stop 3.
        /// </summary>
        static Color SamplePalette(Color[] palette, float t)
        {
            float pos = t * (palette.Length - 1);
            // At t = 1, pos equals the last index. Clamping i to one below it keeps i + 1 in
            // bounds, and the Lerp factor of 1 returns the last stop exactly.
            int i = Mathf.Min((int)pos, palette.Length - 2);
            return Color.Lerp(palette[i], palette[i + 1], pos - i);
        }

        /// <summary>
        /// Swaps a visual tree's colours without touching its structure, so the spells this mod
        /// borrows still hit with the game's own area and timing but read as void magic.
        /// </summary>
        public static void Recolor(GameObject root, Texture ramp, Color tint, Color remapTint)
        {
            // Maps each original material to its recoloured copy, so a material shared by several
            // renderers produces one copy instead of one per renderer.
            var cache = new System.Collections.Generic.Dictionary<Material, Material>();
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns an array copy, so edits only take effect when the array
                // is assigned back after the loop.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material m = materials[i];
                    // Empty material slots are left as they are.
                    if (!m) continue;
                    if (!cache.TryGetValue(m, out Material r))
                    {
                        r = RecolorMaterial(m, ramp, tint, remapTint);
                        cache[m] = r;
                    }
                    materials[i] = r;
                }
                renderer.sharedMaterials = materials;
            }
            foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The remapped shader drives its colour from the texture, so the system's own
                // start colour is left alone.
                ParticleSystemRenderer pr = particle.GetComponent<ParticleSystemRenderer>();
                // Systems whose material already uses a remap texture are skipped, because
                // RecolorMaterial coloured them through the ramp.
                if (pr && pr.sharedMaterial && pr.sharedMaterial.HasProperty("_RemapTex")) continue;
                ParticleSystem.MainModule main = particle.main;
                ParticleSystem.MinMaxGradient start = main.startColor;
                // Only single-colour and two-colour start modes are retinted; gradient and curve
                // modes keep their original colours.
                if (start.mode == ParticleSystemGradientMode.Color)
                    start.color = Retint(start.color, tint);
                else if (start.mode == ParticleSystemGradientMode.TwoColors)
                {
                    start.colorMin = Retint(start.colorMin, tint);
                    start.colorMax = Retint(start.colorMax, tint);
                }
                // MinMaxGradient is a struct copy, so the modified value has to be written back to
                // the module before it applies.
                main.startColor = start;
            }
            // Lights take the tint as it is, with no brightness scaling.
            foreach (Light light in root.GetComponentsInChildren<Light>(true)) light.color = tint;
        }

        static Material RecolorMaterial(Material material, Texture ramp, Color tint, Color remapTint)
        {
            // Distortion shaders sample the screen rather than producing a colour.
            if (material.shader.name.Contains("Distortion")) return material;
            // Works on a copy, so other effects that share the vanilla material keep their
            // colours.
            Material recoloured = new Material(material);
            recoloured.name = material.name + "VoidLemurian";
            // When the shader has a remap texture and a ramp was given, the ramp replaces it and
            // the method returns here. In that case _Color is left alone.
            if (ramp && recoloured.HasProperty("_RemapTex"))
            {
                recoloured.SetTexture("_RemapTex", ramp);
                // The ramp already carries the void palette, so the effect's own tint is scaled
                // by the remap tint.
                if (recoloured.HasProperty("_TintColor"))
                {
                    Color t = recoloured.GetColor("_TintColor");
                    // Each channel is multiplied, and alpha is kept. For example, an orange tint
                    // (1, 0.5, 0.2) times the breath's remap tint (0.85, 0.55, 1) gives (0.85,
                    // 0.275, 0.2).
                    recoloured.SetColor("_TintColor", new Color(
                        t.r * remapTint.r, t.g * remapTint.g, t.b * remapTint.b, t.a));
                }
                return recoloured;
            }
            // Glow and flame effects tint "_TintColor", everything else "_Color"; HasProperty
            // gates each write.
            foreach (string prop in new[] { "_TintColor", "_Color" })
            {
                // Near-grey colours fail IsColorful and are kept, so white cores and grey smoke
                // stay neutral while orange flame becomes the tint.
                if (recoloured.HasProperty(prop) && IsColorful(recoloured.GetColor(prop)))
                    recoloured.SetColor(prop, Retint(recoloured.GetColor(prop), tint));
            }
            return recoloured;
        }

        /// <summary>
        /// Measures the spread between the largest and smallest channel. For example, (1, 0.6, 0.2)
        /// has a spread of 0.8 and counts as colourful, while (0.9, 0.9, 0.85) has 0.05 and does
        /// not.
        /// </summary>
        static bool IsColorful(Color c)
        {
            return Mathf.Max(c.r, c.g, c.b) - Mathf.Min(c.r, c.g, c.b) > 0.15f;
        }

        /// <summary>
        /// Keeps the colour's strongest channel as its brightness and moves it onto the tint's hue,
        /// keeping alpha. With VoidPurple (0.62, 0.22, 1), the colour (0.5, 0.25, 0) has brightness
        /// 0.5 and becomes (0.31, 0.11, 0.5).
        /// </summary>
        static Color Retint(Color c, Color tint)
        {
            float brightness = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return new Color(tint.r * brightness, tint.g * brightness, tint.b * brightness, c.a);
        }
    }
}
