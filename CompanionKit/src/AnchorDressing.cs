using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using CompanionKit.Core;
using UnityEngine;

namespace CompanionKit
{
    /// <summary>
    /// Anchor→companion conversion steps: weapon neutering, the continuous
    /// model/effect hide sweeps, species voice wiring (body CharacterSoundManager
    /// + AnchorVoice hurt receiver, on-demand death vocals), the anchor audio
    /// mute and the health-bar setting.
    ///
    /// Holds per-anchor voice state (voice source/body sound manager) that the
    /// owner resets through ResetVoiceSource/ResetBodySound. The settings
    /// accessor is re-read on every use so config changes stay live.
    ///
    /// Weapon.Damage is a public DamageList; m_baseDamage is also a DamageList
    /// (private field, fetched via reflection). Both are simply cleared.
    /// </summary>
    public sealed class AnchorDressing
    {
        /// <summary>
        /// Read fresh on every access, so a changed current anchor stops the running coroutines on
        /// their next check.
        /// </summary>
        private readonly Func<Character> _current;
        private readonly Func<ICompanionSettings> _cfg;
        private GameObject _voiceSource;
        private CharacterSoundManager _bodyCsm;

        public AnchorDressing(Func<Character> current, Func<ICompanionSettings> cfg)
        {
            _current = current;
            _cfg = cfg;
        }

        private Character Current => _current();
        private ICompanionSettings Cfg => _cfg();
        private string TagAnchor => CompanionRuntime.Tag("ANCHOR", Cfg);
        /// <summary>
        /// Only a live anchor gets voice wiring; a dead or missing anchor skips ApplyVoice
        /// entirely.
        /// </summary>
        private bool HasLiveAnchor
        {
            get
            {
                Character anchor = _current();
                return anchor != null && anchor.Alive;
            }
        }

        public void ResetVoiceSource() { _voiceSource = null; }
        public void ResetBodySound() { _bodyCsm = null; } // so ApplyVoice rebinds cleanly

