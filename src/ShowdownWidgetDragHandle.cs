using UnityEngine;
using UnityEngine.EventSystems;

namespace Showdown31
{
    /// <summary>
    /// Dragging this object moves the target, which may be another object, and keeps its place
    /// in PlayerPrefs under the key. Handles that share a key share one saved place.
    /// </summary>
    public sealed class ShowdownWidgetDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform _target;
        private string _prefsKey;

        public void Configure(RectTransform target, string prefsKey)
        {
            _target = target;
            _prefsKey = prefsKey;
            if (_target != null && PlayerPrefs.HasKey(_prefsKey + ".x"))
                _target.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(_prefsKey + ".x"), PlayerPrefs.GetFloat(_prefsKey + ".y"));
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_target != null) _target.anchoredPosition += eventData.delta;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (_target == null || string.IsNullOrEmpty(_prefsKey)) return;
            PlayerPrefs.SetFloat(_prefsKey + ".x", _target.anchoredPosition.x);
            PlayerPrefs.SetFloat(_prefsKey + ".y", _target.anchoredPosition.y);
            PlayerPrefs.Save();
        }
    }
}
