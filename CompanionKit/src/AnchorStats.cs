using System;
using CompanionKit.Core;
using UnityEngine;

namespace CompanionKit
{
    // CharacterStats reads and sets for the anchored player, plus the composed creature-stat overlay.
    public sealed class AnchorStats
    {
        // 21 stat stacks = 9 resist + 9 protection + protAll + impactRes + barrier, on ONE stable id owned
        // solely by creature application: applying always removes that source first, so species swaps and
        // clears converge idempotently.
        private const string StatSourceId = "CK_SpeciesStats";

        private readonly Func<Character> _current;
        private readonly Func<ICompanionSettings> _cfg;
        private Character _statsHost;
        /// <summary>
        /// Indexed like Targets(); filled once per anchor object, so deltas are always against the
        /// values seen on first contact.
        /// </summary>
        private float[] _statBaseline;   // stat base values recorded when the anchor was first seen
        /// <summary>
        /// Null means no overlay is applied to _statsHost; ApplyCreatureStats, DumpCreatureStats
        /// and the clear path all key on that.
        /// </summary>
        private float[] _appliedWant;    // what we set (baseline + stack delta), the idempotency target
        private Character _vitalsHost;

        public AnchorStats(Func<Character> current, Func<ICompanionSettings> cfg)
        {
            _current = current;
            _cfg = cfg;
        }

        public void ForgetAnchor()
        {
            _statsHost = null;
            _statBaseline = null;
            _appliedWant = null;
        }

        private Character Current { get { return _current(); } }
        private ICompanionSettings Cfg { get { return _cfg(); } }
        private string TagStats { get { return CompanionRuntime.Tag("STATS", Cfg); } }
        private string TagAnchor { get { return CompanionRuntime.Tag("ANCHOR", Cfg); } }
        private bool HasLiveAnchor { get { Character c = _current(); return c != null && c.Alive; } }