        /// <summary>Removes the anchor's weapon damage; CompanionCombat owns
        /// damage. Poll-waits briefly for the weapon to attach, as its own
        /// coroutine so the conversion isn't held open.</summary>
        public IEnumerator NeuterWeaponWhenReady(Character anchor)
        {
            // Up to 20 polls 0.5s apart, roughly 10s, before giving up on a weapon attaching.
            for (int i = 0; i < 20; i++)
            {
                yield return new WaitForSeconds(0.5f);
                // Stops if the anchor was destroyed or replaced while waiting, so an old anchor's
                // weapon is never touched.
                if (anchor == null || Current != anchor) yield break;
                Weapon w = anchor.CurrentWeapon;
                if (w == null) continue;

                // Invisible-body mode: hide the anchor's own weapon too.
                if (Cfg.AnchorInvisible)
                    foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
                        r.enabled = false;

                try
                {
                    w.Damage?.Clear();
                    // m_baseDamage is private, so it is reached by reflection; a missing field
                    // gives null and the clear is skipped.
                    DamageList baseDmg = typeof(Weapon).GetField("m_baseDamage",
                        BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(w) as DamageList;
                    baseDmg?.Clear();
                    CompanionRuntime.Log.LogMessage($"{TagAnchor} weapon damage zeroed (defense-only anchor; CompanionCombat owns damage).");
                }
                catch (Exception e) { CompanionRuntime.Log.LogWarning($"{TagAnchor} weapon neuter failed: {e.Message}"); }
                // One successful neuter ends the wait; the weapon is not re-checked if it later
                // changes.
                yield break;
            }
            CompanionRuntime.Log.LogWarning($"{TagAnchor} no weapon appeared to neuter (anchor may deal its own damage).");
        }

        // Sweeps repeat because the game keeps re-enabling renderers.
        /// <summary>Continuously re-hides renderers + stops particle systems.
        /// Logs a summary at most every 10s so we can see the mitigation is
        /// actually running and actually disabling things.</summary>
        int _hideLogCount = 0, _stopLogCount = 0;
        /// <summary>
        /// Shared across passes and anchors, so the 10s log window spans anchor swaps.
        /// </summary>
        float _hideLogAt = 0f;
        // Burst then settle: fast re-sweeps in the first seconds, then a
        // slower sweep covers the rest.
        static readonly WaitForSeconds _hideBurst0 = new WaitForSeconds(0.2f);
        static readonly WaitForSeconds _hideBurst1 = new WaitForSeconds(0.4f);
        static readonly WaitForSeconds _hideBurst2 = new WaitForSeconds(0.9f);
        static readonly WaitForSeconds _hideBurst3 = new WaitForSeconds(1.5f);
        static readonly WaitForSeconds _hideBurst4 = new WaitForSeconds(2f);
        static readonly WaitForSeconds _hideSlowWait = new WaitForSeconds(0.5f);
        static readonly WaitForSeconds _muteWait = new WaitForSeconds(1f);
        /// <summary>
        /// The first five passes land at about 0.2, 0.6, 1.5, 3.0 and 5.0s after start; after that
        /// a pass runs every 0.5s while this anchor is current.
        /// </summary>
        public IEnumerator HideSweep(Character anchor)
        {
            // Burst then settle -> then a slow vigil (every 0.5s) for the
            // whole time this anchor is current.
            WaitForSeconds[] burst = { _hideBurst0, _hideBurst1, _hideBurst2, _hideBurst3, _hideBurst4 };
            foreach (WaitForSeconds pause in burst)
            {
                yield return pause;
                if (anchor == null || Current != anchor) yield break;
                HidePass(anchor);
            }
            while (anchor != null && Current == anchor)
            {
                yield return _hideSlowWait;
                if (anchor == null || Current != anchor) yield break;
                HidePass(anchor);
            }
        }

        // Reused buffers, filled afresh on every pass.
        private readonly List<Renderer> _rendererBuf = new List<Renderer>();
        private readonly List<AudioSource> _audioBuf = new List<AudioSource>();
        private readonly List<ParticleSystem> _particleBuf = new List<ParticleSystem>();
        /// <summary>
        /// Only components that were still enabled or still emitting are counted, so a pass that
        /// changes nothing writes no log.
        /// </summary>
        private void HidePass(Character anchor)
        {
            int hid = 0;
            // The overload taking a list clears and refills the buffer, so no array is allocated
            // on each pass; inactive children are included.
            anchor.GetComponentsInChildren<Renderer>(true, _rendererBuf);
            foreach (Renderer r in _rendererBuf)
            {
                if (!r.enabled) continue;
                r.enabled = false;
                hid++;
            }

            int stopped = 0;
            anchor.GetComponentsInChildren<ParticleSystem>(true, _particleBuf);
            foreach (ParticleSystem ps in _particleBuf)
                if (ps.isPlaying || ps.particleCount > 0)
                {
                    // StopEmittingAndClear also removes particles already alive, not just future
                    // emission, and includes child systems.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    stopped++;
                }

            if (hid == 0 && stopped == 0) return;
            _hideLogCount += hid;
            _stopLogCount += stopped;
            // Counts add up between logs and reset after each one, so a logged number covers the
            // whole interval since the previous log.
            if (Time.time - _hideLogAt > 10f)
            {
                CompanionRuntime.Log.LogMessage($"{TagAnchor} hid {_hideLogCount} renderer(s), stopped {_stopLogCount} particle system(s).");
                _hideLogAt = Time.time;
                _hideLogCount = _stopLogCount = 0;
            }
        }

        public void ApplyVoice(CompanionBody body)
        {
            if (!Cfg.SpeciesVoice || !HasLiveAnchor || body == null) return;
            // Repeated calls for the same body do nothing; ResetVoiceSource clears this so the
            // same body can be wired again.
            if (body.gameObject == _voiceSource) return; // already wired for this body
            _voiceSource = body.gameObject;

            CharacterSoundManager srcCsm = body.GetComponent<CharacterSoundManager>();
            // Falls back to children, including inactive ones, when the body root has no sound
            // manager.
            if (srcCsm == null) srcCsm = body.GetComponentInChildren<CharacterSoundManager>(true);
            _bodyCsm = srcCsm;
            // Reference the body's own preset asset rather than building a copy.
            CharacterSoundsPresets bodyPreset = srcCsm != null ? srcCsm.m_characterSoundsPresets : null;

            // Point the anchor's own sound manager at the body's preset.
            CharacterSoundManager anchorCsm = Current.GetComponent<CharacterSoundManager>();
            // Counted only for the log line, to show whether sound managers sit on children beyond
            // the root one that gets rewired.
            int anchorCsmCount = Current.GetComponentsInChildren<CharacterSoundManager>(true).Length;
            if (anchorCsm != null && bodyPreset != null)
                anchorCsm.m_characterSoundsPresets = bodyPreset;

            AnchorVoice av = Current.GetComponent<AnchorVoice>();
            // Reuses an existing receiver so repeated wiring never stacks AnchorVoice components.
            if (av == null) av = Current.gameObject.AddComponent<AnchorVoice>();
            av.BodySound = srcCsm;
            CompanionRuntime.Log.LogMessage($"{TagAnchor} voice wired for '{body.SpeciesId}': bodyPreset={(bodyPreset != null ? bodyPreset.name : "NONE")} " +
                $"anchorRootCSM={anchorCsm != null} anchorChildCSMs={anchorCsmCount} — hurt via CharHurt receiver, death via HandleDeath" +
                (bodyPreset == null ? " (NO body preset — hurt/death vocals unavailable for this species)" : "") + ".");
        }

        public void PlayDeathVocal(Character corpse)
        {
            // Requires ApplyVoice to have found a body sound manager; after ResetBodySound this
            // plays nothing until it is rewired.
            if (!Cfg.SpeciesVoice || _bodyCsm == null || corpse == null) return;
            try { Global.AudioManager.PlaySoundAtPosition(_bodyCsm.GetDeathSound(), corpse.transform); CompanionRuntime.Log.LogMessage($"{TagAnchor} species death vocal played."); }
            catch (Exception e) { CompanionRuntime.Log.LogWarning($"{TagAnchor} death vocal failed: {e.Message}"); }
        }

        public IEnumerator MuteSweep(Character anchor)
        {
            int muted = 0;
            // The counter is reset after each log, so only sources newly muted since the last pass
            // are reported, roughly once a second.
            while (anchor != null && Current == anchor)
            {
                anchor.GetComponentsInChildren<AudioSource>(true, _audioBuf);
                foreach (AudioSource src in _audioBuf)
                {
                    if (!src.mute) { src.mute = true; muted++; }
                }
                if (muted > 0)
                {
                    CompanionRuntime.Log.LogMessage($"{TagAnchor} muted {muted} local audio source(s) (weapon whoosh / movement).");
                    muted = 0; // log only on change, not every second
                }
                yield return _muteWait;
            }
        }

        /// <summary>Unless config keeps the stock bar, clears the anchor's
        /// CharacterBarManager display prefab and disables it.</summary>
        public void ApplyHealthBarConfig(Character anchor)
        {
            // Leaving the setting on keeps the stock bar untouched; hiding it both drops the
            // prefab and disables the manager.
            if (Cfg.AnchorShowHealthBar) return;
            CharacterBarManager anchorBarMgr = anchor.GetComponent<CharacterBarManager>();
            if (anchorBarMgr == null) return;
            anchorBarMgr.BarDisplayPrefab = null;
            anchorBarMgr.enabled = false;
        }
    }

