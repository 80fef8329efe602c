// Stand-in for Unity's UnityEngine.EventSystems (EventSystem, event data, pointer handler interfaces); no pointer ever moves.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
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

    public class BaseEventData
    {
        private readonly EventSystem m_EventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            m_EventSystem = eventSystem;
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        private GameObject m_CurrentSelected;

        public static EventSystem current
        {
            get
            {
                m_EventSystems.RemoveAll(e => e == null);
                return m_EventSystems.Count > 0 ? m_EventSystems[0] : null;
            }
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_CurrentSelected == selected)
            {
                return;
            }
            // Only an InputField on the old selection hears of the change; Unity sends OnDeselect
            // to the old object's IDeselectHandlers and OnSelect to the new one.
            var previous = m_CurrentSelected != null ? m_CurrentSelected.GetComponent<InputField>() : null;
            if (previous != null)
            {
                previous.DeactivateInputField();
            }
            m_CurrentSelected = selected;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public bool IsPointerOverGameObject()
        {
            return false;
        }

        protected virtual void OnEnable()
        {
            m_EventSystems.Add(this);
        }

        protected virtual void OnDisable()
        {
            m_EventSystems.Remove(this);
        }
    }
}
