/*
 * Checks what the one load in GameTest's static constructor left behind: the registered content,
 * the clamped size setting and the file written back, the language text, the recoloured art and
 * cloned effects, the skins with their icons, and the monster master's AI drivers. Every test
 * reads static state that the load shares with all the others. So the test that breaks the Bite
 * field must register the tokens again before it ends. It can do that without another test seeing
 * the broken text only because the test assembly turns off parallel runs.
 */
using System.IO;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using VoidLemurian.States;
using Xunit;
using Object = UnityEngine.Object;

namespace VoidLemurian.Tests;

public class LoadTests : GameTest
{
    [Fact]
    public void LoadingRegistersTheContentAndHooksWithoutError()
    {
        // LoadLog is taken once, at load time, so a later test's logging cannot make this fail.
        // The prefixes match the "[Warning:" and "[Error:" lines that ManualLogSource writes. Bind
        // clamps an out-of-range number without logging, so the 2 in the file must not show up
        // here.
        Assert.DoesNotContain(LoadLog, line => line.StartsWith("[Error") || line.StartsWith("[Warning"));
        // ContentAddition refuses null and repeated items, so these counts fall when a
        // registration is null and stay the same when one is repeated.
        Assert.Equal(5, ContentAddition.projectilePrefabs.Count);
        Assert.Equal(12, ContentAddition.entityStateTypes.Count);
        Assert.Contains(typeof(VoidRift), ContentAddition.entityStateTypes);
        Assert.Contains(typeof(WhelpSpit), ContentAddition.entityStateTypes);
        // Assert.Equal compares the sequences in order, so the bodies and masters must be
        // registered in just this order.
        Assert.Equal(new[] { "VoidLemurianBody", "VoidLemurianWhelpBody", "VoidLemurianMirrorBody" }, ContentAddition.bodyPrefabs.Select(b => b.name));
        Assert.Equal(new[] { "VoidLemurianMonsterMaster", "VoidLemurianWhelpMaster", "VoidLemurianMirrorMaster" }, ContentAddition.masterPrefabs.Select(m => m.name));
        var survivor = Assert.Single(ContentAddition.survivorDefs);
        Assert.Same(LemurianSurvivor.BodyPrefab, survivor.bodyPrefab);
        Assert.Same(LemurianSurvivor.DisplayPrefab, survivor.displayPrefab);
        Assert.Equal(13, ContentAddition.skillDefs.Count);
        Assert.Equal(8, ContentAddition.skillFamilies.Count);
        // The index kept by LemurianSurvivor has to agree with the catalogue's lookup of the same
        // prefab.
        Assert.Equal(BodyCatalog.FindBodyIndex(LemurianSurvivor.BodyPrefab), LemurianSurvivor.BodyIndex);
        Assert.NotEqual(BodyIndex.None, Summons.MirrorBodyIndex);
        // Each check looks only for some handler declared in the named type. It cannot tell if
        // that type subscribed twice.
        Assert.Contains(GlobalEventManager.onServerDamageDealt.GetInvocationList(), d => d.Method.DeclaringType == typeof(LemurianPassive));
        Assert.Contains(GlobalEventManager.onCharacterDeathGlobal.GetInvocationList(), d => d.Method.DeclaringType == typeof(LemurianPassive));
        Assert.Contains(GlobalEventManager.onCharacterDeathGlobal.GetInvocationList(), d => d.Method.DeclaringType == typeof(Summons));
    }

