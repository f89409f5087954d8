using System.Collections.Generic;
using System.IO;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoidLemurian.Tests;

// Loads the plug-in once as the loader and the game do, then gives each test a fresh stage.
public abstract class GameTest : System.IDisposable
{
    public static readonly string[] LoadLog;
    protected readonly List<DamageReport> hits = new();

    static GameTest()
    {
        Debug.echo = false;
        // A setting past the range, so the load shows it is read from the file and held at its end.
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/com.VoidLemurian.cfg", "[General]\nBody size = 2\n");
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<VoidLemurianPlugin>();
        RoR2Application.onLoad?.Invoke();
        LoadLog = Debug.lines.ToArray();
    }

    protected GameTest()
    {
        Random.InitState(1);
        // A new run: no players left from an earlier test.
        foreach (var master in Live<CharacterMaster>()) Object.Destroy(master.gameObject);
        Run.StartStage();
        Debug.lines.Clear();
        GlobalEventManager.onServerDamageDealt += hits.Add;
    }

    // Only the running test records damage.
    public void Dispose() => GlobalEventManager.onServerDamageDealt -= hits.Add;

    protected static T Asset<T>(string key) where T : Object => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

    protected static SkillDef Skill(string id) => ContentAddition.skillDefs.First(s => s.skillName == "VoidLemurian" + id);

    protected static CharacterBody Player(params string[] variants) =>
        Run.SpawnPlayer(LemurianSurvivor.BodyPrefab, Vector3.zero, variants.Select(Skill).ToArray()).GetBody();

    protected static CharacterBody Monster(float x, float z) =>
        Run.SpawnMonster(Asset<GameObject>("RoR2/Base/Lemurian/LemurianMaster.prefab"), new Vector3(x, 0f, z)).GetBody();

    protected static void Hit(CharacterBody victim, CharacterBody attacker, float damage, float proc = 1f) =>
        victim.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = attacker.gameObject, procCoefficient = proc });

    protected static T[] Live<T>() where T : Component => Object.FindObjectsOfType<T>();

    protected List<DamageReport> HitsOn(CharacterBody victim) => hits.Where(h => h.victimBody == victim).ToList();

    protected static void Aim(CharacterBody body, Vector3 point) => body.inputBank.aimDirection = point - body.inputBank.aimOrigin;

    // Pixels of a texture that the game no longer lets be read, copied the way the plug-in does.
    protected static Color[] Pixels(Texture texture)
    {
        var target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(texture, target);
        RenderTexture.active = target;
        var copy = new Texture2D(texture.width, texture.height);
        copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
        return copy.GetPixels();
    }
}
