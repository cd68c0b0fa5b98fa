using System.Numerics;

namespace DorviTec.Server.Plugins;

/// <summary>
/// A player as plugins see it: a handle on the server's own player, the same object from every
/// hook for as long as that player is known.
/// </summary>
public interface IPlayer
{
    ushort Id { get; }
    string Name { get; }
    int Team { get; }
    bool IsBot { get; }
    /// <summary>A scientist NPC rather than a player or a bot.</summary>
    bool IsScientist { get; }
    bool IsAlive { get; }
    bool IsDowned { get; }
    bool IsAdmin { get; }
    float Health { get; set; }
    Vector3 Position { get; }
    int Kills { get; }
    /// <summary>The movement mode as text (on foot, swimming, downed, in a vehicle ...).</summary>
    string Mode { get; }

    /// <summary>A chat notice to this player alone.</summary>
    void Message(string text);
    /// <summary>Give an item by its short name; an unknown name gives nothing.</summary>
    void Give(string item, int amount = 1);
    /// <summary>How many of an item (short name) the player carries.</summary>
    int Count(string item);
    /// <summary>Take up to <paramref name="amount"/> of an item; returns how many were taken.</summary>
    int Take(string item, int amount);
    void Teleport(Vector3 pos);
    void Kill();
    void Kick(string reason);
}
