using HG.GeneralSerializer;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace VoidLemurian;

// Loads vanilla game assets by their address and logs when something is missing.
internal static class Asset
{
    public static T Load<T>(string key) where T : Object
    {
        // Blocks the calling thread until the load finishes, so this is only suited to setup code,
        // never per-frame paths.
        var asset = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
        // Unity's overloaded bool test also catches destroyed objects, not just null references.
        if (!asset)
        {
            VoidLemurianPlugin.Log.LogError($"Missing game asset: {key}");
        }
        return asset;
    }

    // Reads a string field out of a vanilla EntityStateConfiguration.
    public static string EscString(string escKey, string fieldName)
    {
        var field = FindEscField(escKey, fieldName);
        // Yields an empty string, not null, when the configuration or field is missing, so callers
        // can format it without a null check.
        return field?.fieldValue.stringValue ?? "";
    }

    // Reads an object field out of a vanilla EntityStateConfiguration.
    public static T EscObject<T>(string escKey, string fieldName) where T : Object
    {
        var field = FindEscField(escKey, fieldName);
        // Yields null when the configuration or field is missing, or holds another type.
        return field?.fieldValue.objectValue as T;
    }

    private static SerializedField? FindEscField(string escKey, string fieldName)
    {
        var esc = Load<EntityStateConfiguration>(escKey);
        if (!esc)
        {
            return null;
        }
        // Linear scan returning the first field whose name matches exactly; a duplicate name later
        // in the list is never reached.
        foreach (var field in esc.serializedFieldsCollection.serializedFields)
        {
            if (field.fieldName == fieldName)
            {
                return field;
            }
        }
        VoidLemurianPlugin.Log.LogWarning($"Field {fieldName} not found in {escKey}");
        return null;
    }
}