        // Reconciles the applied creature-stat overlay: one stack per stat on the anchored
        // player's CharacterStats under a dedicated source id.
        //  - eff null -> REMOVE only our stacks (ghost defaults again).
        //  - eff set -> remove-then-add the delta against the recorded baseline, skipped when the wanted
        //    values are unchanged.
        public void ApplyCreatureStats(CreatureAttributes eff)
        {
            if (!HasLiveAnchor) { return; }
            CharacterStats st = Current.Stats;
            if (st == null) { return; }

            Stat[] targets = Targets(st);
            // Baselines are read before any stack is added for this anchor, so they are meant to
            // exclude our own overlay.
            bool fresh = !ReferenceEquals(_statsHost, Current);
            if (fresh)
            {
                _statsHost = Current;
                _appliedWant = null;
                _statBaseline = new float[targets.Length];
                for (int i = 0; i < targets.Length; i++)
                {
                    // A missing stat gets baseline 0 and is skipped later because its target is
                    // null.
                    _statBaseline[i] = targets[i] != null ? targets[i].BaseValue : 0f;
                }
            }

            if (eff == null)
            {
                // Nothing applied means nothing to remove, so repeated clears neither touch stats
                // nor log.
                if (_appliedWant == null) { return; }
                for (int i = 0; i < targets.Length; i++) { targets[i]?.RemoveStack(StatSourceId, false); }
                _appliedWant = null;
                CompanionRuntime.Log.LogMessage(
                    $"{TagStats} species stats cleared from the anchor (ghost defaults restored).");
                return;
            }

            float[] want = Wants(eff);
            // Unchanged wants within 0.001 skip the remove/add cycle, which keeps per-frame calls
            // from churning stat stacks.
            if (_appliedWant != null && ApproxSame(want, _appliedWant)) { return; }
            int applied = 0;
            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] == null) { continue; }
                // Example: baseline 10 and want 25 gives a stack of +15, so the stat reads 25;
                // want equal to baseline adds no stack.
                float delta = want[i] - _statBaseline[i];
                // The old stack is removed first even when the new delta is zero, so shrinking
                // back to baseline leaves no stale stack.
                targets[i].RemoveStack(StatSourceId, false);
                if (Mathf.Abs(delta) > 0.001f)
                {
                    targets[i].AddStack(new StatStack(StatSourceId, delta, null), false);
                    applied++;
                }
            }
            // Stored even if some targets were null, so the same wants are not retried until they
            // change.
            _appliedWant = want;
            CompanionRuntime.Log.LogMessage(
                $"{TagStats} species defense applied to the anchor ({applied} stat stack(s)): " +
                $"{AttributeCapture.Describe(eff)}");
        }

        // The 21 stats backing CreatureAttributes: index 0..8 = resist, 9..17 = protection,
        // 18 = protectionAll, 19 = impactResistance, 20 = barrier.
        private static Stat[] Targets(CharacterStats st)
        {
            int n = CreatureAttributes.TypeCount;
            // 9 + 9 + 3 = 21 slots; a shorter game array leaves the missing slots null rather than
            // throwing.
            Stat[] t = new Stat[2 * n + 3];
            for (int i = 0; i < n; i++)
            {
                t[i] = st.m_damageResistance != null && i < st.m_damageResistance.Length ? st.m_damageResistance[i] : null;
                t[n + i] = st.m_damageProtection != null && i < st.m_damageProtection.Length ? st.m_damageProtection[i] : null;
            }
            t[2 * n] = st.m_allDamageProtection;
            t[2 * n + 1] = st.m_impactResistance;
            t[2 * n + 2] = st.m_barrierStat;
            return t;
        }

        // The target per-stat values the overlay wants, in the same flat order as Targets().
        private static float[] Wants(CreatureAttributes eff)
        {
            int n = CreatureAttributes.TypeCount;
            float[] w = new float[2 * n + 3];
            for (int i = 0; i < n; i++)
            {
                w[i] = eff.Resist[i];
                w[n + i] = eff.Protection[i];
            }
            w[2 * n] = eff.ProtectionAll;
            w[2 * n + 1] = eff.ImpactResistance;
            w[2 * n + 2] = eff.Barrier;
            return w;
        }

        private static bool ApproxSame(float[] a, float[] b)
        {
            if (a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++) { if (Mathf.Abs(a[i] - b[i]) > 0.001f) { return false; } }
            return true;
        }

        // Diagnostic: logs baseline, stack and live value of every overlaid stat.
        public void DumpCreatureStats()
        {
            if (!HasLiveAnchor || Current.Stats == null)
            {
                CompanionRuntime.Log.LogMessage($"{TagStats} no live anchor to dump.");
                return;
            }
            if (_appliedWant == null || !ReferenceEquals(_statsHost, Current))
            {
                CompanionRuntime.Log.LogMessage($"{TagStats} no species stats applied to this anchor (ghost defaults).");
                return;
            }
            string[] groups = new[] { "resist", "protection" };
            Stat[] targets = Targets(Current.Stats);
            int n = CreatureAttributes.TypeCount;
            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] == null) { continue; }
                // Stats at zero both before and after are omitted to keep the dump short.
                if (_appliedWant[i] == 0f && _statBaseline[i] == 0f) { continue; }
                string label = i < n ? $"{groups[0]}[{i}]" : i < 2 * n ? $"{groups[1]}[{i - n}]" : i == 2 * n ? "protAll" : i == 2 * n + 1 ? "impactRes" : "barrier";
                CompanionRuntime.Log.LogMessage(
                    $"{TagStats}   {label}: baseline={_statBaseline[i]:F1} + stack={_appliedWant[i] - _statBaseline[i]:F1}" +
                    $" -> live={targets[i].CurrentValue:F1}");
            }
        }

        // Pins the anchor's max health. A fresh anchor is filled to the new max once; afterwards only
        // drift of the base max is re-asserted.
        public void ApplyVitals(float maxHealth)
        {
            if (!HasLiveAnchor || maxHealth <= 0f) { return; }
            CharacterStats st = Current.Stats;
            if (st == null) { return; }
            bool fresh = !ReferenceEquals(_vitalsHost, Current);
            // After the first apply, only a change in BaseMaxHealth triggers work; health moving
            // alone is left to the game.
            if (!fresh && Mathf.Approximately(st.BaseMaxHealth, maxHealth)) { return; }   // converged
            // Max is set before the fill so SetHealth(maxHealth) is not capped by the old,
            // possibly lower, max.
            st.BaseMaxHealth = maxHealth;
            if (fresh)
            {
                _vitalsHost = Current;
                float before = st.CurrentHealth;
                st.SetHealth(maxHealth);
                if (!Mathf.Approximately(before, maxHealth))
                {
                    CompanionRuntime.Log.LogMessage(
                        $"{TagStats} fresh anchor vitals: {before:F0} -> {maxHealth:F0} (full — bug-23 first-apply reset).");
                }
                return;
            }
            // Only the "max went down" case is held tight: health above the new max falls to it.
            if (st.CurrentHealth > maxHealth)
            {
                st.SetHealth(maxHealth);
            }
        }

        // The anchored pet's temperature drain: health can NEVER reach 0 and the anchor can
        // NEVER be killed. Returns whether the drain reached the floor.
        public bool ApplyTemperatureDrain(float amount)
        {
            if (!HasLiveAnchor || amount <= 0f) { return false; }
            CharacterStats st = Current.Stats;
            if (st == null) { return false; }
            float before = st.CurrentHealth;
            // Example: 30 health with a drain of 50 lands on 1, not -20; a drain at 1 health
            // leaves it at 1.
            float floor = Mathf.Max(before - amount, 1f);   // never 0, never dead
            // At 1 health the floor equals before, so no write is made and no damage event is
            // triggered.
            if (floor < before)
            {
                st.SetHealth(floor);
            }
            // Uses the unclamped result: 30 - 29.5 = 0.5 < 1 reports true even though health ends
            // at 1.
            return before - amount < 1f;   // landed critical <=> the drain reached the floor
        }

        public string HealthSummary(bool critFired)
        {
            if (!HasLiveAnchor) { return "no live anchor."; }
            CharacterStats st = Current.Stats;
            // A zero max reports 0% instead of dividing by zero.
            float pct = st.MaxHealth > 0f ? st.CurrentHealth / st.MaxHealth * 100f : 0f;
            return $"hp={st.CurrentHealth:F0}/{st.MaxHealth:F0} ({pct:F0}%) critFired={critFired}";
        }

        // Top the anchored player up to max health. Returns false when there is no live
        // anchored player.
        public bool Heal()
        {
            if (!HasLiveAnchor) { return false; }
            // Uses ActiveMaxHealth rather than MaxHealth, which is what HealthSummary reports.
            Current.Stats.SetHealth(Current.Stats.ActiveMaxHealth);
            return true;
        }

        // A restorative meal — ADD a bounded amount to current health, capped at max.
        // reArmCrit is set only when the heal left the anchor ABOVE half health, so the caller can re-arm
        // the one-shot crit restore.
        public bool HealAmount(float amount, out bool reArmCrit)
        {
            reArmCrit = false;
            if (!HasLiveAnchor || amount <= 0f || Current.Stats == null) { return false; }
            CharacterStats st = Current.Stats;
            float current = st.CurrentHealth;
            float max = st.ActiveMaxHealth;
            // Example: 40 + 50 with max 70 sets 70; the logged gain uses the real change, here
            // +30.
            st.SetHealth(Mathf.Min(current + amount, max));
            // Read back after SetHealth, so the check uses whatever health the game actually kept.
            if (st.CurrentHealth > st.ActiveMaxHealth * 0.5f) { reArmCrit = true; }
            CompanionRuntime.Log.LogMessage(
                $"{TagAnchor} fed-heal +{st.CurrentHealth - current:F0} ({current:F0} -> {st.CurrentHealth:F0}/{st.ActiveMaxHealth:F0}).");
            return true;
        }

        // DEV: set the anchored player's current health directly (clamped 1..max); re-arms the crit
        // one-shot only when the set lands above half health, mirroring HealAmount.
        public bool SetHealth(float value, out bool reArmCrit)
        {
            reArmCrit = false;
            if (!HasLiveAnchor || Current.Stats == null) { return false; }
            CharacterStats st = Current.Stats;
            float before = st.CurrentHealth;
            // The lower bound of 1 means this dev setter can never kill the anchor, matching the
            // drain floor.
            st.SetHealth(Mathf.Clamp(value, 1f, st.ActiveMaxHealth));
            if (st.CurrentHealth > st.ActiveMaxHealth * 0.5f) { reArmCrit = true; }
            CompanionRuntime.Log.LogMessage(
                $"{TagAnchor} dev set-health {before:F0} -> {st.CurrentHealth:F0}/{st.ActiveMaxHealth:F0}.");
            return true;
        }

        // Reads the anchored player's live health values (no engine writes).
        public bool TryGetHealth(out float current, out float max)
        {
            if (!HasLiveAnchor)
            {
                current = 0f;
                max = 0f;
                return false;
            }
            CharacterStats st = Current.Stats;
            current = st.CurrentHealth;
            max = st.MaxHealth;
            return true;
        }
    }
}
