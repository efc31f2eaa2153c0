namespace GardeRio
{
    // What another mod may ask, with plain types only, so neither mod needs the other's types.
    public static class Api
    {
        // The server's state as JSON, or "{}" when it cannot be given.
        public static string StatusJson()
        {
            // Any exception gives "{}", so a caller never has to catch.
            try { return Server.StatusJson(); }
            catch { return "{}"; }
        }

        // Whether the two players are in the same group.
        public static bool SameGroup(long playerA, long playerB)
        {
            return Roster.Same(playerA, playerB);
        }

        /// <summary>
        /// Whether the two players are in the same guild.
        /// </summary>
        public static bool SameGuild(long playerA, long playerB)
        {
            return Roster.SameGuild(playerA, playerB);
        }
    }
}
