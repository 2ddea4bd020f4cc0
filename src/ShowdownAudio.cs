/*
 * Holds the game's audio clips and chat icons in a library asset and plays them through one
 * persistent manager. The manager loads the library from Resources and keeps a music source and a
 * separate effects source, storing both volumes in PlayerPrefs. Each sound effect uses its
 * assigned library clip, or else the first SoundEffects clip whose normalised name contains one of
 * its keywords. The first PlayMusic call picks a random starting track that avoids the previous
 * run's. Later calls pick by menu or game context. The jukebox steps through the non-null Music
 * clips with an index that the starting pick keeps in line.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// Loaded by the manager from a Resources asset named ShowdownAudioLibrary. Any slot may be
    /// left empty, and the manager then falls back to keyword searches.
    /// </summary>
    public sealed class ShowdownAudioLibrary : ScriptableObject
    {
        [Header("Music")]
        public AudioClip MenuMusic;
        public AudioClip GameMusic;
        /// <summary>
        /// Feeds the jukebox and the starting-track pick, and is the fallback search list for
        /// context music. Null entries are skipped everywhere.
        /// </summary>
        public AudioClip[] Music = new AudioClip[0];

        [Header("Interface")]
        public AudioClip Hover;
        public AudioClip Click;
        public AudioClip ChatNotification;

        [Header("Chat Icons")]
        public Texture2D SpeakerIcon;
        public Texture2D SpeakerMutedIcon;

        [Header("Cards and Match")]
        public AudioClip Deal;
        public AudioClip Draw;
        public AudioClip Discard;
        public AudioClip Knock;
        public AudioClip LifeLoss;
        public AudioClip RoundResult;
        public AudioClip Victory;
        public AudioClip HonorFinalLife;
        public AudioClip LostGame;
        public AudioClip WonRound;
        public AudioClip BigWin31;
        public AudioClip WonGame;

        [Header("All Imported Sound Effects")]
        public AudioClip[] SoundEffects = new AudioClip[0];
    }

    /// <summary>
    /// The negative execution order runs this Awake ahead of default-ordered scripts, so Instance
    /// is usually set before they ask for audio.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class ShowdownAudioManager : MonoBehaviour
    {
        public static ShowdownAudioManager Instance { get; private set; }

        public float MusicVolume { get; private set; }
        public float SfxVolume { get; private set; }
        public bool IsMusicPlaying
        {
            get { return _musicSource != null && _musicSource.isPlaying; }
        }
        public string CurrentTrackName
        {
            get { return _musicSource != null && _musicSource.clip != null ? _musicSource.clip.name : "NO TRACK"; }
        }
        public Sprite SpeakerIcon
        {
            // Builds a sprite from the library texture on first use and caches it. Returns null
            // when there is no library or no texture.
            get { return GetIconSprite(_library != null ? _library.SpeakerIcon : null, ref _speakerIconSprite); }
        }
        public Sprite SpeakerMutedIcon
        {
            get { return GetIconSprite(_library != null ? _library.SpeakerMutedIcon : null, ref _speakerMutedIconSprite); }
        }
        public int MusicClipCount
        {
            // Counts only non-null clips, matching what the jukebox can actually play.
            get { return _library != null && _library.Music != null ? _library.Music.Count(clip => clip != null) : 0; }
        }
        public int SfxClipCount
        {
            get { return _library != null && _library.SoundEffects != null ? _library.SoundEffects.Count(clip => clip != null) : 0; }
        }

        private const string MusicVolumeKey = "Showdown31.MusicVolume";
        private const string SfxVolumeKey = "Showdown31.SfxVolume";
        private const string LastStartingTrackKey = "Showdown31.LastStartingTrack";
        private AudioSource _musicSource;
        private AudioSource _sfxSource;
        private ShowdownAudioLibrary _library;
        private Sprite _speakerIconSprite;
        private Sprite _speakerMutedIconSprite;
        private int _jukeboxIndex;
        private bool _jukeboxPaused;
        private bool _startingTrackChosen;

        /// <summary>
        /// Returns the registered instance, or any manager already in the scene, or else a new one.
        /// AddComponent runs Awake at once, so a newly created manager has set Instance before it
        /// is returned.
        /// </summary>
        public static ShowdownAudioManager EnsureExists()
        {
            if (Instance != null)
            {
                return Instance;
            }

            var existing = FindAnyObjectByType<ShowdownAudioManager>();
            if (existing != null)
            {
                return existing;
            }

            var root = new GameObject("31 SHOWDOWN - Audio Manager");
            return root.AddComponent<ShowdownAudioManager>();
        }

        private void Awake()
        {
            // A second manager destroys its whole GameObject, so only the first survives scene
            // loads.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            // Defaults to 0.10 when nothing is saved. The clamp keeps a stored value outside 0 to
            // 1 from reaching the sources.
            MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumeKey, 0.10f));
            SfxVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(SfxVolumeKey, 0.10f));

            // Separate sources let one-shot effects play without interrupting or replacing the
            // music clip. A spatialBlend of 0 makes both sources 2D.
            _musicSource = gameObject.AddComponent<AudioSource>();
            _musicSource.playOnAwake = false;
            _musicSource.loop = true;
            _musicSource.spatialBlend = 0f;
            _musicSource.volume = MusicVolume;

            _sfxSource = gameObject.AddComponent<AudioSource>();
            _sfxSource.playOnAwake = false;
            _sfxSource.loop = false;
            _sfxSource.spatialBlend = 0f;
            _sfxSource.volume = SfxVolume;

            ReloadLibrary();
        }

        public void ReloadLibrary()
        {
            // Clearing the cached sprites forces them to be rebuilt from the newly loaded
            // library's textures.
            _library = Resources.Load<ShowdownAudioLibrary>("ShowdownAudioLibrary");
            _speakerIconSprite = null;
            _speakerMutedIconSprite = null;
        }

        public void SetMusicVolume(float value)
        {
            MusicVolume = Mathf.Clamp01(value);
            if (_musicSource != null)
            {
                _musicSource.volume = MusicVolume;
            }
            // Saving immediately keeps the setting even if the application exits without a normal
            // shutdown.
            PlayerPrefs.SetFloat(MusicVolumeKey, MusicVolume);
            PlayerPrefs.Save();
        }

        public void SetSfxVolume(float value)
        {
            SfxVolume = Mathf.Clamp01(value);
            if (_sfxSource != null)
            {
                _sfxSource.volume = SfxVolume;
            }
            PlayerPrefs.SetFloat(SfxVolumeKey, SfxVolume);
            PlayerPrefs.Save();
        }

        public void PlayMusic(MusicContext context)
        {
            if (_library == null)
            {
                ReloadLibrary();
            }

            // The first call ignores the context and picks a random track. The flag is set even
            // when no clip is found, so every later call chooses by context, for example GameMusic
            // for MusicContext.Game.
            var clip = _startingTrackChosen ? FindMusicClip(context) : FindRandomStartingMusic();
            _startingTrackChosen = true;
            if (clip == null)
            {
                if (_musicSource != null)
                {
                    _musicSource.Stop();
                }
                return;
            }

            // A request for the clip already playing does not restart it from the beginning.
            if (_musicSource.clip == clip && _musicSource.isPlaying)
            {
                return;
            }

            _musicSource.clip = clip;
            _musicSource.volume = MusicVolume;
            _musicSource.loop = true;
            // Clearing the pause flag stops a later JukeboxPlay from merely unpausing this new
            // clip.
            _jukeboxPaused = false;
            _musicSource.Play();
        }

        public void PlayHover()
        {
            PlayMappedSfx(_library != null ? _library.Hover : null, "hover", "select", "move", "focus");
        }

        public void PlayClick()
        {
            PlayMappedSfx(_library != null ? _library.Click : null, "click", "confirm", "button", "accept");
        }

        public void PlayDeal()
        {
            PlayMappedSfx(_library != null ? _library.Deal : null, "deal", "shuffle", "cards");
        }

        public void PlayDraw()
        {
            PlayMappedSfx(_library != null ? _library.Draw : null, "draw", "pickup", "card");
        }

        public void PlayDiscard()
        {
            PlayMappedSfx(_library != null ? _library.Discard : null, "discard", "place", "drop");
        }

        public void PlayKnock()
        {
            PlayMappedSfx(_library != null ? _library.Knock : null, "knock", "tap", "hit");
        }

        public void PlayLifeLoss()
        {
            PlayMappedSfx(_library != null ? _library.LifeLoss : null, "life", "lose", "hurt", "negative");
        }

        public void PlayRoundResult()
        {
            PlayMappedSfx(_library != null ? _library.RoundResult : null, "round", "result", "reveal");
        }

        public void PlayVictory()
        {
            PlayMappedSfx(_library != null ? _library.Victory : null, "victory", "winner", "win", "success");
        }

        /// <summary>
        /// Skips the library slots and searches SoundEffects by the given words only.
        /// </summary>
        public void PlaySfxByKeywords(params string[] keywords)
        {
            PlayMappedSfx(null, keywords);
        }

        public void PlayChatNotification()
        {
            if (_library == null)
            {
                ReloadLibrary();
            }

            // Unlike the other effects, this one needs a non-null SoundEffects array even when
            // ChatNotification is assigned. It is skipped at near-zero volume.
            if (_library == null || _library.SoundEffects == null || _sfxSource == null || SfxVolume <= 0.0001f)
            {
                return;
            }

            var clip = _library.ChatNotification != null
                ? _library.ChatNotification
                : FindByKeywords(_library.SoundEffects, new[] { "chat", "message", "notification", "notify" });
            if (clip == null)
            {
                return;
            }

            // PlayOneShot multiplies the source volume by this scale, so the notification aims at
            // a fixed loudness of 0.075, capped by the effects volume. At SfxVolume 0.10 the scale
            // is 0.75, and 0.10 × 0.75 gives 0.075. At 0.05 the scale clamps to 1, which gives
            // 0.05.
            var chatNotificationBoost = Mathf.Clamp01(0.075f / Mathf.Max(SfxVolume, 0.0001f));
            _sfxSource.PlayOneShot(clip, chatNotificationBoost);
        }

        public void PlayHonorFinalLife()
        {
            // Multi-word keywords are normalised too, so "honor final life" matches a clip name
            // containing "honorfinallife".
            PlayMappedSfx(_library != null ? _library.HonorFinalLife : null, "honor final life", "honor");
        }

        public void PlayLostGame()
        {
            PlayMappedSfx(_library != null ? _library.LostGame : null, "lost the game", "eliminated");
        }

        public void PlayWonRound()
        {
            PlayMappedSfx(_library != null ? _library.WonRound : null, "won a round", "won round");
        }

        public void PlayBigWin31()
        {
            PlayMappedSfx(_library != null ? _library.BigWin31 : null, "big win 31", "31 win");
        }

        public void PlayWonGame()
        {
            PlayMappedSfx(_library != null ? _library.WonGame : null, "won the game", "game winner");
        }

        public void JukeboxPlay()
        {
            if (_library == null)
            {
                ReloadLibrary();
            }

            var tracks = _library?.Music?.Where(clip => clip != null).ToArray();
            if (tracks == null || tracks.Length == 0 || _musicSource == null)
            {
                return;
            }

            // A paused jukebox resumes where it stopped instead of restarting the track.
            if (_jukeboxPaused && _musicSource.clip != null)
            {
                _jukeboxPaused = false;
                _musicSource.UnPause();
                return;
            }

            // The index counts the non-null tracks, as tracks does; the clamp keeps it inside
            // them if the Music array has shrunk.
            _jukeboxIndex = Mathf.Clamp(_jukeboxIndex, 0, tracks.Length - 1);
            _musicSource.clip = tracks[_jukeboxIndex];
            _musicSource.loop = true;
            _musicSource.volume = MusicVolume;
            _musicSource.Play();
            _jukeboxPaused = false;
        }

        /// <summary>
        /// Does nothing when the music is not playing, so the pause flag marks only a real pause.
        /// </summary>
        public void JukeboxPause()
        {
            if (_musicSource == null || !_musicSource.isPlaying)
            {
                return;
            }

            _musicSource.Pause();
            _jukeboxPaused = true;
        }

        /// <summary>
        /// Clearing the flag makes the next JukeboxPlay start the current index from the beginning
        /// instead of resuming.
        /// </summary>
        public void JukeboxStop()
        {
            if (_musicSource != null)
            {
                _musicSource.Stop();
            }
            _jukeboxPaused = false;
        }

        public void JukeboxNext()
        {
            if (_library == null)
            {
                ReloadLibrary();
            }

            var tracks = _library?.Music?.Where(clip => clip != null).ToArray();
            if (tracks == null || tracks.Length == 0)
            {
                return;
            }

            _jukeboxPaused = false;
            // Wraps round: with three tracks, index 2 moves to 0. The modulo also brings back into
            // range an index left large by a shrunk array.
            _jukeboxIndex = (_jukeboxIndex + 1) % tracks.Length;
            JukeboxPlay();
        }

        /// <summary>
        /// Used by every named effect. The assigned clip wins, and the keyword search runs only
        /// when it is missing. PlayOneShot lets overlapping effects share one source without
        /// cutting each other off.
        /// </summary>
        private void PlayMappedSfx(AudioClip mappedClip, params string[] keywords)
        {
            if (_library == null)
            {
                ReloadLibrary();
            }

            if (_library == null || _sfxSource == null)
            {
                return;
            }

            var clip = mappedClip;
            if (clip == null && _library.SoundEffects != null && _library.SoundEffects.Length > 0)
            {
                clip = FindByKeywords(_library.SoundEffects, keywords);
            }

            if (clip != null)
            {
                _sfxSource.PlayOneShot(clip);
            }
        }

        /// <summary>
        /// Reuses the cached sprite only while it still wraps the same texture. The cache is passed
        /// by ref so the new sprite is written back to the caller's field. The sprite covers the
        /// whole texture, with a centre pivot and 100 pixels per unit.
        /// </summary>
        private static Sprite GetIconSprite(Texture2D texture, ref Sprite cachedSprite)
        {
            if (texture == null)
            {
                return null;
            }

            if (cachedSprite != null && cachedSprite.texture == texture)
            {
                return cachedSprite;
            }

            cachedSprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            cachedSprite.name = texture.name + " Runtime Sprite";
            return cachedSprite;
        }

        private AudioClip FindRandomStartingMusic()
        {
            if (_library == null)
            {
                return null;
            }
            // MenuMusic and GameMusic join the pool, and the local Add drops duplicates, so a clip
            // assigned both to a slot and to Music counts once.
            var tracks = new List<AudioClip>();
            void Add(AudioClip clip)
            {
                if (clip != null && !tracks.Contains(clip))
                {
                    tracks.Add(clip);
                }
            }
            Add(_library.MenuMusic);
            Add(_library.GameMusic);
            if (_library.Music != null)
            {
                foreach (var track in _library.Music)
                {
                    Add(track);
                }
            }
            if (tracks.Count == 0)
            {
                return null;
            }
            var previousName = PlayerPrefs.GetString(LastStartingTrackKey, string.Empty);
            // Excludes the track saved last time unless it is the only one. With tracks A, B and C
            // and B saved, the pick is A or C. If every track shares the saved name, the fallback
            // below uses all of them.
            var choices = tracks.Where(clip => tracks.Count == 1 || !string.Equals(clip.name, previousName, System.StringComparison.Ordinal)).ToList();
            if (choices.Count == 0)
            {
                choices = tracks;
            }
            // Random.Range with integer arguments excludes the upper bound, so every index from 0
            // to Count − 1 is possible.
            var selected = choices[Random.Range(0, choices.Count)];
            PlayerPrefs.SetString(LastStartingTrackKey, selected.name);
            PlayerPrefs.Save();
            // Syncs the jukebox cursor to the chosen track's place among the Music array's clips,
            // null slots skipped as the jukebox skips them, so JukeboxNext continues from it.
            // MenuMusic or GameMusic outside that array leave the cursor unchanged.
            if (_library.Music != null)
            {
                var libraryIndex = System.Array.IndexOf(_library.Music.Where(clip => clip != null).ToArray(), selected);
                if (libraryIndex >= 0)
                {
                    _jukeboxIndex = libraryIndex;
                }
            }
            return selected;
        }

        private AudioClip FindMusicClip(MusicContext context)
        {
            if (_library == null)
            {
                return null;
            }

            var keywords = context == MusicContext.Menu
                ? new[] { "menu", "main", "lobby", "title" }
                : new[] { "game", "table", "match", "battle", "play" };
            var preferred = context == MusicContext.Menu ? _library.MenuMusic : _library.GameMusic;
            // An empty Music array still plays an assigned MenuMusic or GameMusic; with neither,
            // no clip is found, which makes PlayMusic stop playback.
            if (preferred == null && (_library.Music == null || _library.Music.Length == 0))
            {
                return null;
            }

            // Order of choice: the assigned slot, then the first Music clip matching a context
            // keyword, then the first non-null Music clip. If Music holds only nulls, this returns
            // null.
            return preferred != null
                ? preferred
                : FindByKeywords(_library.Music, keywords) ?? _library.Music.FirstOrDefault(item => item != null);
        }

        /// <summary>
        /// Clip order sets the priority, not keyword order: the earliest clip that matches any
        /// keyword wins. Blank keywords are dropped. A keyword made only of symbols normalises to
        /// empty and would match every name.
        /// </summary>
        private static AudioClip FindByKeywords(IEnumerable<AudioClip> clips, IEnumerable<string> keywords)
        {
            var normalisedKeywords = keywords
                .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                .Select(Normalise)
                .ToArray();

            foreach (var clip in clips)
            {
                if (clip == null)
                {
                    continue;
                }

                var name = Normalise(clip.name);
                if (normalisedKeywords.Any(keyword => name.Contains(keyword)))
                {
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Lowercases the text and keeps only letters and digits, so "Big Win 31!" becomes
        /// "bigwin31". The keyword "31 win" becomes "31win" and would not match it.
        /// </summary>
        private static string Normalise(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : new string(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
