/*
 * Maps server content ids and content keys to presentation entries that are authored in a Unity
 * asset. The entries are stored as a serialized array. The first TryGet call builds two lookup
 * dictionaries from that array, and later lookups reuse them. When two entries share an id or a
 * key, the later one in the array wins. Null entries are skipped, and blank keys are left out of
 * the key index. Once built, the indexes are not rebuilt here, so changes to the entries array
 * after the first lookup are not seen by TryGet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrovan.Game.Content
{
    /// <summary>Authored, read-only presentation registry for authoritative server content ids.</summary>
    [CreateAssetMenu(menuName = "Garrovan Game/Content/Server Content Catalog",
                     fileName = "ServerContentCatalog")]
    public sealed class ServerContentCatalog : ScriptableObject
    {
        [SerializeField] private int version;
        [SerializeField] private string hash = "";
        [SerializeField] private ServerContentEntry[] entries = Array.Empty<ServerContentEntry>();

        public int Version => version;
        public string Hash => hash;
        public IReadOnlyList<ServerContentEntry> Entries => entries;

        /// <summary>
        /// Both dictionaries stay null until EnsureIndexes fills them on the first lookup through
        /// either TryGet overload.
        /// </summary>
        private Dictionary<int, ServerContentEntry> byId;
        private Dictionary<string, ServerContentEntry> byKey;

        public bool TryGet(int id, out ServerContentEntry entry)
        {
            EnsureIndexes();
            return byId.TryGetValue(id, out entry);
        }

        public bool TryGet(string contentKey, out ServerContentEntry entry)
        {
            EnsureIndexes();
            // A null key is turned into an empty string because Dictionary throws on null keys.
            // Since blank keys are never indexed, that lookup simply returns false.
            return byKey.TryGetValue(contentKey ?? "", out entry);
        }

        private void EnsureIndexes()
        {
            // The indexes are built only when at least one of them is missing. After that, each
            // call is just a dictionary lookup.
            if (byId != null && byKey != null)
                return;
            byId = new Dictionary<int, ServerContentEntry>();
            // Ordinal comparison is case-sensitive, so "Iron" and "iron" are separate keys.
            byKey = new Dictionary<string, ServerContentEntry>(StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                if (entry == null)
                    continue;
                // The indexer overwrites rather than throwing as Add would. For example, two
                // entries with id 7 leave the later one indexed.
                byId[entry.Id] = entry;
                if (!string.IsNullOrWhiteSpace(entry.ContentKey))
                    byKey[entry.ContentKey] = entry;
            }
        }

    }

    /// <summary>
    /// Holds one catalog row. Its values are set in the inspector and exposed through read-only
    /// properties.
    /// </summary>
    [Serializable]
    public sealed class ServerContentEntry
    {
        [SerializeField] private int id;
        [SerializeField] private string contentType = "";
        [SerializeField] private string contentKey = "";
        [SerializeField] private string displayName = "";
        [SerializeField] private string gameContentPath = "";
        [SerializeField] private bool enabled = true;
        [SerializeField] private bool deprecated;
        [SerializeField] private UnityEngine.Object primaryAsset;
        [SerializeField] private Sprite icon;
        [SerializeField] private GameObject worldPrefab;
        [SerializeField] private GameObject equippedPrefab;
        [SerializeField] private TerrainLayer terrainLayer;

        public int Id => id;
        public string ContentType => contentType;
        public string ContentKey => contentKey;
        public string DisplayName => displayName;
        public string GameContentPath => gameContentPath;
        public bool Enabled => enabled;
        public bool Deprecated => deprecated;
        public UnityEngine.Object PrimaryAsset => primaryAsset;
        public Sprite Icon => icon;
        public GameObject WorldPrefab => worldPrefab;
        public GameObject EquippedPrefab => equippedPrefab;
        public TerrainLayer TerrainLayer => terrainLayer;
    }
}
