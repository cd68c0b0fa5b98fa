/*
 * Holds one record of stats, collider size, spawn settings, corpse yield and sound names for each
 * animal kind, a fixed table of six such records, and two lookups that scan that table by enum
 * value or by name. Each lookup returns the first matching record, or null if none matches. The
 * harvesting code reads a record's Yield and CorpseHealth. It copies the yield amounts into a
 * per-corpse counter array, then pays out shares of them as harvesting hits lower the corpse's
 * health.
 */
using System;

namespace DorviTec.Animals;

/// <summary>
/// A plain mutable record with public fields. Each kind is built once with an object initializer in
/// AnimalDefs.All, and any field left out keeps the default set here.
/// </summary>
public sealed class AnimalDef
{
    public AnimalType Type;
    public string Name = "";
    public string Prefab = "";
    public string Corpse = "";          // the dead model to swap in
    public float Health;
    public float Damage;                // per connected swing
    public float AttackRate;
    public float AttackRange;
    public float WalkSpeed;
    public float RunSpeed;
    /// <summary>
    /// No entry in the table overrides this, so all six kinds use 3.
    /// </summary>
    public float TurnRate = 3f;         // turn speed
    public float Sense;
    /// <summary>The dimensions of its collider.</summary>
    public float Radius;
    public float Length;
    public float Height;
    public AnimalTemper Temper;
    public AnimalHabitat Habitat;
    public float PerKm2;                // spawn density
    /// <summary>
    /// The bear entries set no Pack, so they keep 1.
    /// </summary>
    public int Pack = 1;                // flock size
    /// <summary>
    /// Hit divides each hit's damage by this to get the share of every yield paid out, treating
    /// values under 1 as 1. A tool dealing 10 against 100 takes a tenth of each yield per hit.
    /// </summary>
    public float CorpseHealth = 100f;   // what harvesting knocks it down to
    /// <summary>
    /// The chicken entry sets none, so it stays at 0.
    /// </summary>
    public float Bleed;                 // hp/s while it bleeds
    public float FleeBelow;             // fraction: timid kinds bolt once wounded (0 = never)

    /// <summary>
    /// Pairs of item short name and full amount. Start copies the amounts in this order and Hit
    /// pays out by index, so a corpse's counter array must come from Start on the same record. An
    /// empty array gives a counter array that Empty reports as used up at once.
    /// </summary>
    public (string Short, int Amount)[] Yield = System.Array.Empty<(string, int)>();

    // Sounds.
    public string SndIdle = "";
    /// <summary>
    /// Sound values mix short event names and full asset paths, as the bear entries show. Both are
    /// stored exactly as given.
    /// </summary>
    public string SndAlert = "";
    public string SndAttack = "";
    public string SndHurt = "";
    public string SndDeath = "";
}

