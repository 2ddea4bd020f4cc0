// A stand-in for the Unity engine: the UI's event system. There is no pointer device: a host
// delivers pointer events by calling the handlers; selection moves through EventSystem.current.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class BaseEventData
    {
        /// <summary>
        /// This stub drops the event system, which Unity's event data keeps.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>Deselects the previous object and selects this one, telling their select handlers.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (ReferenceEquals(selected, currentSelectedGameObject))
            {
                return;
            }
            BaseEventData eventData = new BaseEventData(this);
            GameObject previous = currentSelectedGameObject;
            // This stub sets the new selection before the deselect handlers run, so they already
            // see it, whereas Unity sets it after them; this stub also lacks Unity's guard against
            // selecting again from inside a handler.
            currentSelectedGameObject = selected;
            if (previous != null)
            {
                foreach (IDeselectHandler handler in previous.GetComponents<IDeselectHandler>())
                {
                    if (handler is Behaviour behaviour && behaviour.isActiveAndEnabled)
                    {
                        handler.OnDeselect(eventData);
                    }
                }
            }
            if (selected != null)
            {
                foreach (ISelectHandler handler in selected.GetComponents<ISelectHandler>())
                {
                    if (handler is Behaviour behaviour && behaviour.isActiveAndEnabled)
                    {
                        handler.OnSelect(eventData);
                    }
                }
            }
        }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this)
            {
                // This stub leaves no event system current, whereas Unity falls back to another
                // enabled event system if there is one.
                current = null;
            }
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    /// <summary>Would read the mouse and keyboard into pointer events; here the host sends them.</summary>
    public class StandaloneInputModule : BaseInputModule
    {
    }
}
