using System;
using Garrovan.Game.Client.Application.Settings;
using UnityEngine;

namespace Garrovan.Game.UI.Settings
{
    /// <summary>
    /// One tab of the settings window. Build writes edits into the given settings and calls
    /// changed per edit; nothing is saved until the window applies them.
    /// </summary>
    internal interface ISettingsPage
    {
        string Id { get; }

        /// <summary>A localization key.</summary>
        string Title { get; }

        /// <summary>Returns the page root, which has a RectTransform and sits under parent.</summary>
        GameObject Build(Transform parent, GameSettingsData settings, Action changed);

        void ResetToDefaults(GameSettingsData settings);
    }
}
