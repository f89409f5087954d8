/*
 * Two components are added to masters at runtime. InventorySync hooks the owner's inventory-change
 * event and copies the owner's items onto the minion again each time it fires. SummonTracker sits
 * on the owner's master, keeps one list of minions per group name, and caps each list by killing
 * the oldest.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidLemurian;

// Mirrors the owner's items onto a minion as they pick them up.
public class InventorySync : MonoBehaviour
{
    private Inventory source;
    private Inventory target;

    public static void Attach(CharacterMaster minion, CharacterMaster owner)
    {
        // Nothing is attached when either master lacks an inventory.
        if (!minion.inventory || !owner.inventory)
        {
            return;
        }
        var sync = minion.gameObject.AddComponent<InventorySync>();
        sync.source = owner.inventory;
        sync.target = minion.inventory;
        // The handler lives on the owner's inventory, so OnDestroy must take it off again when the
        // minion goes away.
        sync.source.onInventoryChanged += sync.Copy;
    }

    private void Copy()
    {
        if (source && target)
        {
            // Each change copies the whole item set through the default filter, not just the item
            // that changed.
            target.CopyItemsFrom(source, Inventory.defaultItemCopyFilterDelegate);
        }
    }

    private void OnDestroy()
    {
        if (source)
        {
            source.onInventoryChanged -= Copy;
        }
    }
}

// Keeps at most N live summons per owner per group, removing the oldest beyond that.
public class SummonTracker : MonoBehaviour
{
    private readonly Dictionary<string, List<CharacterMaster>> groups = new();

    public static void Track(CharacterBody owner, string group, CharacterMaster minion, int max)
    {
        if (!owner || !owner.master || !minion)
        {
            return;
        }
        // The tracker is added to the owner's master the first time it is needed and then reused.
        var tracker = owner.master.GetComponent<SummonTracker>();
        if (!tracker)
        {
            tracker = owner.master.gameObject.AddComponent<SummonTracker>();
        }
        if (!tracker.groups.TryGetValue(group, out var list))
        {
            list = new List<CharacterMaster>();
            tracker.groups[group] = list;
        }
        // Dead or bodiless minions are dropped first, so only live summons count toward the cap.
        list.RemoveAll(m => !m || !m.GetBody());
        list.Add(minion);
        // With max 2 and [A, B] alive, adding C gives [A, B, C], then A is killed and removed,
        // leaving [B, C]; with max 0 the newly added minion is killed at once.
        while (list.Count > max)
        {
            list[0].TrueKill();
            list.RemoveAt(0);
        }
    }
}
