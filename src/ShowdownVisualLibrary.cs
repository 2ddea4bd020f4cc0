/*
 * A ScriptableObject asset holding the game's background sprites and keyed lists of card backs and
 * fronts, each entry pairing a string key with a sprite.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Showdown31
{
    [Serializable]
    public sealed class CardSpriteReference
    {
        public string Key;
        public Sprite Sprite;
    }

    [Serializable]
    public sealed class CardBackReference
    {
        public string Key;
        public string DisplayName;
        public Sprite Sprite;
    }

    public sealed class ShowdownVisualLibrary : ScriptableObject
    {
        /// <summary>
        /// FormerlySerializedAs loads values saved under the old field names Background and
        /// CardBack into the renamed fields.
        /// </summary>
        [FormerlySerializedAs("Background")]
        public Sprite MainMenuBackground;
        public Sprite TableBackground;
        public Sprite LobbyBackground;
        [FormerlySerializedAs("CardBack")]
        public Sprite LegacyCardBack;
        /// <summary>
        /// Both arrays start empty rather than null, so a new asset can be iterated.
        /// </summary>
        public CardBackReference[] CardBacks = Array.Empty<CardBackReference>();
        public CardSpriteReference[] CardFronts = Array.Empty<CardSpriteReference>();
    }
}
