/*
 * Provides coroutines that animate a CanvasGroup's alpha, a RectTransform's scale, or alpha and
 * anchored position together over a duration, each easing progress through Smooth. They advance by
 * unscaled delta time, so they keep running while Time.timeScale is zero. A MonoBehaviour has to
 * start them with StartCoroutine.
 */
using System.Collections;
using UnityEngine;

namespace Garrovan.Game.UI.Feedback;

/// <summary>
/// Coroutine helpers for UI animation, driven by unscaled time.
/// </summary>
public static class GarrovanUiMotion
{
    public static IEnumerator Fade(CanvasGroup group, float from, float to, float duration)
    {
        var elapsed = 0f;
        // Clamped so that a zero or negative duration still finishes quickly without dividing by
        // zero.
        duration = Mathf.Max(0.01f, duration);
        group.alpha = from;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            group.alpha = Mathf.Lerp(from, to, Smooth(elapsed / duration));
            yield return null;
        }

        // Pins the exact target value once the loop ends.
        group.alpha = to;
    }

    public static IEnumerator Scale(RectTransform rect, Vector3 from, Vector3 to, float duration)
    {
        var elapsed = 0f;
        duration = Mathf.Max(0.01f, duration);
        rect.localScale = from;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // Smooth clamps t to 0..1, so the unclamped lerp cannot overshoot.
            rect.localScale = Vector3.LerpUnclamped(from, to, Smooth(elapsed / duration));
            yield return null;
        }

        rect.localScale = to;
    }

    public static IEnumerator FadeAndSlide(
        CanvasGroup group,
        RectTransform rect,
        float fromAlpha,
        float toAlpha,
        Vector2 from,
        Vector2 to,
        float duration)
    {
        var elapsed = 0f;
        duration = Mathf.Max(0.01f, duration);
        group.alpha = fromAlpha;
        rect.anchoredPosition = from;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            var t = Smooth(elapsed / duration);
            group.alpha = Mathf.Lerp(fromAlpha, toAlpha, t);
            rect.anchoredPosition = Vector2.LerpUnclamped(from, to, t);
            yield return null;
        }

        group.alpha = toAlpha;
        rect.anchoredPosition = to;
    }

    static float Smooth(float t)
    {
        // Ease-out cubic: responsive, but not abrupt.
        t = Mathf.Clamp01(t);
        // Example: t = 0.5 gives 1 - 0.125 = 0.875, so most of the change happens in the first
        // half.
        return 1f - Mathf.Pow(1f - t, 3f);
    }
}
