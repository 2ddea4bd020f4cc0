namespace Showdown31
{
    /// <summary>
    /// Which music the audio manager picks: the menus' or the table's.
    /// </summary>
    public enum MusicContext
    {
        Menu,
        Game
    }
}
