using System;
using System.Text;
using CompanionKit.Core;

namespace CompanionKit;

/// <summary>
/// Attribute capture for the companion pet.
///
/// The pet inherits the target character's in-memory stats through the game's
/// `CharacterStats` / `Weapon` getters, which are the same for player and NPC
/// characters.
///
/// This class reads those live values directly off the in-scene Character and folds
/// them into a <see cref="CreatureAttributes"/> (per-type arrays, damage-type order).
///
/// Damage comes from the current weapon's damage list. If no weapon yields damage
/// (an NPC whose attack lives on a hitbox), the strongest PunctualDamage found on the
/// character is used instead. When neither source has damage, the pet keeps its
/// configured attack damage.
/// </summary>
public static class AttributeCapture
{
    private const int TypeCount = CreatureAttributes.TypeCount;

    private static readonly string[] TypeNames =
        { "Phys", "Ethereal", "Decay", "Electric", "Frost", "Fire", "Dark", "Light", "Raw" };

    /// <summary>
    /// Captures `src`'s stats, or null on failure so the caller can keep the
    /// config-stat fallback. Never throws.
    /// </summary>
    public static CreatureAttributes From(Character src)
    {
        // Returns before the try because the catch handler reads src.Name.
        if (src == null) return null;
        try
        {
            CreatureAttributes a = Read(src);
            if (a != null)
                CompanionRuntime.Log.LogMessage(
                    $"[STATS] captured '{src.Name}': {Describe(a)}");
            return a;
        }
        catch (Exception ex)
        {
            CompanionRuntime.Log.LogWarning(
                $"[STATS] capture from '{src.Name}' failed ({ex.Message}) — config-stat fallback applies.");
            return null;
        }
    }

    private static CreatureAttributes Read(Character src)
    {
        CharacterStats s = src.Stats;
        if (s == null)
        {
            CompanionRuntime.Log.LogWarning(
                $"[STATS] '{src.Name}' has no CharacterStats — nothing to capture.");
            return null;
        }

        // Guard the movement-speed multiplier so a fresh actor still yields a
        // usable walk speed.
        float mult = s.MovementSpeed;
        // Multipliers under 0.1, including zero or negative, become 1; for example, Speed 3 with a
        // multiplier of 0 gives a walk speed of 3 instead of 0.
        if (mult < 0.1f) mult = 1f;

        var a = new CreatureAttributes
        {
            MaxHealth = s.BaseMaxHealth,
            MoveSpeed = src.Speed * mult,
            ImpactResistance = BaseOf(s.m_impactResistance),
            Barrier = BaseOf(s.m_barrierStat),
            ProtectionAll = BaseOf(s.m_allDamageProtection),
        };

        for (int i = 0; i < TypeCount; i++)
        {
            // Each stat array is bounds-checked on its own, so a shorter or null array leaves the
            // remaining slots at their default.
            if (s.m_damageResistance != null && i < s.m_damageResistance.Length)
                a.Resist[i] = BaseOf(s.m_damageResistance[i]);
            if (s.m_damageProtection != null && i < s.m_damageProtection.Length)
                a.Protection[i] = BaseOf(s.m_damageProtection[i]);
        }

        // Short-circuit order: hitbox damage is read only when the weapon yields no positive
        // damage, so the two sources are never summed.
        if (!CaptureWeaponDamage(src, s, a) && !CaptureHitboxDamage(src, a))
            CompanionRuntime.Log.LogMessage(
                $"[STATS] '{src.Name}' has no readable weapon or hitbox damage — the pet keeps [Combat] AttackDamage.");

        return a;
    }

    /// <summary>Weapon-side damage into <paramref name="a"/>; false when nothing was captured.</summary>
    private static bool CaptureWeaponDamage(Character src, CharacterStats s, CreatureAttributes a)
    {
        Weapon w = src.CurrentWeapon;
        if (w == null || w.Damage == null || w.Damage.Count == 0) return false;

        foreach (DamageType d in w.Damage.List)
        {
            // The damage-type enum value indexes straight into the per-type arrays, so its order
            // must match TypeNames; values outside 0 to 8 are skipped.
            int idx = (int)d.Type;
            if (idx < 0 || idx >= TypeCount) continue;
            if (d.Damage <= 0f) continue;
            a.Damage[idx] += d.Damage * DealerBonus(s, idx);
        }
        // The pet mirrors the weapon's impact for its own hits.
        a.Impact = w.Impact;
        // Returns HasDamage rather than true, so a weapon whose entries are all zero or out of
        // range still falls through to the hitbox search, though its Impact has already been
        // written.
        return a.HasDamage;
    }

