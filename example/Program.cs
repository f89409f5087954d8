// The start: does the loader's and the game's part on the stand-in (stubs/), then uses the survivor's
// four skill slots one after the other. Usage: dotnet run --project example -- [variant ...]
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using VoidLemurian;
using Object = UnityEngine.Object;

// The loader creates the plug-in on a live object, and the engine wakes it.
var manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
manager.AddComponent<VoidLemurianPlugin>();
RoR2Application.onLoad?.Invoke();
Console.WriteLine($"loaded {manager.GetComponent<VoidLemurianPlugin>().Config.ConfigFilePath}: {ContentAddition.bodyPrefabs.Count} bodies, " +
  $"{ContentAddition.masterPrefabs.Count} masters, {ContentAddition.projectilePrefabs.Count} projectiles, {ContentAddition.entityStateTypes.Count} states, " +
  $"{ContentAddition.skillDefs.Count} skills, {ContentAddition.survivorDefs.Count} survivor");
Run.StartStage();

var variants = new List<SkillDef>();
foreach (string id in args) {
  SkillDef variant = ContentAddition.skillDefs.FirstOrDefault(s => s.skillName == "VoidLemurian" + id);
  if (variant) variants.Add(variant);
  else Console.WriteLine($"Unknown variant '{id}': its family keeps the default.");
}

SurvivorDef survivor = ContentAddition.survivorDefs.First(s => s.cachedName == "VoidLemurian");
CharacterBody player = Run.SpawnPlayer(survivor.bodyPrefab, Vector3.zero, variants.ToArray()).GetBody();
GameObject lemurian = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lemurian/LemurianMaster.prefab").WaitForCompletion();
Run.SpawnMonster(lemurian, new Vector3(0f, 0f, 9f));
Run.SpawnMonster(lemurian, new Vector3(6f, 0f, 14f));
Run.SpawnMonster(ContentAddition.masterPrefabs.First(m => m.name == "VoidLemurianMonsterMaster"), new Vector3(-3f, 0f, 12f));

// Aimed a little down, so zones and bolts land among the monsters.
player.inputBank.aimDirection = new Vector3(0f, -0.1f, 1f);
SkillLocator slots = player.skillLocator;
foreach (var (slot, skill) in new[] { ("primary", slots.primary), ("secondary", slots.secondary), ("utility", slots.utility), ("special", slots.special) }) {
  Console.WriteLine($"--- {slot}: {Language.GetString(skill.skillDef.skillNameToken)}");
  skill.ExecuteIfReady();
  World.Advance(5f);
}
Console.WriteLine("--- done");
