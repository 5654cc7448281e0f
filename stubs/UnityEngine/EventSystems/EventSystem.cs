// Part of the engine stand-in: the UI event system (current instance, selection, input module),
// pointer event data and the handler interfaces. Pointer events are dispatched by the host.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public abstract class BaseRaycaster : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        private GameObject selected;

        public GameObject currentSelectedGameObject => selected != null ? selected : null;

        public BaseInputModule currentInputModule
        {
            get
            {
                var module = GetComponent<BaseInputModule>();
                return module != null && module.IsActive() ? module : null;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == this.selected) return;
            var previous = this.selected;
            this.selected = selected;
            // Only the previous object gets OnDeselect in this stub, while Unity's
            // SetSelectedGameObject also sends OnSelect to the newly selected object.
            if (previous != null)
            {
                foreach (var handler in previous.GetComponents<IDeselectHandler>()) handler.OnDeselect(new BaseEventData(this));
            }
        }

        protected override void OnEnable()
        {
            if (current == null) current = this;
        }

        protected override void OnDisable()
        {
            // No other enabled event system takes over here, so current stays null, while in Unity
            // current falls back to the next enabled EventSystem.
            if (current == this) current = null;
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
        /// <summary>
        /// Always null in this stub, unlike Unity, where it gives the camera of the raycast that
        /// hit on press.
        /// </summary>
        public Camera pressEventCamera { get; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
}
