/*
 * Validates and applies weapon attachments. CantAttach runs a fixed order of checks (is it a mod,
 * does the gun take any, do the slot bits fit, is there room, is the slot taken) and returns the
 * first failing message. Effective starts from the item's catalogue weapon, swaps in its loaded
 * ammo, and when mods are fitted passes that to Apply, which folds every mod's modifiers onto the
 * result of Copy(). Results are cached by item definition, ammo and mod list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DorviTec.Items;

/// <summary>
/// An attachment fitted to a weapon: what a mod turns a <see cref="WeaponDef"/> into. The catalogue holds the bare gun.
/// </summary>
public static class WeaponMods
{
    public static bool IsMod(ItemDef? d) => d?.R?.Mod != null;

    public static int Capacity(ItemDef? gun) => gun?.R?.ModCapacity ?? 0;

    /// <summary>Why <paramref name="mod"/> can't be fitted to <paramref name="gun"/> right now, or null when it can.</summary>
    public static string? CantAttach(Item? gun, ItemDef? mod)
    {
        var g = gun?.Def;
        if (!IsMod(mod)) return "That isn't a weapon attachment.";
        if (Capacity(g) <= 0) return $"The {g?.Name ?? "item"} takes no attachments.";
        int slot = mod!.R!.Slots;
        if ((slot & 8) != 0 && g!.Short == "shotgun.waterpipe") return $"The {g.Name} takes no sights.";
        // Every bit of the mod's Slots must be present in the gun's ModSlots: with ModSlots
        // 0b1010, Slots 0b1000 passes, while Slots 0b0100 gives 0 and is refused.
        if ((g!.R!.ModSlots & slot) != slot) return $"{mod.Name} doesn't fit the {g.Name}.";
        // The count is compared before any slot clash is looked for, so a full gun reports no free
        // slot even when the slot also clashes.
        if ((gun!.Mods?.Count ?? 0) >= Capacity(g)) return $"The {g.Name} has no free attachment slot.";
        foreach (var m in gun.Mods ?? [])
        {
            var fitted = ItemDefs.Get(m);
            // Fitted ids that resolve to no definition are skipped; sharing any slot bit with a
            // fitted mod refuses the new one.
            if (fitted != null && (fitted.R!.Slots & slot) != 0) return $"The {g.Name} already has {fitted.Name} there.";
        }
        return null;
    }

    /// <summary>What the player's weapon does today — the catalogue gun, with its ammo and fitted attachments folded in
    /// (cached by item, ammo and attachments).</summary>
    public static WeaponDef? Effective(Item? it)
    {
        var w = it?.Def?.Weapon;
        if (w == null) return null;
        if (it!.AmmoDef != 0) w = AmmoTypes.With(it.Def, it.AmmoDef);
        if (it.Mods == null || it.Mods.Count == 0) return w;
        // Mod ids are joined in list order, so DefId 12, ammo 34 and mods [5,7] give "12:34:5,7",
        // while [7,5] gets a separate entry.
        string key = $"{it.DefId}:{w.AmmoItem}:{string.Join(",", it.Mods)}";
        return _cache.GetOrAdd(key, _ => Apply(w, it.Mods));
    }

    private static readonly ConcurrentDictionary<string, WeaponDef> _cache = new();

    /// <summary>
    /// A disabled modifier leaves both values as they are; enabled ones compound, so two scalars of
    /// 0.8 give 0.64.
    /// </summary>
    internal static void Fold(RModifier x, ref float s, ref float o)        // one modifier: scales s, shifts o
    {
        if (x.Enabled) { s *= x.Scalar; o += x.Offset; }
    }

    private static WeaponDef Apply(WeaponDef w0, List<ushort> mods)
    {
        var w = w0.Copy();
        var gun = w0.Gun?.Copy();
        w.Gun = gun;
        float dmg = 1, vel = 1, rof = 1, rec = 1, sAim = 1, sCone = 0, hAim = 1, hCone = 0, mag = 1, add = 0;
        foreach (ushort id in mods)
        {
            var m = ItemDefs.Get(id)?.R?.Mod;
            if (m == null) continue;
            float none = 0;
            Fold(m.Damage, ref dmg, ref none); Fold(m.Velocity, ref vel, ref none); Fold(m.RepeatDelay, ref rof, ref none);
            Fold(m.Recoil, ref rec, ref none); Fold(m.SightAimCone, ref sAim, ref sCone); Fold(m.HipAimCone, ref hAim, ref hCone);
            Fold(m.MagCapacity, ref mag, ref add);
            if (m.Silencer) w.Silenced = true;
            if (m.Light) { if (m.SightAimCone.Enabled || m.HipAimCone.Enabled) w.Laser = true; else w.Light = true; }
            float z = ItemDefs.Get(id)?.Short switch { "weapon.mod.simplesight" => 1.5f, "weapon.mod.holosight" => 2f, _ => m.Zoom };
            if (z > 1) w.Zoom = MathF.Max(w.Zoom, z);
        }
        w.Damage *= dmg;
        if (w.DamageTypes != null) w.DamageTypes = w.DamageTypes.Select(x => x * dmg).ToArray();
        w.ProjectileSpeed *= vel;
        w.RepeatDelay *= rof;
        w.RecoilPitch *= rec; w.RecoilYaw *= rec;
        // Scale first, then add, then round, never below 1: MagSize 30 with mag 1.5 and add 0
        // gives 45.
        w.MagSize = Math.Max(1, (int)MathF.Round(w.MagSize * mag + add));
        if (gun != null) { gun.AimCone = gun.AimCone * sAim + sCone; gun.HipAimCone = gun.HipAimCone * hAim + hCone; }
        else w.AimCone *= sAim;
        // From zoom 4 up, the base ADS FOV (capped at 70) is narrowed by zoom*0.6 with a floor of
        // 4 degrees, so zoom 8 gives about 16.6; lower zooms start from 80 degrees and never widen
        // the base FOV.
        if (w.Zoom >= 4f) w.AdsFov = MathF.Max(4f, 2 * MathF.Atan(MathF.Tan(MathX.Rad(MathF.Min(w0.AdsFov, 70)) / 2) / (w.Zoom * 0.6f)) * 180 / MathF.PI);
        else if (w.Zoom > 1) w.AdsFov = MathF.Min(w0.AdsFov, 2 * MathF.Atan(MathF.Tan(MathX.Rad(80) / 2) / w.Zoom) * 180 / MathF.PI);
        return w;
    }
}
