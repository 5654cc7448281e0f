/*
 * Animates a panel opening: PlayOpen restarts a coroutine that fades a CanvasGroup from
 * transparent to opaque and grows the panel from startScale times its Awake scale up to that
 * scale. Input is blocked on the group for the whole animation and re-enabled only at the end.
 */
using System.Collections;
using UnityEngine;

namespace Garrovan.Game.UI.Motion
{
    [DisallowMultipleComponent]
    public sealed class GarrovanPanelMotion : MonoBehaviour
    {
        [SerializeField, Range(0.08f, 0.3f)] private float duration = 0.14f;
        [SerializeField] private float startScale = 0.97f;

        private RectTransform rectTransform;
        private CanvasGroup canvasGroup;
        private Vector3 baseScale = Vector3.one;
        private Coroutine routine;

        private void Awake()
        {
            rectTransform = transform as RectTransform;
            canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>();
            // The scale captured here is the target on every open, so any later change to
            // localScale is overwritten. A non-RectTransform still fades but skips scaling.
            baseScale = rectTransform != null ? rectTransform.localScale : Vector3.one;
        }

        public void PlayOpen()
        {
            // A coroutine cannot start on an inactive object, so a call made before activation
            // does nothing.
            if (!gameObject.activeInHierarchy)
                return;

            // Stopping the earlier run keeps two loops from writing alpha and scale at once; the
            // new run restarts from alpha 0.
            if (routine != null)
                StopCoroutine(routine);
            routine = StartCoroutine(OpenRoutine());
        }

        private IEnumerator OpenRoutine()
        {
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            if (rectTransform != null)
                rectTransform.localScale = baseScale * startScale;

            var elapsed = 0f;
            while (elapsed < duration)
            {
                // Unscaled time keeps the animation moving while Time.timeScale is 0.
                elapsed += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(elapsed / duration);
                // Cubic ease-out: at t = 0.5, eased = 1 − 0.5³ = 0.875, so most of the change
                // happens early.
                var eased = 1f - Mathf.Pow(1f - t, 3f);
                canvasGroup.alpha = eased;
                if (rectTransform != null)
                    rectTransform.localScale = Vector3.LerpUnclamped(baseScale * startScale, baseScale, eased);
                yield return null;
            }

            // If the object is deactivated mid-animation, Unity stops the coroutine and these
            // lines never run, so the group stays non-interactive until the next PlayOpen.
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            if (rectTransform != null)
                rectTransform.localScale = baseScale;
            routine = null;
        }
    }
}
