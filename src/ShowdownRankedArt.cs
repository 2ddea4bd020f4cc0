/*
 * Builds sprites from textures under the Resources path Ranked/, caching each one by its relative
 * path in a static dictionary that every caller shares. Rank turns a profile's rank_key into a
 * Ranks/ path and uses Unranked when the profile or key is missing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Showdown31
{
    public static class ShowdownRankedArt
    {
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Load(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            // A cached sprite whose Unity object was destroyed compares equal to null, so it is
            // rebuilt here. Failed loads are never cached, so they are tried again on each call.
            if (Cache.TryGetValue(relativePath, out var cached) && cached != null) return cached;

            var texture = Resources.Load<Texture2D>("Ranked/" + relativePath);
            if (texture == null) return null;
            // The sprite covers the whole texture, with its pivot at the centre and 100 pixels per
            // world unit.
            var sprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f
            );
            sprite.name = texture.name + " Runtime Sprite";
            Cache[relativePath] = sprite;
            return sprite;
        }

        public static Sprite Rank(RankedProfile profile)
        {
            var key = profile == null || string.IsNullOrWhiteSpace(profile.rank_key) ? "Unranked" : profile.rank_key;
            return Load("Ranks/" + key);
        }
    }
}
