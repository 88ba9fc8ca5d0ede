/*
 * Keeps fixed pools of short launcher status lines (taglines, boot, updating and ready messages)
 * and returns one at random. Callers pass one of the public arrays to Pick, or call Tag for a
 * tagline, and every pick draws from one shared Random.
 */
using System;

namespace ZenveMex;

public static class TelbetecSayings
{
    /// <summary>
    /// Created once, so repeated picks continue one random sequence instead of building a new
    /// generator per call.
    /// </summary>
    private static readonly Random Rng = new();

    /// <summary>
    /// Readonly fixes only the array reference; callers can still overwrite entries, and Pick will
    /// return whatever the array holds.
    /// </summary>
    public static readonly string[] Tagline =
    {
        "most scuffed launcher in town",
        "mostly functional. the rest is character",
        "buttons mostly work. the rest is experimental",
        "it worked for me, so it's shipping",
        "bugs we can't fix, we call features",
        "built scuffed, runs anyway",
        "occasional hiccups are a feature",
        "held together with confidence and zip ties",
        "shipping experiments before entropy wins",
        "boring is the goal, chaos is the default",
        "runs on vibes and a couple of servers",
        "if it breaks, that's content",
        "we poke it just to be sure",
        "one front door, everything behind it (mostly)"
    };

    public static readonly string[] Boot =
    {
        "booting. give the old box a minute",
        "waking up, give it a sec",
        "starting up — it worked for me",
        "spinning up the scuffed machine",
        "lights coming on one at a time",
        "cold start, warm intentions",
        "boot sequence: optimistic"
    };

    public static readonly string[] Updating =
    {
        "updating. rapid updates, rapid regrets, rapid fixes",
        "grabbing the latest, probably an improvement",
        "patching things. some of them on purpose",
        "updating — features half-implemented, fully shipped",
        "downloading. brave choice, refreshing on launch"
    };

    public static readonly string[] Ready =
    {
        "ready. mostly",
        "good to go, probably",
        "all set. don't breathe on it",
        "ready when you are. no warm-up laps"
    };

    /// <summary>
    /// Next(n) yields 0 to n-1, so with the four Ready lines the index is 0–3; an empty pool gives
    /// Next(0) = 0 and the indexing throws.
    /// </summary>
    public static string Pick(string[] pool) => pool[Rng.Next(pool.Length)];

    public static string Tag() => Pick(Tagline);
}
