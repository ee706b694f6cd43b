/*
 * Human abilities that read and write the shared MatchSnapshot in place. The focus beam spends and
 * recharges charges and raycasts for the player's Teddy. Hold-to-progress interactions pick their
 * target by a raycast along the view, and stamina gates sprinting. The beam and interaction
 * objects keep a cooldown or the current target on themselves; every other result goes into the
 * snapshot.
 */
using UnityEngine;

namespace TeddyGame
{
    public sealed class HumanFocusBeam
    {
        /// <summary>
        /// The fire cooldown lives on this object, not in the snapshot; Reset clears it so the next
        /// shot is allowed at once.
        /// </summary>
        float nextShot;

        public void Reset() => nextShot = 0f;

        /// <summary>Restores one charge once its recharge time has passed.</summary>
        public void Recharge(MatchSnapshot state, GameSettings settings)
        {
            if (state.charges >= settings.focusCapacity) return;
            // Adds at most one charge per call. With capacity 3 and recharge 5, charges 2 and
            // rechargeAt 10 give 3 at time 10, and rechargeAt drops to 0 because the bar is full.
            // At 1 charge, the next refill would be set for 15.
            if (state.time >= state.rechargeAt)
            {
                state.charges++;
                state.rechargeAt = state.charges < settings.focusCapacity ? state.time + settings.focusRecharge : 0f;
            }
        }

        /// Spends one charge along the human's view; returns true when it hits the player's Teddy.
        public bool Fire(MatchManager match)
        {
            var state = match.State;
            var settings = match.settings;
            // A dead human, empty charges or the shot interval each block firing without spending
            // anything.
            if (state.human.dead || state.charges <= 0 || state.time < nextShot) return false;
            nextShot = state.time + settings.focusShotInterval;
            // The recharge timer starts only when a shot is taken from a full bar; later shots do
            // not push it back.
            if (state.charges == settings.focusCapacity) state.rechargeAt = state.time + settings.focusRecharge;
            state.charges--;
            // The charge and shotSerial are spent on hits and misses alike.
            state.shotSerial++;
            // The ray starts 1.6 above the human's position and follows the human's pitch and yaw.
            var origin = state.human.position + Vector3.up * 1.6f;
            var direction = Quaternion.Euler(state.human.pitch, state.human.yaw, 0f) * Vector3.forward;
            // Pushes moved transforms into the physics scene, so the ray tests where actors are
            // this step.
            Physics.SyncTransforms();
            if (Physics.Raycast(origin, direction, out var hit, settings.focusRange, FactoryWorld.FocusMask, QueryTriggerInteraction.Ignore))
            {
                var visual = hit.collider.GetComponentInParent<TeddyVisual>();
                // Only a TeddyVisual marked isPlayer counts, and a dead Teddy takes no hit; any
                // other first hit ends the shot as a miss.
                if (visual && visual.isPlayer && !state.teddy.dead)
                {
                    match.Damage(Role.Teddy, true);
                    return true;
                }
            }
            return false;
        }
    }

    /// Hold-to-progress interactions at a distance: start generator, open doors, search the
    /// crate (the key lives in one of them), unlock and open the exit, then solve each
    /// room's puzzle and open its exit. Puzzle panels and room exits latch per hold.
    public sealed class HumanInteraction
    {
        /// <summary>
        /// The target currently being held; switching to a different one restarts progress.
        /// </summary>
        Interactable activeTarget;
        /// <summary>
        /// Set when a puzzle panel or room exit completes and kept until the button is released.
        /// </summary>
        public bool Latched { get; private set; }

        static RoomPuzzle Puzzle => MatchManager.Instance.world.puzzle;

        public Interactable Target(MatchManager match)
        {
            var state = match.State;
            if (state.human.dead) return null;
            var origin = state.human.position + Vector3.up * 1.6f;
            var direction = Quaternion.Euler(state.human.pitch, state.human.yaw, 0f) * Vector3.forward;
            // The nearest solid hit decides, and its collider's parent Interactable is the target;
            // otherwise the result is null.
            return Physics.Raycast(origin, direction, out var hit, match.settings.interactionRange,
                FactoryWorld.SolidMask, QueryTriggerInteraction.Ignore)
                ? hit.collider.GetComponentInParent<Interactable>() : null;
        }

        /// <summary>
        /// Whether holding on this target can make progress: a crate stays available until it is
        /// searched, and the exit becomes available only once the key is held.
        /// </summary>
        public static bool Available(Interactable target, MatchSnapshot state) => target.kind switch
        {
            InteractKind.Generator => !state.generator,
            InteractKind.Doors => !state.doorsOpen,
            InteractKind.Crate => !target.Searched(state),
            InteractKind.Exit => state.hasKey,
            InteractKind.Puzzle => Puzzle.Available(target.index, state),
            InteractKind.RoomExit => !state.exitOpen,
            _ => false
        };