    /// <summary>
    /// Hitbox-side damage for NPCs that author their attack on the character
    /// rather than on a weapon. The PunctualDamage with the largest total —
    /// damages, falling back to damagesAI — becomes the pet's bag, scaled by the
    /// dealer's damage-type modifier. Its knockback becomes the pet's impact.
    /// </summary>
    private static bool CaptureHitboxDamage(Character src, CreatureAttributes a)
    {
        PunctualDamage best = null;
        float bestTotal = 0f;
        foreach (PunctualDamage pd in src.GetComponentsInChildren<PunctualDamage>(true))
        {
            float total = TotalOf(pd.Damages);
            if (total <= 0f) total = TotalOf(pd.DamagesAI);
            // Strict greater-than keeps the first PunctualDamage on a tie, and a component whose
            // totals are both zero or negative is never chosen, so best stays null when nothing
            // deals damage.
            if (total > bestTotal)
            {
                bestTotal = total;
                best = pd;
            }
        }
        if (best == null) return false;

        // Picks the same bag the selection loop scored: Damages when its total is positive,
        // otherwise DamagesAI, so the winning total and the applied bag always match.
        DamageType[] bag = TotalOf(best.Damages) > 0f ? best.Damages : best.DamagesAI;
        CharacterStats s = src.Stats;
        foreach (DamageType d in bag)
        {
            int idx = (int)d.Type;
            if (idx < 0 || idx >= TypeCount) continue;
            if (d.Damage <= 0f) continue;
            a.Damage[idx] += d.Damage * DealerBonus(s, idx);
        }
        // Overwrites any impact left by a weapon that produced no damage, so the pet's impact
        // always comes from the source whose damage it took.
        a.Impact = best.Knockback;
        return a.HasDamage;
    }

    /// <summary>
    /// The dealer's outgoing damage-type modifier: the stat's CurrentValue,
    /// falling back to its BaseValue, and 1 when neither is set.
    /// </summary>
    private static float DealerBonus(CharacterStats st, int typeIndex)
    {
        if (st == null || st.m_damageTypesModifier == null) return 1f;
        // A type index past the modifier array counts as unmodified (factor 1), not as an error.
        if (typeIndex >= st.m_damageTypesModifier.Length) return 1f;
        Stat mod = st.m_damageTypesModifier[typeIndex];
        if (mod == null) return 1f;
        float v = mod.CurrentValue;
        // A CurrentValue under 0.01 counts as unresolved, which is why the fallback tests the same
        // threshold; a genuine modifier below 0.01 is treated as unset and the damage stays
        // unscaled.
        if (v < 0.01f) v = mod.BaseValue;
        return v < 0.01f ? 1f : v; // unresolved/zero → leave unscaled
    }

    private static float BaseOf(Stat s) => s != null ? s.BaseValue : 0f;

    private static float TotalOf(DamageType[] damages)
    {
        if (damages == null) return 0f;
        float total = 0f;
        foreach (DamageType d in damages)
            total += d.Damage;
        return total;
    }

    /// <summary>Compact one-line summary of a captured bag, for the log.</summary>
    public static string Describe(CreatureAttributes a)
    {
        if (a == null) return "none";
        var sb = new StringBuilder();
        sb.Append($"hp={a.MaxHealth:F0} spd={a.MoveSpeed:F2} dmg=[{PerType(a.Damage)}] impact={a.Impact:F1}");
        sb.Append($" res=[{PerType(a.Resist)}] prot=[{PerType(a.Protection)}]");
        if (a.ProtectionAll != 0f) sb.Append($" protAll={a.ProtectionAll:F0}");
        if (a.ImpactResistance != 0f) sb.Append($" impactRes={a.ImpactResistance:F0}");
        if (a.Barrier != 0f) sb.Append($" barrier={a.Barrier:F0}");
        return sb.ToString();
    }

    private static string PerType(float[] values)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < values.Length && i < TypeNames.Length; i++)
        {
            // Zero entries are omitted, so a bag with no nonzero values prints "none".
            if (values[i] == 0f) continue;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(TypeNames[i]).Append(':').Append(values[i].ToString("F1"));
        }
        return sb.Length > 0 ? sb.ToString() : "none";
    }
}
