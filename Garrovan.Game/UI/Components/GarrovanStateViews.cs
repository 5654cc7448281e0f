using TMPro;
using UnityEngine;

namespace Garrovan.Game.UI.Components
{
    /// <summary>Пустое состояние с понятным объяснением и действием.</summary>
    public sealed class GarrovanEmptyState : GarrovanStateView
    {
        /// <summary>
        /// The empty state takes the muted text colour as its accent, so it reads as a quiet notice
        /// rather than an alert.
        /// </summary>
        protected override Color Accent => GarrovanUiTheme.MutedText;
    }

    /// <summary>Состояние ошибки с сообщением и безопасным действием.</summary>
    public sealed class GarrovanErrorState : GarrovanStateView
    {
        /// <summary>
        /// The error state takes the theme error colour as its accent, which sets it apart from the
        /// empty state.
        /// </summary>
        protected override Color Accent => GarrovanUiTheme.Error;
    }
}