/// <summary>The animal kinds and their stats.</summary>
public static class AnimalDefs
{
    /// <summary>
    /// Both Get overloads return the first record that matches, so a later entry with the same Type
    /// or name would never be found. The bear and polar bear entries share collider size, yield and
    /// sound values.
    /// </summary>
    public static readonly AnimalDef[] All =
    [
        new()
        {
            // Worked yield example, with GatherDamage 10 and CorpseHealth 100: each hit's fraction
            // is 0.1. The boar's 5 meat then gives ceil(0.5) = 1 taken per hit, and its 50 leather
            // gives 5. A hit that brings health to zero takes whatever is left.
            Type = AnimalType.Boar, Name = "Boar",
            Prefab = "assets/rust.ai/agents/boar/boar.prefab",
            Corpse = "assets/rust.ai/agents/boar/boar.corpse.prefab",
            Health = 150f, Damage = 12f, AttackRate = 1.5f, AttackRange = 2f,
            WalkSpeed = 2f, RunSpeed = 5f, Sense = 18f,
            Radius = 0.45f, Length = 1.7f, Height = 0.95f, FleeBelow = 0.3f,
            Temper = AnimalTemper.Defensive, Habitat = AnimalHabitat.Grass | AnimalHabitat.Forest, PerKm2 = 3f,
            Pack = 2, Bleed = .5f,
            Yield = [("meat.boar", 5), ("bone.fragments", 50), ("leather", 50), ("fat.animal", 10), ("cloth", 10)],
            SndIdle = "boar-snort-short", SndAlert = "boar-snort", SndAttack = "boar-snort", SndHurt = "boar-snort", SndDeath = "boar-snort",
        },
        new()
        {
            Type = AnimalType.Wolf, Name = "Wolf",
            Prefab = "assets/rust.ai/agents/wolf/wolf2.prefab",
            Corpse = "assets/rust.ai/agents/wolf/wolf.corpse.prefab",
            Health = 150f, Damage = 30f, AttackRate = 1.5f, AttackRange = 2f,
            WalkSpeed = 2f, RunSpeed = 5f, Sense = 40f,
            Radius = 0.3f, Length = 1.6f, Height = 0.9f, FleeBelow = 0.2f,
            Temper = AnimalTemper.Hunter, Habitat = AnimalHabitat.Forest, PerKm2 = 1.5f,
            Pack = 3, Bleed = .8f,
            Yield = [("wolfmeat.raw", 4), ("bone.fragments", 50), ("leather", 50), ("fat.animal", 10), ("cloth", 10)],
            SndIdle = "wolf-idle-growl", SndAlert = "wolf-growl-prebark", SndAttack = "wolf-attack-bark", SndHurt = "wolf-pain-grunt", SndDeath = "wolf-hit-bodyfall",
        },
        new()
        {
            Type = AnimalType.Bear, Name = "Bear",
            Prefab = "assets/rust.ai/agents/bear/bear.prefab",
            Corpse = "assets/rust.ai/agents/bear/bear.corpse.prefab",
            Health = 325f, Damage = 35f, AttackRate = 3f, AttackRange = 2.5f,
            WalkSpeed = 2f, RunSpeed = 5f, Sense = 25f,
            Radius = 0.7f, Length = 2.4f, Height = 1.4f, FleeBelow = 0.2f,
            Temper = AnimalTemper.Hunter, Habitat = AnimalHabitat.Forest, PerKm2 = 0.8f,
            Bleed = 1.2f,
            Yield = [("bearmeat", 10), ("bone.fragments", 100), ("leather", 100), ("fat.animal", 50), ("cloth", 20)],
            SndIdle = "assets/rust.ai/agents/bear/sound/breathe.prefab", SndAlert = "assets/rust.ai/agents/bear/sound/roar.prefab",
            SndAttack = "bear-attack", SndHurt = "bear-flinch", SndDeath = "assets/rust.ai/agents/bear/sound/death.prefab",
        },
        new()
        {
            Type = AnimalType.PolarBear, Name = "Polar Bear",
            Prefab = "assets/rust.ai/agents/bear/polarbear.prefab",
            Corpse = "assets/rust.ai/agents/bear/polarbear.corpse.prefab",
            Health = 420f, Damage = 45f, AttackRate = 3f, AttackRange = 2.5f,
            WalkSpeed = 2f, RunSpeed = 5f, Sense = 30f,
            Radius = 0.7f, Length = 2.4f, Height = 1.4f, FleeBelow = 0.2f,
            Temper = AnimalTemper.Hunter, Habitat = AnimalHabitat.Snow, PerKm2 = 1.5f,
            Bleed = 1.4f,
            Yield = [("bearmeat", 10), ("bone.fragments", 100), ("leather", 100), ("fat.animal", 50), ("cloth", 20)],
            SndIdle = "assets/rust.ai/agents/bear/sound/breathe.prefab", SndAlert = "assets/rust.ai/agents/bear/sound/roar.prefab",
            SndAttack = "bear-attack", SndHurt = "bear-flinch", SndDeath = "assets/rust.ai/agents/bear/sound/death.prefab",
        },
        new()
        {
            Type = AnimalType.Stag, Name = "Stag",
            Prefab = "assets/rust.ai/agents/stag/stag.prefab",
            Corpse = "assets/rust.ai/agents/stag/stag.corpse.prefab",
            Health = 150f, Damage = 10f, AttackRate = 1.5f, AttackRange = 2f,
            WalkSpeed = 2f, RunSpeed = 5f, Sense = 30f,
            Radius = 0.5f, Length = 1.8f, Height = 1.6f, FleeBelow = .9f,
            Temper = AnimalTemper.Timid, Habitat = AnimalHabitat.Grass | AnimalHabitat.Forest, PerKm2 = 2.5f,
            Pack = 2, Bleed = .3f,
            Yield = [("deermeat.raw", 5), ("bone.fragments", 50), ("leather", 50), ("fat.animal", 5), ("cloth", 10)],
            SndIdle = "stag-idle", SndAlert = "stag-startled", SndAttack = "stag-attack", SndHurt = "stag-flinch", SndDeath = "stag-death",
        },
        new()
        {
            Type = AnimalType.Chicken, Name = "Chicken",
            Prefab = "assets/rust.ai/agents/chicken/chicken.prefab",
            Corpse = "assets/rust.ai/agents/chicken/chicken.corpse.prefab",
            Health = 25f, Damage = 3f, AttackRate = 1f, AttackRange = 1.2f,
            WalkSpeed = 1.5f, RunSpeed = 4f, Sense = 12f,
            Radius = 0.25f, Length = 0.7f, Height = 0.5f, FleeBelow = 0.9f,
            Temper = AnimalTemper.Timid, Habitat = AnimalHabitat.Grass, PerKm2 = 3f,
            Pack = 3,
            Yield = [("chicken.raw", 2), ("bone.fragments", 10), ("fat.animal", 2), ("cloth", 2)],
            SndIdle = "chicken-cluck", SndAlert = "chicken-cluck", SndAttack = "chicken-attack", SndHurt = "chicken-hurt", SndDeath = "chicken-death",
        },
    ];

    /// <summary>
    /// Scans the table in order. It returns null for any AnimalType value that has no entry, such
    /// as an integer cast to the enum.
    /// </summary>
    public static AnimalDef? Get(AnimalType t)
    {
        foreach (var d in All)
            if (d.Type == t)
                return d;

        return null;
    }

    /// <summary>
    /// Matches if the display name, with spaces removed, equals the input with spaces and
    /// underscores removed, ignoring case. It also matches if the enum name equals the raw input,
    /// ignoring case. So "polar_bear", "Polar Bear" and "PolarBear" all find the Polar Bear record.
    /// The name must not be null, since it is dereferenced.
    /// </summary>
    public static AnimalDef? Get(string name)
    {
        foreach (var d in All)
            if (d.Name.Replace(" ", "").Equals(name.Replace(" ", "").Replace("_", ""), StringComparison.OrdinalIgnoreCase) ||
                d.Type.ToString().Equals(name, StringComparison.OrdinalIgnoreCase))
                return d;

        // Reached when nothing matches, including for an empty string.
        return null;
    }
}
