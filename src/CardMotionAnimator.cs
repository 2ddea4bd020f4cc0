/*
 * Plays deal and collect motion with temporary display-only cards placed on the canvas root. The
 * real hand and table cards can then be rebuilt without cutting an animation short. Move creates a
 * ghost card, records it in a static registry, flies it from one rect's position to another's, and
 * destroys it when the loop ends. ClearAll destroys every registered ghost. It also finds any card
 * objects named like ghosts, inactive ones included, that were never registered.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Creates transient visual-only cards so refreshed layouts cannot cancel deal and collect motion.
    /// </summary>
    public static class CardMotionAnimator
    {
        /// <summary>
        /// Ghosts from running Move calls, kept so ClearAll can find them. Move removes its own
        /// ghost when it finishes.
        /// </summary>
        private static readonly HashSet<GameObject> ActiveGhosts = new HashSet<GameObject>();

        internal static void RegisterTransient(GameObject gameObject)
        {
            if (gameObject != null)
            {
                ActiveGhosts.Add(gameObject);
            }
        }

        internal static void UnregisterTransient(GameObject gameObject)
        {
            if (gameObject != null)
            {
                ActiveGhosts.Remove(gameObject);
            }
        }

        public static void ClearAll()
        {
            // Loops over a snapshot and empties the set afterwards.
            foreach (GameObject ghost in System.Linq.Enumerable.ToArray(ActiveGhosts))
            {
                if (ghost != null)
                {
                    Object.Destroy(ghost);
                }
            }

            ActiveGhosts.Clear();

            // Also clear legacy/unregistered visual-only ghosts should a previous build
            // have been interrupted by a scene or render refresh.
            foreach (CardView card in Object.FindObjectsByType<CardView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (card == null)
                {
                    continue;
                }

                string name = card.gameObject.name;
                if (name == "Card Motion" || name == "Dragged Card")
                {
                    Object.Destroy(card.gameObject);
                }
            }
        }

        public static IEnumerator Move(
            Canvas canvas,
            RectTransform from,
            RectTransform to,
            Card? faceCard,
            string cardBackKey = null,
            float duration = 0.28f,
            Vector2? size = null)
        {
            if (canvas == null || from == null)
            {
                yield break;
            }

            // A destination can disappear before the coroutine starts if the hand or table panel is rebuilt.
            // In that case the animation should be skipped rather than destroying an existing real card.
            if (to == null)
            {
                yield break;
            }

            CardView ghost = null;

            try
            {
                Vector2 cardSize = size ?? new Vector2(118f, 166f);
                // The ghost sits directly under the canvas, not under the hand or table panels, so
                // rebuilding those panels leaves it alone.
                ghost = CardView.Create(canvas.transform, cardSize, "Card Motion");
                RegisterTransient(ghost.gameObject);
                if (faceCard.HasValue)
                {
                    ghost.ShowCard(faceCard.Value);
                }
                else
                {
                    ghost.ShowBack(cardBackKey);
                }

                ghost.GetComponent<Button>().enabled = false;
                ghost.ClearDrag();
                // Drawn last so it appears above its siblings. The canvas group below makes it
                // ignore raycasts, so it never intercepts clicks.
                ghost.transform.SetAsLastSibling();

                CanvasGroup group = ghost.gameObject.AddComponent<CanvasGroup>();
                group.blocksRaycasts = false;
                group.alpha = 0.98f;

                // Both positions are read once, so the flight ignores any later movement of either
                // rect.
                Vector3 start = from.position;
                Vector3 end = to.position;
                float elapsed = 0f;
                duration = Mathf.Max(0.08f, duration);

                // Ends early if the ghost has been destroyed, for example by ClearAll.
                while (elapsed < duration && ghost != null)
                {
                    elapsed += Time.unscaledDeltaTime;
                    float t = Mathf.Clamp01(elapsed / duration);
                    // Smoothstep easing. At t = 0.25, eased = 0.0625 × 2.5 ≈ 0.156, and at t = 0.5
                    // it is exactly 0.5.
                    float eased = t * t * (3f - 2f * t);
                    Vector3 position = Vector3.Lerp(start, end, eased);
                    // A sine arc lifts the card up to 42 units at the midpoint and brings it back
                    // to zero at both ends.
                    position.y += Mathf.Sin(t * Mathf.PI) * 42f;
                    ghost.transform.position = position;
                    ghost.transform.localScale = Vector3.Lerp(Vector3.one * 0.92f, Vector3.one * 0.72f, eased);
                    // Alpha stays at 1 until t = 0.72, then fades to 0.72 by the end. At t = 0.86
                    // the fade is halfway, giving 0.86.
                    group.alpha = Mathf.Lerp(1f, 0.72f, Mathf.Max(0f, t - 0.72f) / 0.28f);
                    yield return null;
                }
            }
            finally
            {
                // However the loop ends, the ghost is unregistered and destroyed.
                if (ghost != null)
                {
                    UnregisterTransient(ghost.gameObject);
                    Object.Destroy(ghost.gameObject);
                }
            }
        }
    }
}
