using System.Numerics;
using DorviTec.Items;

namespace DorviTec.Server.Plugins;

/// <summary>
/// Base class of a server plugin: a .cs file in the plugins folder holding one or more subclasses.
/// Each is created once per load, given the <see cref="IServer"/>, and then its hooks are called.
/// </summary>
public abstract class RoyalePlugin
{
    /// <summary>The plugin's name: its config file, its data folder and what <c>plugins unload</c> takes.
    /// The class name unless the plugin says otherwise.</summary>
    public virtual string Name => GetType().Name;

    /// <summary>The server API, set by the plugin manager before <see cref="OnLoad"/>.</summary>
    public IServer Server { get; internal set; } = null!;

    /// <summary>Once after loading, with <see cref="Server"/> set: the place to add commands and timers.</summary>
    public virtual void OnLoad() { }

    /// <summary>Once a second.</summary>
    public virtual void OnTick() { }
    public virtual void OnPlayerConnected(IPlayer player) { }
    public virtual void OnPlayerDisconnected(IPlayer player) { }
    /// <summary>The player has come down from the drop and stands on the map.</summary>
    public virtual void OnPlayerLanded(IPlayer player) { }
    /// <summary>Knocked down; <paramref name="attacker"/> is null when no player did it.</summary>
    public virtual void OnPlayerDowned(IPlayer victim, IPlayer? attacker) { }
    /// <summary>Died; <paramref name="weapon"/> is the item's short name, empty when there was none.</summary>
    public virtual void OnPlayerDeath(IPlayer victim, IPlayer? killer, string weapon, bool headshot) { }
    public virtual void OnMatchStart() { }
    /// <summary>The match is over; <paramref name="winners"/> are the winning team's players.</summary>
    public virtual void OnMatchEnd(IReadOnlyList<IPlayer> winners) { }
    public virtual void OnZonePhase(int phase) { }
    /// <summary>A loot container was filled; the plugin may change <paramref name="items"/> before anyone sees them.</summary>
    public virtual void OnLootSpawn(string kind, Vector3 position, List<Item> items) { }
    /// <summary>A player is hit; change <see cref="DamageInfo.Damage"/> or set <see cref="DamageInfo.Cancel"/>.</summary>
    public virtual void OnPlayerDamage(DamageInfo info) { }
    /// <summary>Return false to refuse the craft.</summary>
    public virtual bool OnCraftAllow(IPlayer player, string item, int amount) => true;
    /// <summary>Return false to refuse the placement.</summary>
    public virtual bool OnBuildAllow(IPlayer player, string what, Vector3 position) => true;
    /// <summary>Return false to keep the chat line from being sent.</summary>
    public virtual bool OnChat(IPlayer player, string text, bool team) => true;
}