    [Fact]
    public void BodySizeIsReadFromTheConfigHeldInRangeAndScalesTheBody()
    {
        // The test run's file says 2: held at the range's end, and written back with its description.
        Assert.Equal(0.8f, VoidLemurianPlugin.BodySize.Value);
        Assert.Equal(0.4f, VoidLemurianPlugin.BodySize.DefaultValue);
        string file = File.ReadAllText("BepInEx/config/com.VoidLemurian.cfg");
        // Save writes the clamped value with the invariant culture, so the file holds "0.8" and
        // not the 2 it was given.
        Assert.Contains("Body size = 0.8", file);
        Assert.Contains("## Size relative to a vanilla Elder Lemurian.", file);

        var bruiser = Asset<GameObject>("RoR2/Base/LemurianBruiser/LemurianBruiserBody.prefab");
        var body = LemurianSurvivor.BodyPrefab;
        // The precision argument 5 compares to five decimal places, which allows for float
        // rounding in the scaling.
        Assert.Equal(bruiser.GetComponent<ModelLocator>().modelTransform.localScale.x * 0.8f, body.GetComponent<ModelLocator>().modelTransform.localScale.x, 5);
        // Child i of the body is compared with child i of the bruiser, so this relies on the body
        // keeping the bruiser's child order.
        for (int i = 0; i < body.transform.childCount; i++)
        {
            Assert.Equal(bruiser.transform.GetChild(i).localPosition.y * 0.8f, body.transform.GetChild(i).localPosition.y, 5);
        }
        var motor = body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
        Assert.Equal(2.4f, motor.CapsuleHeight, 5);
        Assert.Equal(0.8f, motor.CapsuleRadius, 5);
        // The collider's height must match the motor's capsule height.
        Assert.Equal(2.4f, body.GetComponent<CapsuleCollider>().height, 5);
    }

    [Fact]
    public void EveryTokenReadsThroughTheLanguageAndTheBiteShowsTheGameCoefficient()
    {
        // Gathers the name, description and keyword tokens of every skill, the name and subtitle
        // of every body, and the names of all their skins, plus fixed tokens that are not tied to
        // any of these. A null keywordTokens would make Concat throw.
        var tokens = ContentAddition.skillDefs.SelectMany(s => new[] { s.skillNameToken, s.skillDescriptionToken }.Concat(s.keywordTokens))
            .Concat(ContentAddition.bodyPrefabs.SelectMany(b => new[] { b.GetComponent<CharacterBody>().baseNameToken, b.GetComponent<CharacterBody>().subtitleNameToken }))
            .Concat(ContentAddition.bodyPrefabs.SelectMany(b => b.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins.Select(s => s.nameToken)))
            .Concat(new[] { "VOIDLEMURIAN_LORE", "VOIDLEMURIAN_OUTRO_FLAVOR", "VOIDLEMURIAN_OUTRO_FAILURE", "VOIDLEMURIAN_LOADOUT_PASSIVE",
                "VOIDLEMURIAN_WHELP_PASSIVE_NAME", "VOIDLEMURIAN_WHELP_PASSIVE_DESCRIPTION", "VOIDLEMURIAN_DESCRIPTION" });
        // A token that reads back unchanged counts as missing from the language.
        Assert.All(tokens, token => Assert.NotEqual(token, Language.GetString(token)));
        Assert.Contains("<style=cIsDamage>200% damage</style>", Language.GetString("VOIDLEMURIAN_WHELPBITE_DESCRIPTION"));

        // Without the game's field the text says "bite" rather than a wrong number.
        var bite = Asset<EntityStateConfiguration>("RoR2/Base/Lemurian/EntityStates.LemurianMonster.Bite.asset");
        var fields = bite.serializedFieldsCollection.serializedFields;
        // Renaming the first serialized field hides the coefficient from the token text, which
        // assumes that field is damageCoefficient.
        fields[0].fieldName = "renamed";
        try
        {
            Tokens.Register();
            Assert.Contains("<style=cIsDamage>bite damage</style>", Language.GetString("VOIDLEMURIAN_WHELPBITE_DESCRIPTION"));
        }
        finally
        {
            // The finally block puts the name back and registers the tokens again, so later tests
            // read the real percentage even if the assert above fails.
            fields[0].fieldName = "damageCoefficient";
            Tokens.Register();
        }
    }

