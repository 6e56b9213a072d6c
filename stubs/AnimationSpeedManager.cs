// Stand-in for AnimationSpeedManager, the shared animation speed hook that mods register with:
// written from its callers. Handlers run highest priority first, each on the speed the last gave.
using System.Collections.Generic;
using System.Linq;

public static class AnimationSpeedManager
{
    public delegate double Handler(Character character, double speed);

    private static readonly List<KeyValuePair<int, Handler>> s_handlers = new List<KeyValuePair<int, Handler>>();

    public static void Add(Handler handler, int priority) => s_handlers.Add(new KeyValuePair<int, Handler>(priority, handler));

    /// <summary>Called by the game each frame with a character's base animation speed.</summary>
    public static double Run(Character character, double speed) =>
        s_handlers.OrderByDescending(h => h.Key).Aggregate(speed, (current, h) => h.Value(character, current));
}
