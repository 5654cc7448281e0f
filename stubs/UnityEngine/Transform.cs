// Part of the engine stand-in: the transform hierarchy and UI rectangles.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        public Transform parent => parentTransform;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value.Normalized(); }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Vector3 lossyScale => parentTransform is null ? localScaleValue : Vector3.Scale(parentTransform.lossyScale, localScaleValue);

        public Vector3 position
        {
            get => parentTransform is null ? localPositionValue : parentTransform.TransformPoint(localPositionValue);
            set => localPositionValue = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotationValue : parentTransform.rotation * localRotationValue;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var s = lossyScale;
            return new Vector3(s.x == 0f ? 0f : local.x / s.x, s.y == 0f ? 0f : local.y / s.y, s.z == 0f ? 0f : local.z / s.z);
        }


        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = localRotationValue * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentTransform)) return;
            for (var t = newParent; t is not null; t = t.parentTransform)
            {
                if (ReferenceEquals(t, this)) return;
            }

            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            var wasActive = gameObject.activeInHierarchy;
            var oldScene = gameObject.Root().sceneData;

            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            if (newParent is null) gameObject.sceneData = oldScene;
            else newParent.children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var ps = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(ps.x == 0f ? 0f : worldScale.x / ps.x, ps.y == 0f ? 0f : worldScale.y / ps.y, ps.z == 0f ? 0f : worldScale.z / ps.z);
            }

            Engine.OnHierarchyActiveChanged(gameObject, wasActive);
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children)
                {
                    if (c.name == part) { next = c; break; }
                }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform is null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal void CopyFrom(Transform other)
        {
            localPositionValue = other.localPositionValue;
            localRotationValue = other.localRotationValue;
            localScaleValue = other.localScaleValue;
        }

        internal void TakeHierarchyOf(Transform other)
        {
            CopyFrom(other);
            parentTransform = other.parentTransform;
            if (parentTransform is not null) parentTransform.children[parentTransform.children.IndexOf(other)] = this;
            children.AddRange(other.children);
            foreach (var c in children) c.parentTransform = this;
            other.children.Clear();
            other.parentTransform = null;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += Vector2.Scale(delta, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += Vector2.Scale(delta, pivot);
            }
        }

        private Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);

        // A rectangle without a rectangle parent fills the screen, as a screen-space canvas does.
        public Rect rect
        {
            get
            {
                if (parent is not RectTransform)
                {
                    var screen = ParentSize();
                    return new Rect(-pivot.x * screen.x, -pivot.y * screen.y, screen.x, screen.y);
                }
                var size = Vector2.Scale(ParentSize(), anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The pivot's point in screen space (no rotation or scale on UI rectangles).
        internal Vector2 ScreenPivot()
        {
            if (parent is not RectTransform p)
            {
                return Vector2.Scale(pivot, new Vector2(Screen.width, Screen.height));
            }
            var pr = p.rect;
            var anchorMinPos = pr.min + Vector2.Scale(pr.size, anchorMin);
            var anchorMaxPos = pr.min + Vector2.Scale(pr.size, anchorMax);
            var reference = anchorMinPos + Vector2.Scale(anchorMaxPos - anchorMinPos, pivot);
            return p.ScreenPivot() + reference + anchoredPosition;
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            var origin = ScreenPivot();
            fourCornersArray[0] = new Vector3(origin.x + r.xMin, origin.y + r.yMin, 0f);
            fourCornersArray[1] = new Vector3(origin.x + r.xMin, origin.y + r.yMax, 0f);
            fourCornersArray[2] = new Vector3(origin.x + r.xMax, origin.y + r.yMax, 0f);
            fourCornersArray[3] = new Vector3(origin.x + r.xMax, origin.y + r.yMin, 0f);
        }

        internal void CopyRectFrom(RectTransform other)
        {
            anchorMin = other.anchorMin;
            anchorMax = other.anchorMax;
            anchoredPosition = other.anchoredPosition;
            sizeDelta = other.sizeDelta;
            pivot = other.pivot;
        }
    }
}
