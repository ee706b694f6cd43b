using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// Toggle. Freezes the teddy as a bear until toggled off; when standing up there is a
    /// short delay before it can act again.
    /// </summary>
    public static class TeddyPlayDead
    {
        public static void Toggle(ActorState actor, float time, GameSettings settings)
        {
            if (actor.dead) return;
            actor.playingDead = !actor.playingDead;
            actor.swapped = false;
            if (actor.playingDead)
            {
                actor.pose = TeddyPoseLibrary.Instance.RestingPose(actor.position);
                actor.sprinting = false;
            }
            else
            {
                actor.wakeAt = time + settings.playDeadExitDelay;
            }
        }
    }
}
