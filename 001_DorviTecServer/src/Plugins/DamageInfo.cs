namespace DorviTec.Server.Plugins;

/// <summary>
/// One hit on a player, handed to <see cref="RoyalePlugin.OnPlayerDamage"/>. A plugin may change
/// <see cref="Damage"/> or set <see cref="Cancel"/>; the server applies what is left after every plugin.
/// </summary>
public sealed class DamageInfo
{
    public IPlayer Victim { get; set; } = null!;
    /// <summary>Null when no player dealt the hit (the zone, a fall, an animal ...).</summary>
    public IPlayer? Attacker { get; set; }
    public float Damage { get; set; }
    /// <summary>The weapon's item short name, empty when there is none.</summary>
    public string Weapon { get; set; } = "";
    /// <summary>The damage type's name (Bullet, Melee, Explosion ...).</summary>
    public string Type { get; set; } = "";
    public bool Headshot { get; set; }
    /// <summary>Set to drop the hit altogether.</summary>
    public bool Cancel { get; set; }
}