    /// <summary>
    /// Gradient-maps a luminance of 0.5. With contrast 1.5, (0.1 × 1.5 + 0.4) × 4 gives t = 2.2, so
    /// the colour is 20% of the way from abyss[2] to abyss[3], a red of 0.24 + 0.2 × 0.28 = 0.296.
    /// With contrast 1.1, t = 2.04. Callers keep t below palette.Length - 1 so that palette[i + 1]
    /// exists; at this luminance that holds for contrasts under 6.
    /// </summary>
    static Color Expected(Color[] palette, float contrast)
    {
        // The catalogue's placeholders are mid-grey, luminance 0.5.
        float t = Mathf.Clamp01((0.5f - 0.4f) * contrast + 0.4f) * (palette.Length - 1);
        int i = (int)t;
        return Color.Lerp(palette[i], palette[i + 1], t - i);
    }

    /// <summary>
    /// A tolerance of 1.5/255 allows about one step of an 8-bit channel after the readback. Alpha
    /// is not compared.
    /// </summary>
    static void AssertColor(Color expected, Color actual)
    {
        Assert.Equal(expected.r, actual.r, 1.5f / 255f);
        Assert.Equal(expected.g, actual.g, 1.5f / 255f);
        Assert.Equal(expected.b, actual.b, 1.5f / 255f);
    }

