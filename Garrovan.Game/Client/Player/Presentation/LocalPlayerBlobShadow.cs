/*
 * Draws a soft dark disc on the ground below the owner transform, using a procedurally generated
 * sprite on a separate unparented object. Each LateUpdate casts a ray straight down and hides the
 * disc when nothing is hit within range. Otherwise it lays the disc flat on the hit surface and
 * shrinks and fades it as the owner rises. The generated object, sprite and texture belong to this
 * component and are destroyed with it.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrovan.Game.Client.Player.Presentation
{
    /// <summary>
    /// Low-cost contact cue for a configured third-person view.
    /// It reads the already-resolved visual transform and never participates in replicated simulation.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LocalPlayerBlobShadow : MonoBehaviour
    {
        private const int TextureSize = 64;

        [SerializeField, Min(0.1f)] private float diameter = 1.15f;
        [SerializeField, Min(0.1f)] private float maxGroundDistance = 3f;
        [SerializeField, Range(0.01f, 0.8f)] private float opacity = 0.38f;
        [SerializeField, Min(0.0005f)] private float surfaceOffset = 0.015f;

        private Transform owner;
        private GameObject shadowObject;
        private SpriteRenderer spriteRenderer;
        private Texture2D generatedTexture;
        private Sprite generatedSprite;

        public void Configure(Transform ownerTransform)
        {
            owner = ownerTransform != null ? ownerTransform : transform;
            EnsureVisual();
        }

        private void Awake()
        {
            owner = transform;
            EnsureVisual();
        }

        private void LateUpdate()
        {
            if (owner == null) owner = transform;
            EnsureVisual();
            if (shadowObject == null) return;

            // The ray starts 0.35 above the owner so ground level with or just above its pivot is
            // still hit. The same 0.35 is added to the range and subtracted from the hit distance
            // below.
            var origin = owner.position + Vector3.up * 0.35f;
            var ignoredLayer = owner.gameObject.layer;
            // The owner's own layer is excluded so colliders on that layer do not stop the ray.
            // Children on other layers are not excluded.
            var mask = ~(1 << ignoredLayer);
            if (!Physics.Raycast(origin, Vector3.down, out var hit, maxGroundDistance + 0.35f, mask, QueryTriggerInteraction.Ignore))
            {
                shadowObject.SetActive(false);
                return;
            }

            shadowObject.SetActive(true);
            shadowObject.transform.SetPositionAndRotation(
                hit.point + hit.normal * surfaceOffset,
                Quaternion.FromToRotation(Vector3.forward, hit.normal));
            // Example with defaults: a hit at 1.85 is 1.5 below the pivot, giving a ratio of 0.5.
            // Scale is then 1.15 × 0.86 ≈ 0.99 and alpha 0.38 × 0.625 ≈ 0.24. At 3 or more below
            // the pivot the disc is 72 percent size at a quarter of its opacity.
            var distanceRatio = Mathf.Clamp01(Mathf.Max(0f, hit.distance - 0.35f) / maxGroundDistance);
            var scale = diameter * Mathf.Lerp(1f, 0.72f, distanceRatio);
            shadowObject.transform.localScale = new Vector3(scale, scale, 1f);
            var color = spriteRenderer.color;
            color.a = opacity * Mathf.Lerp(1f, 0.25f, distanceRatio);
            spriteRenderer.color = color;
        }

        private void OnDestroy()
        {
            if (shadowObject != null) Destroy(shadowObject);
            if (generatedSprite != null) Destroy(generatedSprite);
            if (generatedTexture != null) Destroy(generatedTexture);
        }

        private void EnsureVisual()
        {
            if (shadowObject != null) return;
            // Created without a parent, so it is placed in world space independently of the owner.
            shadowObject = new GameObject("LocalPlayerContactShadow");
            // Unity layer 0 is Default.
            shadowObject.layer = 0;
            spriteRenderer = shadowObject.AddComponent<SpriteRenderer>();
            spriteRenderer.shadowCastingMode = ShadowCastingMode.Off;
            spriteRenderer.receiveShadows = false;
            spriteRenderer.sprite = CreateBlobSprite();
            // The texture is white, so this black tint sets the colour, and the final alpha is
            // this opacity times the texture's falloff.
            spriteRenderer.color = new Color(0f, 0f, 0f, opacity);
            spriteRenderer.sortingOrder = 10;
        }

        private Sprite CreateBlobSprite()
        {
            generatedTexture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false, true)
            {
                name = "LocalPlayerBlobShadowTexture",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color[TextureSize * TextureSize];
            // A radius of 31.5 puts the centre between the two middle pixels, so the first and
            // last columns map to -1 and 1.
            var radius = TextureSize * 0.5f - 0.5f;
            var inverseRadius = 1f / radius;
            for (var y = 0; y < TextureSize; y += 1)
            {
                for (var x = 0; x < TextureSize; x += 1)
                {
                    var dx = (x - radius) * inverseRadius;
                    var dy = (y - radius) * inverseRadius;
                    var distance = Mathf.Sqrt(dx * dx + dy * dy);
                    var alpha = Mathf.Clamp01(1f - distance);
                    // Smoothstep softens the linear falloff. A normalized distance of 0.5 keeps
                    // alpha 0.5, 0.75 gives about 0.16, and pixels at or beyond the rim are
                    // transparent.
                    alpha *= alpha * (3f - 2f * alpha);
                    pixels[y * TextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            generatedTexture.SetPixels(pixels);
            // No mipmaps are built and the CPU copy is released, so the pixels cannot be read back
            // afterwards.
            generatedTexture.Apply(false, true);
            generatedSprite = Sprite.Create(
                generatedTexture,
                new Rect(0f, 0f, TextureSize, TextureSize),
                new Vector2(0.5f, 0.5f),
                TextureSize);
            generatedSprite.name = "LocalPlayerBlobShadowSprite";
            return generatedSprite;
        }
    }
}
