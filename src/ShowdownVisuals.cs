using System;
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// Reads the art of the ShowdownVisualLibrary asset. Without the asset every sprite is null
    /// and callers draw their plain fallbacks.
    /// </summary>
    public static class ShowdownVisuals
    {
        private static ShowdownVisualLibrary _library;
        private static bool _loaded;

        private static ShowdownVisualLibrary Library
        {
            get
            {
                // Loaded once; a missing asset is not looked up again.
                if (!_loaded)
                {
                    _loaded = true;
                    _library = Resources.Load<ShowdownVisualLibrary>("ShowdownVisualLibrary");
                }
                return _library;
            }
        }

        public static string SelectedCardBackKey => CardBackProgression.SelectedKey;

        public static Sprite TableBackground => Library != null ? Library.TableBackground : null;

        public static Sprite LobbyBackground => Library != null ? Library.LobbyBackground : null;

        /// <summary>
        /// The back with this key, or the library's single legacy back when no keyed back matches.
        /// </summary>
        public static Sprite GetCardBack(string key)
        {
            var library = Library;
            if (library == null) return null;
            if (library.CardBacks != null)
            {
                foreach (var back in library.CardBacks)
                {
                    if (back != null && back.Sprite != null && string.Equals(back.Key, key, StringComparison.OrdinalIgnoreCase))
                        return back.Sprite;
                }
            }
            return library.LegacyCardBack;
        }

        /// <summary>
        /// Card fronts are keyed by the card's token, the same rank and suit letter the server
        /// sends, such as "10H" or "QS".
        /// </summary>
        public static bool TryGetCardFront(Card card, out Sprite sprite)
        {
            sprite = null;
            var library = Library;
            if (library == null || library.CardFronts == null) return false;
            string token = CardView.RankText(card.Rank) + card.Suit.ToString().Substring(0, 1);
            foreach (var front in library.CardFronts)
            {
                if (front != null && front.Sprite != null && string.Equals(front.Key, token, StringComparison.OrdinalIgnoreCase))
                {
                    sprite = front.Sprite;
                    return true;
                }
            }
            return false;
        }
    }
}