    /// <summary>
    /// Hurt vocals from the body's own sound manager, played when the anchor
    /// receives CharHurt. CharHurt doesn't carry the amount, so the receiver
    /// tracks the last health it saw and only voices hits above a threshold.
    /// </summary>
    public class AnchorVoice : MonoBehaviour
    {
        public CharacterSoundManager BodySound;
        private Character _anchor;
        private float _lastCryAt;
        private const float MinHurtDamage = 9f; // filters small chip damage from voicing every tick
        /// <summary>
        /// The first CharHurt is voiced as a 9-point hit, then each later hit is measured against
        /// the health seen on the previous one.
        /// </summary>
        private float _lastHealth = float.NaN; // NaN = first CharHurt of this receiver's life (voice whatever comes first)

        /// <summary>
        /// Invoked by name as a message receiver on the anchor's GameObject; the dealer argument is
        /// unused.
        /// </summary>
        private void CharHurt(Character _dealer)
        {
            if (BodySound == null) return;
            if (_anchor == null) _anchor = GetComponent<Character>();
            if (_anchor != null)
            {
                float hp = _anchor.Health;
                // Example: with health going 100 then 95, the drop is 5, which is below 9, so no
                // vocal plays; a drop from 95 to 80 is 15 and does play.
                float dropped = float.IsNaN(_lastHealth) ? MinHurtDamage : _lastHealth - hp; // first hit voices regardless
                _lastHealth = hp;
                // With no Character present the damage check is skipped and only the 0.7s spacing
                // applies.
                if (dropped < MinHurtDamage) return; // small hit — no vocal
            }
            if (Time.time - _lastCryAt < 0.7f) return; // clustered hits → one cry
            _lastCryAt = Time.time;
            // A failed hurt sound is dropped without logging so a bad preset cannot make hit
            // handling throw.
            try { Global.AudioManager.PlaySoundAtPosition(BodySound.GetHurtSound(), transform); }
            catch { }
        }
    }
}
