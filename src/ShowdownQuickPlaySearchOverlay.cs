/*
 * Shows a full-screen dimmed modal while a quick play search runs, with a spinning ring of dots, a
 * status line and a cancel button. Build must run first to create the hierarchy, which starts
 * hidden. After that, Show, SetStatus and Hide toggle and update it, and each quietly does nothing
 * if Build has not run. Update spins the dot ring only while the root is active. The cancel
 * callback passed to Build is the only link back to the caller.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed class ShowdownQuickPlaySearchOverlay : MonoBehaviour
    {
        /// <summary>
        /// Backdrop object that serves as the overlay root; its activeSelf is the visibility state
        /// read by IsVisible and Update.
        /// </summary>
        private GameObject _root;
        private RectTransform _spinner;
        private Text _status;
        /// <summary>
        /// Invoked by the cancel button and read at click time, so a null value makes the click do
        /// nothing.
        /// </summary>
        private Action _cancel;

        public bool IsVisible =>
            _root != null && _root.activeSelf;

        public void Build(RectTransform parent, Action cancel)
        {
            _cancel = cancel;
            // Anchors stretched from zero to one with zero offsets make the backdrop cover the
            // whole parent rect behind the centered modal.
            var backdrop = UIFactory.CreatePanel(parent, "Quick Play Search Backdrop", new Color(0f, 0f, 0f, 0.72f),
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            _root = backdrop.gameObject;

            var modal = UIFactory.CreatePanel(backdrop.transform, "Quick Play Search Modal", new Color32(11, 25, 28, 252),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            UIFactory.SetCenteredRect(modal.rectTransform, Vector2.zero, new Vector2(560f, 360f));

            var title = UIFactory.CreateText(modal.transform, "Title", "QUICK PLAY", 34, UIFactory.Gold,
                TextAnchor.UpperCenter,
                FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(24f, 290f);
            title.rectTransform.offsetMax = new Vector2(-24f, -24f);

            var hint = UIFactory.CreateText(modal.transform, "Hint", "Finding an open casual table...", 16, UIFactory.Muted,
                TextAnchor.UpperCenter,
                FontStyle.Bold);
            hint.rectTransform.offsetMin = new Vector2(24f, 252f);
            hint.rectTransform.offsetMax = new Vector2(-24f, -66f);

            _spinner = UIFactory.CreateRect(modal.transform, "Spinner", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            UIFactory.SetCenteredRect(_spinner, new Vector2(0f, 34f), new Vector2(118f, 118f));
            // Ten dots are spaced 36 degrees apart on a 45-unit radius; for example, index 3 sits
            // at 1.885 radians, about (-13.9, 42.8) from the spinner's center.
            for (var index = 0; index < 10; index += 1)
            {
                var angle = index * Mathf.PI * 2f / 10f;
                var position = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 45f;
                // Opacity climbs 0.075 per dot, from 0.25 at index 0 to 0.925 at index 9, which
                // gives the ring a fading tail; the clamp never engages for these ten values.
                var alpha = 0.25f + (0.075f * index);
                var dot = UIFactory.CreateFlatImage(_spinner, "Search Dot " + index,
                    new Color(UIFactory.Accent.r, UIFactory.Accent.g, UIFactory.Accent.b, Mathf.Clamp01(alpha)),
                    new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f),
                    Vector2.zero,
                    Vector2.zero);
                UIFactory.SetCenteredRect(dot.rectTransform, position, new Vector2(12f, 12f));
                dot.sprite = UIFactory.CircleSprite;
                dot.type = Image.Type.Simple;
                // Dots ignore raycasts so they cannot intercept pointer events meant for the
                // modal.
                dot.raycastTarget = false;
            }

            _status = UIFactory.CreateText(modal.transform, "Status", "SEARCHING...", 22, Color.white,
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(_status.rectTransform, new Vector2(0f, -54f), new Vector2(480f, 70f));

            // The lambda reads the field rather than capturing the argument, and the
            // null-conditional makes a missing callback harmless.
            var cancelButton = UIFactory.CreateButton(modal.transform, "CANCEL SEARCH", () => _cancel?.Invoke(), UIFactory.Danger,
                new Vector2(230f, 52f));
            UIFactory.SetCenteredRect(cancelButton.GetComponent<RectTransform>(), new Vector2(0f, -130f), new Vector2(230f, 52f));
            // Built hidden; nothing appears until Show is called.
            _root.SetActive(false);
        }

        public void Show(string message)
        {
            if (_root == null)
                return;
            SetStatus(message);
            _root.SetActive(true);
            // Moving to the last sibling draws the overlay above any siblings created after it
            // under the same parent.
            _root.transform.SetAsLastSibling();
        }

        public void SetStatus(string message)
        {
            // Blank or whitespace messages fall back to the default searching text, so Show(null)
            // is valid.
            if (_status != null)
                _status.text = string.IsNullOrWhiteSpace(message) ? "SEARCHING..." : message;
        }

        public void Hide()
        {
            if (_root != null)
                _root.SetActive(false);
        }

        private void Update()
        {
            if (_root == null || !_root.activeSelf || _spinner == null)
                return;
            // A negative z angle spins the ring clockwise at 190 degrees per second, and unscaled
            // delta time keeps it turning even when Time.timeScale is zero.
            _spinner.Rotate(0f, 0f, -190f * Time.unscaledDeltaTime);
        }
    }
}
