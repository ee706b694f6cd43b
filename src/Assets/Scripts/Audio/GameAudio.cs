using System;
using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// The game's sound. The effects are synthesized: a short sample buffer built in code
    /// (Synth) and written through AudioClip.Create. The generator plays its recorded start-up
    /// into its whirr loop at power-on; the room tone, the ballast buzz and the distant rumble
    /// loop on sources placed in the scene. Players' sources follow their bodies from the
    /// match snapshot, and each effect plays when the matching serial or flag changes.
    /// </summary>
    public sealed class GameAudio : MonoBehaviour
    {
        public MatchManager match;
        [Tooltip("Follow the players every frame.")]
        public AudioSource human;
        [Tooltip("Follow the players every frame.")]
        public AudioSource teddy;
        [Tooltip("Placed in the scene. Looping sources get their synthesized clip at Start.")]
        public AudioSource machine;
        [Tooltip("Placed in the scene. Looping sources get their synthesized clip at Start.")]
        public AudioSource room;
        [Tooltip("Placed in the scene. Looping sources get their synthesized clip at Start.")]
        public AudioSource buzz;
        [Tooltip("Placed in the scene. Looping sources get their synthesized clip at Start.")]
        public AudioSource distant;
        [Tooltip("ArtSource/Audio/build_generator.py: the power-on spinning up into the whirr, then the seamless whirr loop.")]
        public AudioClip generatorStart;
        [Tooltip("ArtSource/Audio/build_generator.py: the power-on spinning up into the whirr, then the seamless whirr loop.")]
        public AudioClip generatorLoop;
        [Tooltip("Menu and lobby music, then the music for the rest of the session once a round is under way.")]
        public AudioClip introMusic;
        [Tooltip("Menu and lobby music, then the music for the rest of the session once a round is under way.")]
        public AudioClip backgroundMusic;
        [Range(0f, 1f)]
        public float introVolume = .45f;
        [Range(0f, 1f)]
        public float backgroundVolume = .4f;
        [Tooltip("Seconds to fade one piece of music out and the next in.")]
        public float musicFade = 1.5f;
        [Tooltip("Beyond this the generator is silent: about where the passage to the Processing Room begins.")]
        public float generatorRange = 42;

        private AudioSource hum, music;
        private AudioClip cloth, click, focus, pounce, death, unlock;
        private AudioClip wrong, stepOk, clunk, locked;
        private AudioSource roomEvents;
        private AudioSource clicks;
        private System.Collections.Generic.Dictionary<string, AudioClip> clickClips;
        [System.NonSerialized] public int roomEventsPlayed;
        [System.NonSerialized] public string lastRoomClip;
        private int shots, hits, attacks, round, roomEvent;
        private bool power, key, solved, flash, wasPlayingDead, inGame;
        private float teddyStep, interactionAt;
        private Vector3 previousTeddy;

        /// <summary>
        /// Every clip is synthesized before any source is used, because Update reads these fields
        /// from its first frame.
        /// </summary>
        private void Start()
        {
            cloth = Synth("Soft fabric", .12f, 220, .9f);
            click = Synth("Switch", .07f, 1300, .35f);
            focus = Synth("Focus discharge", .24f, 850, .4f);
            pounce = Synth("Pounce sting", .5f, 74, .7f);
            death = Synth("Stuffing impact", .35f, 160, .8f);
            unlock = Synth("Door relay", .4f, 360, .25f);
            wrong = Synth("Line trip clatter", .7f, 90, .8f);
            stepOk = Synth("Relay clack", .15f, 700, .3f);
            clunk = Synth("Heavy clunk", .3f, 55, .6f);
            roomEvents = new GameObject("Room events").AddComponent<AudioSource>();
            roomEvents.transform.SetParent(transform, false);
            roomEvents.playOnAwake = false;
            roomEvents.spatialBlend = 1; //3D, like every other voice of the world
            roomEvents.rolloffMode = AudioRolloffMode.Linear;
            roomEvents.minDistance = 2;
            roomEvents.maxDistance = 32;
            clicks = new GameObject("Room clicks").AddComponent<AudioSource>();
            clicks.transform.SetParent(transform, false);
            clicks.playOnAwake = false;
            clicks.spatialBlend = 1;
            clicks.rolloffMode = AudioRolloffMode.Linear;
            clicks.minDistance = 1.5f;
            clicks.maxDistance = 15;
            //The puzzle's click sounds, looked up by the name the puzzle gives.
            clickClips = new System.Collections.Generic.Dictionary<string, AudioClip>
            {
                { "dial", Synth("Dial clunk", .25f, 70, .55f) },
                { "relay", Synth("Relay clack", .09f, 1500, .5f) },
                { "lever", Synth("Lever clunk", .35f, 85, .7f) },
                { "key", Synth("Key beep", .12f, 1800, .05f) },
                { "click", click },
            };
            //The door that will not open yet.
            locked = Synth("Locked door rattle", .35f, 140, .85f);
            // This is a second source on the generator's own object. Both voices come from the
            // machine, so the whirr can start on it while the start-up is still playing on the
            // first.
            hum = machine.gameObject.AddComponent<AudioSource>();
            hum.clip = generatorLoop;
            hum.loop = true;
            hum.playOnAwake = false;
            // Both generator sources need the same curve, or the hand-off from start-up to whirr
            // would jump in loudness with distance.
            Falloff(machine);
            Falloff(hum);
            music = gameObject.AddComponent<AudioSource>();
            music.loop = true;
            music.playOnAwake = false;
            music.spatialBlend = 0; //the same for every listener
            // The first clip starts silent, so even the opening music fades in.
            music.volume = 0;
            // For each looping clip here, hz × seconds is a whole number (60 × 4, 120 × 2, 40 ×
            // 4). The sine therefore ends on a full cycle, and only the noise changes at the loop
            // point.
            room.clip = Synth("Factory low hum", 4, 60, .015f, true);
            room.Play();
            //The fluorescent ballast buzz, played while the generator is on.
            buzz.clip = Synth("Fluorescent ballast", 2, 120, .035f, true);
            //The rumble carried from the machines beyond the cells.
            distant.clip = Synth("Distant machine rumble", 4, 40, .12f, true);
            // The buzz is not started here. Update starts and stops it with the generator.
            distant.Play();
            // Seeded from the snapshot, so the first frame does not play a switch click for a
            // flashlight that was already on.
            flash = match.State.human.flashlight;
        }

        /// <summary>
        /// One shared curve for both generator sources: nearly the clip's own volume close by,
        /// falling off to silence at generatorRange. Doppler is off.
        /// </summary>
        private void Falloff(AudioSource a)
        {
            a.spatialBlend = 1;
            a.dopplerLevel = 0;
            a.spread = 90;
            a.minDistance = 1;
            a.maxDistance = generatorRange;
            a.rolloffMode = AudioRolloffMode.Custom;
            // With Custom rolloff the curve's time axis is distance divided by maxDistance. At the
            // default range of 42 the sound stays at full level to about 2.9 m, drops to .45 by
            // 8.4 m, and is silent at 42 m.
            a.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                new Keyframe(0, 1),
                new Keyframe(.07f, 1),
                new Keyframe(.2f, .45f),
                new Keyframe(.4f, .17f),
                new Keyframe(.65f, .07f),
                new Keyframe(.85f, .035f),
                new Keyframe(1, 0)));
        }

        //The power switch: the recorded start-up on the machine's own source, and the whirr
        //loop scheduled on the second one to begin right as the start-up ends.
        //Both sources live on the generator, so the sound follows the machine.
        private void StartGenerator()
        {
            // Both starts go on the DSP clock, so the whirr joins the start-up on an exact sample.
            // The extra .05 s keeps the first scheduled time from already being in the past.
            double t = AudioSettings.dspTime + .05;
            machine.clip = generatorStart;
            machine.PlayScheduled(t);
            // The start-up's length in seconds is samples / frequency. For example, 88200 samples
            // at 44100 Hz starts the whirr 2 s later.
            hum.PlayScheduled(t + (double)generatorStart.samples / generatorStart.frequency);
        }

        //Which music is playing: the intro's or the background. The intro plays through the
        //menu and the lobby; once a round is going it is the background's turn until the menu
        //is back. Each piece fades in or out over musicFade seconds of unscaled time.
        private void Music(MatchSnapshot s)
        {
            // Only PLAYING and LOBBY change the choice. Starting and end-of-round states keep
            // whichever music was already chosen.
            if (s.state == MatchState.PLAYING) inGame = true;
            else if (s.state == MatchState.LOBBY) inGame = false;
            AudioClip want = inGame ? backgroundMusic : introMusic;
            float to = inGame ? backgroundVolume : introVolume;
            // This is the fraction of full volume to move per frame, so a whole fade takes
            // musicFade seconds. At 60 fps and 1.5 s that is about .011 per frame. The .01 floor
            // keeps a zero or negative fade time from dividing by zero.
            float rate = Time.unscaledDeltaTime / Mathf.Max(.01f, musicFade);
            if (music.clip == want) music.volume = Mathf.MoveTowards(music.volume, to, rate * to);
            else
            {
                // Fading out uses the louder of the two volumes as the full scale, so it never
                // takes longer than musicFade.
                music.volume = Mathf.MoveTowards(music.volume, 0,
                    rate * Mathf.Max(introVolume, backgroundVolume));
                // The clip is swapped only once it is silent. When nothing is playing yet, as at
                // start, it is swapped straight away.
                if (music.volume <= 0 || !music.isPlaying) { music.clip = want; music.Play(); }
            }
        }

        /// <summary>
        /// A sample buffer of everyday mechanical noise: randomness plus a sine partial, under an
        /// exponential envelope with a short attack. The name's length seeds the noise.
        /// loop: no envelope, a steady level for a looping source.
        /// </summary>
        public static AudioClip Synth(string name, float seconds, float hz, float noise,
            bool loop = false)
        {
            // 22050 samples per second, mono. For example, a .12 s clip is ceil(.12 × 22050) =
            // 2646 samples.
            var rate = 22050;
            var n = Mathf.CeilToInt(seconds * rate);
            var s = new float[n];
            // The seed depends only on the name's length, so the same name always gives the same
            // noise. Two names of equal length share one noise sequence.
            var r = new System.Random(name.Length * 317);
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                // The decay reaches e^-7 (about .0009) at the clip's end. The attack ramps to full
                // within the first 5 ms (t × 200 reaches 1 at t = .005).
                float e = loop ? 1 : Mathf.Exp(-t * 7 / seconds) * Mathf.Min(t * 200, 1);
                // The noise and sine weights add up to 1. The clamp keeps the sum in -1..1, and
                // the final scale of .45 leaves headroom when several one-shots overlap.
                s[i] = Mathf.Clamp(((float)r.NextDouble() * 2 - 1) * noise
                    + Mathf.Sin(t * hz * Mathf.PI * 2) * (1 - noise), -1, 1) * e * .45f;
            }
            // This clip is not streamed, so the whole buffer set here is the clip.
            var clip = AudioClip.Create(name, n, 1, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        public void Update()
        {
            MatchSnapshot s = match.State;
            human.transform.position = s.human.position;
            teddy.transform.position = s.teddy.position;
            Music(s);
            // On a new round, every remembered value is taken from the snapshot before the change
            // checks below. Counters and flags that were reset or carried over then play nothing
            // on the round's first frame.
            if (round != s.round)
            {
                shots = s.shotSerial;
                hits = s.hitSerial;
                attacks = s.attackSerial;
                power = s.generator;
                key = s.hasKey;
                round = s.round;
                roomEvent = s.roomEventSerial;
                solved = s.roomSolved;
                previousTeddy = s.teddy.position;
                //New round: whatever was left running belongs to the old one.
                if (!s.generator) { machine.Stop(); hum.Stop(); }
            }
            // Each serial triggers at most one sound per frame, even if it advanced by more than
            // one since the last frame.
            if (shots != s.shotSerial)
            {
                human.PlayOneShot(focus, .8f);
                shots = s.shotSerial;
            }
            if (hits != s.hitSerial)
            {
                teddy.PlayOneShot(death, .9f);
                hits = s.hitSerial;
            }
            if (attacks != s.attackSerial)
            {
                teddy.PlayOneShot(pounce, 1);
                attacks = s.attackSerial;
            }
            //Playing dead silences whatever the Teddy's source was playing.
            if (s.teddy.playingDead && !wasPlayingDead) teddy.Stop();
            // Stored every frame, so the Teddy's source is stopped only on the frame playing dead
            // begins.
            wasPlayingDead = s.teddy.playingDead;
            if (flash != s.human.flashlight)
            {
                human.PlayOneShot(click, .5f);
                flash = s.human.flashlight;
            }
            // The generator starts only on the off-to-on edge. A round that begins with it on has
            // power already set to true, so it does not restart.
            if (!power && s.generator) StartGenerator();
            power = s.generator;
            // The buzz follows the generator's state every frame, not just its edges.
            if (s.generator != buzz.isPlaying) { if (s.generator) buzz.Play(); else buzz.Stop(); }
            if (!key && s.hasKey) human.PlayOneShot(unlock, .9f);
            key = s.hasKey;
            //A new room event plays at the Human's position.
            if (roomEvent != s.roomEventSerial)
            {
                roomEvent = s.roomEventSerial;
                // One unit above the Human, where the RoomEvent sounds come from.
                roomEvents.transform.position = s.human.position + Vector3.up;
                RoomEvent(s);
            }
            //What opens it: the relays closing and the stop locking.
            if (!solved && s.roomSolved && match.world.roomExit)
            {
                // The exit may be missing from the scene. In that case the solve plays no sound,
                // but solved is still updated below.
                roomEvents.transform.position = match.world.roomExit.transform.position
                    + Vector3.up * 3;
                roomEvents.PlayOneShot(unlock, 1);
                roomEvents.PlayOneShot(clunk, .8f);
            }
            solved = s.roomSolved;
            // Interaction clicks and footsteps play only during a round.
            if (s.state == MatchState.PLAYING)
            {
                // While an interaction is in progress, one tick plays every .38 s.
                if (s.interactionProgress > 0 && Time.time > interactionAt)
                {
                    human.PlayOneShot(click, .17f);
                    interactionAt = Time.time + .38f;
                }
                // The Teddy must move more than .015 in a frame to make a step. Steps are spaced
                // .25 s apart when sprinting and .4 s apart otherwise.
                if (!s.teddy.dead && !s.teddy.playingDead
                    && Vector3.Distance(previousTeddy, s.teddy.position) > .015f
                    && Time.time > teddyStep)
                {
                    teddy.PlayOneShot(cloth, s.teddy.sprinting ? .4f : .23f);
                    teddyStep = Time.time + (s.teddy.sprinting ? .25f : .4f);
                }
            }
            // Updated every frame, in every state, so a step never measures movement across frames
            // it skipped.
            previousTeddy = s.teddy.position;
        }

        /// <summary>
        /// Plays the sound of a room event from the snapshot and records which clip it was.
        /// </summary>
        public void RoomEvent(MatchSnapshot s)
        {
            // Every event is counted, including ones that make no sound.
            roomEventsPlayed++;
            // This event makes no sound, so the recorded clip is cleared.
            if (s.roomEvent == RoomPuzzle.Crushed)
            {
                lastRoomClip = null;
                return;
            }
            // These two events play on the clicks source at the Human. All others play on
            // roomEvents, which the caller has already placed.
            if (s.roomEvent == 5 || s.roomEvent == RoomPuzzle.Rattle)
            {
                RoomPuzzle p = match.world.puzzle;
                // With no puzzle, or with a click name not in the table, the generic switch click
                // plays instead.
                AudioClip settled = s.roomEvent == RoomPuzzle.Rattle ? locked :
                    (p && clickClips != null && clickClips.TryGetValue(p.ClickSound, out AudioClip named)
                        ? named : click);
                lastRoomClip = settled ? settled.name : null;
                if (clicks)
                {
                    clicks.transform.position = s.human.position + Vector3.up;
                    clicks.PlayOneShot(settled, .9f);
                }
            }
            else
            {
                // Events 1 and 4 take the clatter, all others the relay clack. Event 2 plays at .6
                // volume.
                AudioClip c = s.roomEvent == 1
                    || s.roomEvent == 4 ? wrong : stepOk;
                lastRoomClip = c ? c.name : null;
                if (roomEvents)
                    roomEvents.PlayOneShot(c,
                        s.roomEvent == 2 ? .6f : 1);
            }
        }
    }
}
