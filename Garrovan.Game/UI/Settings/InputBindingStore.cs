/*
 * Removes an obsolete input-binding JSON file from the "input" folder under persistent data.
 * Nothing here creates or reads that file.
 */
using System;
using System.IO;
using UnityEngine;

namespace Garrovan.Game.UI.Settings
{
    public static class InputBindingStore
    {
        private const string FileName = "gameplay.inputactions.json";

        public static string FilePath => Path.Combine(Application.persistentDataPath, "input", FileName);

        /// <summary>
        /// A missing file returns silently. Any I/O or permission error is logged as a warning and
        /// never reaches the caller.
        /// </summary>
        public static void DeleteLegacyOverridesFile()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }

                File.Delete(FilePath);
                Debug.Log($"Legacy input binding snapshot removed: {FilePath}");
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Unable to delete legacy input binding snapshot: {exception.Message}");
            }
        }
    }
}