        /// <summary>
        /// A null result means no prompt text for this target.
        /// </summary>
        public static string Prompt(Interactable target, MatchSnapshot state) => target.kind switch
        {
            InteractKind.Generator => state.generator ? null : "HOLD E — START GENERATOR",
            InteractKind.Doors => state.doorsOpen ? null : "HOLD E — OPEN DOORS",
            InteractKind.Crate => target.Searched(state) ? "SEARCHED" : "HOLD E — SEARCH CRATE",
            InteractKind.Exit => state.hasKey ? "HOLD E — UNLOCK EXIT" : "LOCKED — FIND THE KEY",
            InteractKind.Puzzle => Puzzle.Prompt(target.index, state),
            InteractKind.RoomExit => !state.roomSolved ? $"LOCKED — {Puzzle.LockedHint}"
                : state.exitOpen ? null : "HOLD E — OPEN EXIT",
            _ => null
        };

        /// <summary>
        /// Hold time per kind; Exit, RoomExit and any other kind use exitSeconds.
        /// </summary>
        static float Seconds(Interactable target, GameSettings cfg) => target.kind switch
        {
            InteractKind.Puzzle => Puzzle.Seconds(target.index),
            InteractKind.Generator => cfg.generatorSeconds,
            InteractKind.Doors => cfg.doorSeconds,
            InteractKind.Crate => cfg.searchSeconds,
            _ => cfg.exitSeconds
        };

        /// Call once per fixed step while interaction is held or released.
        public void Step(MatchManager match, bool held, float dt)
        {
            // Releasing clears the latch, so each latched action needs a fresh press.
            if (!held) Latched = false;
            var target = Target(match);
            var state = match.State;
            // Any interruption drops progress to zero; a hold never resumes.
            if (!held || Latched || target == null || !Available(target, state))
            {
                state.interactionProgress = 0f;
                activeTarget = null;
                return;
            }
            if (activeTarget != target)
            {
                state.interactionProgress = 0f;
                activeTarget = target;
            }
            // Progress is a fraction of the hold time: with dt 0.02 and 2 seconds, each step adds
            // 0.01 and the hold completes after 100 steps.
            state.interactionProgress += dt / Seconds(target, match.settings);
            if (state.interactionProgress < 1f) return;
            state.interactionProgress = 0f;
            activeTarget = null;
            switch (target.kind)
            {
                case InteractKind.Generator: state.generator = true; break;
                case InteractKind.Doors: state.doorsOpen = true; break;
                case InteractKind.Crate:
                    // Marks crate target.index as searched in the bitmask; hasKey is set only when
                    // it is the key crate.
                    state.searchedCrates |= 1 << target.index;
                    if (target.index == state.keyCrate) state.hasKey = true;
                    break;
                case InteractKind.Exit: match.Win(Role.Human, true); break;
                case InteractKind.Puzzle:
                    Latched = true; // holding must not cascade into the next panel
                    Puzzle.Use(match, target.index);
                    break;
                case InteractKind.RoomExit:
                    Latched = true;
                    // An unsolved room exit raises one Rattle per hold instead of opening.
                    if (state.roomSolved) state.exitOpen = true;
                    else RoomPuzzle.Event(state, RoomPuzzle.Rattle);
                    break;
            }
        }
    }

    /// <summary>
    /// Human sprint stamina: drains over staminaSeconds while sprinting and refills over
    /// staminaRecoverySeconds. Once empty, sprint stays off until the button is released.
    /// </summary>
    public static class HumanStamina
    {
        /// <summary>
        /// Returns true when the human is sprinting this step.
        /// </summary>
        public static bool Step(ActorState actor, bool wantsSprint, float dt, GameSettings settings)
        {
            // Releasing clears exhaustion and an empty bar sets it, so sprint stays off until
            // release even after stamina refills.
            if (!wantsSprint) actor.sprintExhausted = false;
            if (actor.stamina <= 0f) actor.sprintExhausted = true;
            // Stamina is tested before this step's drain, so the step that empties the bar still
            // sprints and the next one stops.
            var sprinting = wantsSprint && actor.stamina > 0f && !actor.sprintExhausted;
            // Drain and refill are linear and clamped to 0..1; with staminaSeconds 5 and dt 0.02,
            // a full bar lasts 250 steps. Stamina refills on any step without sprinting, including
            // while exhausted with the button still held.
            actor.stamina = Mathf.Clamp01(actor.stamina + (sprinting
                ? -dt / settings.staminaSeconds
                : dt / settings.staminaRecoverySeconds));
            return sprinting;
        }
    }
}
