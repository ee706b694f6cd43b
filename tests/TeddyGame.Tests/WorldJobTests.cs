// Jobs that run while a match plays: sound, lights, animation and scene motion.
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TeddyGame.Tests
{
    /// <summary>
    /// Each test begins by loading scene index 0, so it does not depend on state left by another
    /// test; the later room checks reload with Game.RoomIndex.
    /// </summary>
    public class WorldJobTests
    {
        [Fact]
        public void Job32_Sound_SynthesizedLoopsMusicAndEffects()
        {
            Game.Load(0);
            var audio = Object.FindFirstObjectByType<GameAudio>();
            var music = audio.GetComponent<AudioSource>();
            var loop = Object.FindFirstObjectByType<SynthLoop>();
            // Two frames pass before the first checks, so the loops have had an update to start; a
            // clip with zero samples would count as silent.
            Game.Frames(2);
            Assert.True(audio.room.isPlaying && audio.room.clip.samples > 0 && audio.distant.isPlaying, "no room tone");
            Assert.True(loop.Source.isPlaying && loop.Source.clip.samples > 0, "the machine's SynthLoop is silent");
            Assert.Same(audio.introMusic, music.clip);

            Game.Play("HUMAN (SOLO)");
            Game.Seconds(2);
            // After two seconds of solo play the same AudioSource is expected to hold the
            // background track instead of the intro clip.
            Assert.Same(audio.backgroundMusic, music.clip);
            Assert.False(audio.machine.isPlaying || audio.buzz.isPlaying);
            Game.Press(KeyCode.F3);
            Game.Click("Activate generator");
            // Pressing F3 is a precondition for the "Activate generator" click, which should start
            // both the one-shot start-up clip and the buzz loop.
            Assert.True(audio.machine.isPlaying && audio.machine.clip == audio.generatorStart && audio.buzz.isPlaying, "the generator is silent");
            // The start-up plays its length and stops; the ambient loops play on.
            Game.Seconds(3);
            Assert.True(!audio.machine.isPlaying && audio.buzz.isPlaying && audio.room.isPlaying && audio.distant.isPlaying);

            // A room event plays its clip: the locked exit rattles.
            Game.Load(Game.RoomIndex("Frame Test"));
            Game.Play("HUMAN (SOLO)");
            // The reference from before the reload is fetched again, so the counters read below
            // belong to the newly loaded room's GameAudio.
            audio = Object.FindFirstObjectByType<GameAudio>();
            // The hold lasts 0.3 s past the configured exit time, so the locked-exit event has
            // fired by the time the counters are read.
            Game.Use(Game.Match.world.roomExit, Game.Match.settings.exitSeconds + .3f);
            Assert.Equal(1, audio.roomEventsPlayed);
            Assert.Equal("Locked door rattle", audio.lastRoomClip);
        }

        [Fact]
        public void Job33_Lights_PowerOnWithTheGeneratorAndDipOnARoomEvent()
        {
            Game.Load(0);
            var lamps = Object.FindObjectsByType<FactoryLamp>(FindObjectsSortMode.None);
            var world = Game.Match.world;
            Game.Frames(2);
            Assert.All(lamps, l => Assert.False(l.lamp.enabled));
            Assert.Equal(Color.red, world.generatorLight.color);
            // Integer division sets how many lamps must be faulty: with 10 lamps, 10 / 3 gives 3,
            // so exactly 3 carry a fault other than None.
            Assert.Equal(lamps.Length / 3, Array.FindAll(lamps, l => l.fault != FactoryLamp.Fault.None).Length);

            Game.Play("HUMAN (SOLO)");
            Game.Press(KeyCode.F3);
            Game.Click("Activate generator");
            Game.Seconds(3.2f);   // the stagger and flicker of power-on
            var lighting = world.GetComponent<FactoryLighting>();
            Assert.Equal(lighting.generatorOn, world.generatorLight.color);
            // Lamps with a fault other than None or Dead are not checked, because their state
            // after power-on is not fixed.
            foreach (var l in lamps)
                if (l.fault == FactoryLamp.Fault.None) Assert.True(l.lamp.enabled && l.lamp.intensity > 2.9f, "a sound lamp stayed dark");
                else if (l.fault == FactoryLamp.Fault.Dead) Assert.False(l.lamp.enabled);

            // In a room the lamps are on from the start; a wrong station dips them.
            Game.Load(Game.RoomIndex("Sewing"));
            Game.Play("HUMAN (SOLO)");
            var lamp = Array.Find(Object.FindObjectsByType<FactoryLamp>(FindObjectsSortMode.None), l => l.fault == FactoryLamp.Fault.None);
            float full = lamp.lamp.intensity;
            Assert.True(full > 0);
            var puzzle = Game.Match.world.puzzle;
            // The chosen switch is never the first in the seeded order: if that order starts with
            // 0, switch 1 is used, otherwise switch 0.
            int wrong = SewingPuzzle.Order(Game.State.roomSeed)[0] == 0 ? 1 : 0;
            Game.Use(puzzle.switches[wrong], puzzle.Seconds(wrong) + .1f);
            Assert.Equal(1, Game.State.roomEvent);
            // The dip must fall below 30 percent of full, so with full at 3 the intensity must be
            // under 0.9.
            Assert.True(lamp.lamp.intensity < full * .3f, $"no dip: {lamp.lamp.intensity} of {full}");
            Game.Seconds(1.2f);
            // After 1.2 s the lamp must be back at its full value, compared to 2 decimal places.
            Assert.Equal(full, lamp.lamp.intensity, 2);
        }

        [Fact]
        public void Job34_AnimationAndSceneMotion()
        {
            Game.Load(0);
            var world = Game.Match.world;
            var poses = TeddyPoseLibrary.Instance;
            // Every prop bear needs a pose above 0, and its baked mesh must be the same object as
            // that pose's mesh in the library.
            Assert.All(world.PropBears, b => Assert.True(b.pose > 0 && b.baked.sharedMesh == poses.poses[b.pose].baked));
            var flywheel = Object.FindFirstObjectByType<MachineMotion>().motions[0].part;
            // As the Teddy, the AI's worker is seen walking.
            Game.Play("TEDDY VS AI");
            var rider = GameObject.Find("Belt teddy").transform;
            // The baselines are taken at spawn, so the half-second wait below can prove that each
            // part moved.
            Vector3 riding = rider.localPosition;
            Quaternion turned = flywheel.localRotation;
            var teddy = Game.Match.teddy.visual;
            Quaternion arm = teddy.joints[1].localRotation;
            var gait = Game.Match.human.humanBody.GetComponent<HumanAnimator>().animator;
            // The gait starts under 0.1 and must pass 0.5 within half a second, which shows the AI
            // worker went from standing to walking.
            Assert.True(gait.GetFloat("Gait") < .1f, "the worker walks while standing at the spawn");
            Game.Seconds(.5f);
            Assert.True(gait.GetFloat("Gait") > .5f, "the worker doesn't walk");
            Assert.True(teddy.Live && Quaternion.Angle(arm, teddy.joints[1].localRotation) > .1f, "the Teddy's idle doesn't move");
            Assert.True(Vector3.Distance(riding, rider.localPosition) > .1f, "the belt's bears don't ride");
            Assert.True(Quaternion.Angle(turned, flywheel.localRotation) > 1, "the flywheel doesn't turn");
            Game.Press(KeyCode.Tab);   // back to the Human for the doors

            // Opened doors swing their leaves; a searched crate's lid comes off.
            Game.Use(world.doors, Game.Match.settings.doorSeconds + .3f);
            Game.Seconds(1);
            var swing = world.doors.GetComponent<SwingDoors>();
            // The left hinge must turn by the size of openAngle, within 1 degree, so an openAngle
            // of -90 means a 90-degree turn from identity.
            Assert.Equal(Mathf.Abs(swing.openAngle), Quaternion.Angle(Quaternion.identity, swing.leftHinge.localRotation), 1);
            var crate = world.crates[0];
            Vector3 lid = crate.lid.localPosition;
            Game.Use(crate, Game.Match.settings.searchSeconds + .3f);
            // The search lasts 0.3 s past searchSeconds, and the lid must move more than 0.3 units
            // from its first local position.
            Assert.True(Vector3.Distance(lid, crate.lid.localPosition) > .3f, "the lid stayed on");
        }
    }
}
