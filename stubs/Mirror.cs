// Stand-in for the Mirror network library: only whether this game is the host.
namespace Mirror
{
    public static class NetworkServer
    {
        // Set by the start: true on the hosting player's game, false on a joining player's.
        public static bool active;
    }
}