    [Fact]
    public void VoidArtIsGradientMappedRecolouredAndScalable()
    {
        var abyss = new[] { new Color(0.02f, 0.01f, 0.04f), new Color(0.09f, 0.03f, 0.18f), new Color(0.24f, 0.08f, 0.42f), new Color(0.52f, 0.24f, 0.80f), new Color(0.93f, 0.78f, 1.00f) };
        var starless = new[] { new Color(0.01f, 0.01f, 0.02f), new Color(0.04f, 0.05f, 0.09f), new Color(0.13f, 0.15f, 0.25f), new Color(0.42f, 0.48f, 0.68f), new Color(0.92f, 0.96f, 1.00f) };
        // Only the first pixel is checked, and it relies on the catalogue placeholders being
        // uniform grey. The whelp shares the abyss palette.
        AssertColor(Expected(abyss, 1.5f), Pixels(VoidAssets.AbyssMaterial.GetTexture("_MainTex"))[0]);
        AssertColor(Expected(abyss, 1.5f), Pixels(VoidAssets.WhelpMaterial.GetTexture("_MainTex"))[0]);
        AssertColor(Expected(starless, 1.5f), Pixels(VoidAssets.StarlessMaterial.GetTexture("_MainTex"))[0]);
        // The portrait is read straight with GetPixels, without the Pixels copy, and it uses the
        // milder contrast of 1.1.
        AssertColor(Expected(abyss, 1.1f), VoidAssets.Portrait.GetPixels()[0]);
        foreach (var material in new[] { VoidAssets.AbyssMaterial, VoidAssets.StarlessMaterial, VoidAssets.WhelpMaterial })
        {
            // The emission texture must be a new texture, not the vanilla lemurian's nor the
            // elder's, and exactly grey.
            Assert.NotSame(Asset<Material>("RoR2/Base/Lemurian/matLemurian.mat").GetTexture("_EmTex"), material.GetTexture("_EmTex"));
            Assert.NotSame(VoidAssets.ElderMaterial.GetTexture("_EmTex"), material.GetTexture("_EmTex"));
            var emission = Pixels(material.GetTexture("_EmTex"))[0];
            Assert.True(emission.r == emission.g && emission.g == emission.b);
            Assert.True(material.IsKeywordEnabled("FRESNEL_EMISSION"));
        }
        // The elder skin uses the game's bruiser material itself, not a copy.
        Assert.Same(VoidAssets.ElderMaterial, Asset<Material>("RoR2/Base/Lemurian/matLemurianBruiser.mat"));

        // Tinted icons are fresh copies; the others are the game's own.
        Assert.NotSame(Asset<SkillDef>("RoR2/Base/Mage/MageBodyFireFirebolt.asset").icon, VoidAssets.BarrageIcon);
        Assert.Equal(16, VoidAssets.BarrageIcon.texture.width);
        Assert.Same(Asset<SkillDef>("RoR2/DLC1/VoidSurvivor/VoidBlinkUp.asset").icon, VoidAssets.UtilityIcon);
        Assert.NotNull(VoidAssets.MirrorIcon);
        Assert.NotNull(VoidAssets.BarnacleIcon);
        Assert.Same(VoidAssets.WhelpPortrait, VoidAssets.BroodIcon.texture);

        // Effects and the overlay are the game's own, but for the two clones.
        var blink = Asset<EntityStateConfiguration>("RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.VoidBlinkBase+VoidBlinkUp.asset").serializedFieldsCollection.serializedFields;
        // Take(3) ties the order of the fields: effect, muzzle flash, then overlay.
        Assert.Equal(new Object[] { VoidAssets.BlinkVfx, VoidAssets.BlinkMuzzleflash, VoidAssets.BlinkOverlay }, blink.Take(3).Select(f => f.fieldValue.objectValue));
        Assert.Same(Asset<EntityStateConfiguration>("RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.Weapon.FireMegaBlasterSmall.asset").serializedFieldsCollection.serializedFields[0].fieldValue.objectValue, VoidAssets.BoltMuzzleflash);
        Assert.Same(Asset<EntityStateConfiguration>("RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.Weapon.FireMegaBlasterBig.asset").serializedFieldsCollection.serializedFields[0].fieldValue.objectValue, VoidAssets.HorizonMuzzleflash);
        Assert.Equal("VoidLemurianHorizonCharge", VoidAssets.HorizonCharge.name);
        var breath = VoidAssets.BreathEffect;
        Assert.Equal("VoidLemurianBreathEffect", breath.name);
        // With Hierarchy scaling, the particles follow the scale of the objects they are parented
        // to. The true argument also takes in inactive children.
        Assert.All(breath.GetComponentsInChildren<ParticleSystem>(true), p => Assert.Equal(ParticleSystemScalingMode.Hierarchy, p.main.scalingMode));
        Assert.All(VoidAssets.HorizonCharge.GetComponentsInChildren<ParticleSystem>(true), p => Assert.Equal(ParticleSystemScalingMode.Hierarchy, p.main.scalingMode));
        AssertColor(VoidAssets.VoidPurple, breath.GetComponent<Light>().color);
        var renderers = breath.GetComponentsInChildren<ParticleSystemRenderer>(true);
        // The renderer order is fixed: the remap ramp, then the tinted glow, then the distortion.
        Assert.Same(Asset<Texture>("RoR2/Base/Common/ColorRamps/texRampNullifier.png"), renderers[0].sharedMaterial.GetTexture("_RemapTex"));
        Color glow = renderers[1].sharedMaterial.GetColor("_TintColor");
        AssertColor(VoidAssets.VoidPurple, glow);
        // The _Color value is compared exactly, with no tolerance.
        Assert.Equal(new Color(0.6f, 0.55f, 0.5f), renderers[1].sharedMaterial.GetColor("_Color"));
        Assert.Equal("matDistortion", renderers[2].sharedMaterial.name);
        var start = renderers[1].GetComponent<ParticleSystem>().main.startColor;
        AssertColor(VoidAssets.VoidPurple, start.colorMax);
    }

    [Fact]
    public void SkinsHaveFourColourIconsAndCoverTheSameRenderers()
    {
        var model = LemurianSurvivor.BodyPrefab.GetComponent<ModelLocator>().modelTransform;
        var skins = model.GetComponent<ModelSkinController>().skins;
        Assert.Equal(new[] { "skinVoidLemurianABYSS", "skinVoidLemurianSTARLESS", "skinVoidLemurianELDER" }, skins.Select(s => s.name));
        Assert.Same(VoidAssets.AbyssMaterial, skins[0].skinDefParams.rendererInfos[0].defaultMaterial);
        var renderers = model.GetComponent<CharacterModel>().baseRendererInfos.Select(i => i.renderer).ToArray();
        // All skins must list the same two renderers in the same order, so any skin can replace
        // any other.
        Assert.Equal(2, renderers.Length);
        Assert.All(skins, s => Assert.Equal(renderers, s.skinDefParams.rendererInfos.Select(i => i.renderer)));
        Assert.All(renderers, r => Assert.Equal("skinLemurianBruiserBodyDefault_paramsMesh", ((SkinnedMeshRenderer)r).sharedMesh.name));

        var icon = skins[0].icon.texture.GetPixels();
        // CreateSkinIcon stores pixel (x, y) at y × 128 + x. At x 64, y 127 both diagonal tests
        // hold, which gives top. At x 127, y 64 only y ≥ 127 - x holds, which gives right. At x
        // 64, y 0 neither holds, which gives bottom. At x 0, y 64 only y ≥ x holds, which gives
        // left.
        AssertColor(new Color(.09f, .03f, .18f), icon[127 * 128 + 64]);
        AssertColor(new Color(.62f, .22f, 1f), icon[64 * 128 + 127]);
        AssertColor(new Color(.24f, .08f, .42f), icon[64]);
        AssertColor(new Color(1f, .45f, 1f), icon[64 * 128]);

        // The whelp and the mirror each have one skin, covering their own renderers.
        foreach (var body in new[] { Summons.WhelpBody, Summons.MirrorBody })
        {
            var part = body.GetComponent<ModelLocator>().modelTransform;
            var skin = Assert.Single(part.GetComponent<ModelSkinController>().skins);
            Assert.NotNull(skin.icon);
            Assert.Equal(part.GetComponent<CharacterModel>().baseRendererInfos.Select(i => i.renderer), skin.skinDefParams.rendererInfos.Select(i => i.renderer));
        }
        Assert.Same(VoidAssets.StarlessMaterial, Summons.MirrorBody.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().baseRendererInfos[0].defaultMaterial);
    }

    [Fact]
    public void MonsterMasterDrivesTheSurvivorBodyInOrder()
    {
        var master = LemurianSurvivor.MasterPrefab;
        Assert.Same(LemurianSurvivor.BodyPrefab, master.GetComponent<CharacterMaster>().bodyPrefab);
        // GetComponents returns the drivers in the order they sit on the prefab, which is the
        // order checked here.
        var drivers = master.GetComponents<AISkillDriver>();
        Assert.Equal(new[] { "Breath", "Special", "Bolt", "Chase", "ReturnToLeader", "Idle" }, drivers.Select(d => d.customName));
        Assert.Equal(new[] { SkillSlot.Secondary, SkillSlot.Special, SkillSlot.Primary, SkillSlot.None, SkillSlot.None, SkillSlot.None }, drivers.Select(d => d.skillSlot));
        // Breath waits for its skill to be ready. Chase uses no skill, so it must not wait for
        // one.
        Assert.True(drivers[0].requireSkillReady);
        Assert.False(drivers[3].requireSkillReady);
        Assert.Equal(AISkillDriver.AimType.AtCurrentLeader, drivers[4].aimType);

        // The monster spawns and fights with the survivor's kit.
        var monster = Run.SpawnMonster(master, new Vector3(0f, 0f, 10f)).GetBody();
        Assert.Equal(TeamIndex.Monster, monster.teamIndex);
        // Firing the primary must leave exactly one live projectile. That relies on the stage set
        // up for this test holding no other projectiles.
        Assert.True(monster.skillLocator.primary.ExecuteIfReady());
        Assert.Single(Live<ProjectileController>());
    }
}
