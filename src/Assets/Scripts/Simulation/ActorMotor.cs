using UnityEngine;

namespace TeddyGame
{
    /// <summary>The shared playable body. Human brings controller, aim and effects; Teddy brings his pose.</summary>
    public sealed class ActorMotor : MonoBehaviour
    {
        public Role role;
        public CharacterController controller;
        public TeddyVisual visual;
        public Transform humanBody;

        public void Teleport(Vector3 p)
        {
            // A CharacterController overrides direct position writes while enabled, so it is
            // switched off around the move.
            controller.enabled = false;
            transform.position = p;
            controller.enabled = true;
        }

        public void Simulate(ActorState actor, PlayerCommand command, float dt, GameSettings settings)
        {
            if (actor.dead) return;
            // Pitch stays within ±80 degrees so the aim never reaches straight up or down.
            actor.pitch = Mathf.Clamp(command.pitch, -80, 80);
            if (!actor.playingDead) actor.yaw = command.yaw;
            transform.rotation = Quaternion.Euler(0, actor.yaw, 0);
            // Movement, sprint and jump are ignored while playing dead or before wakeAt, but
            // gravity still applies.
            bool on = !actor.playingDead && actor.wakeAt <= MatchManager.Instance.State.time;
            var input = Quaternion.Euler(0, command.yaw, 0) * new Vector3(command.move.x, 0, command.move.y);
            //One unit of input is one unit of speed: the diagonal must not move faster than the
            //axes, so the vector's magnitude, not its components', caps the speed.
            input = Vector3.ClampMagnitude(input, 1);
            actor.sprinting = on && input.sqrMagnitude > .01f && command.sprint;
            float speed;
            if (role == Role.Human)
            {
                // Stamina can cancel the requested sprint.
                actor.sprinting = HumanStamina.Step(actor, actor.sprinting, dt, settings);
                speed = actor.sprinting ? settings.humanSprint : settings.humanWalk;
            }
            else speed = actor.sprinting ? settings.teddySprint : settings.teddyWalk;
            // A small downward speed keeps the controller pressed to the ground so isGrounded
            // stays true.
            if (controller.isGrounded && actor.verticalSpeed < 0) actor.verticalSpeed = -2;
            float hop = role == Role.Human ? settings.humanJumpHeight : settings.jumpHeight;
            if (on && command.jump && controller.isGrounded)
                actor.verticalSpeed = Mathf.Sqrt(2 * settings.gravity * hop);
            actor.verticalSpeed -= settings.gravity * dt;
            controller.Move(((on ? input * speed : Vector3.zero) + Vector3.up * actor.verticalSpeed) * dt);
            actor.position = transform.position;
            actor.grounded = controller.isGrounded;
        }

        public void Present(ActorState actor, bool local)
        {
            //The body only follows the simulated position when it has moved away from it.
            if (Vector3.Distance(transform.position, actor.position) > .001f) Teleport(actor.position);
            transform.rotation = Quaternion.Euler(0, actor.yaw, 0);
            if (visual)
            {
                visual.ApplyPose(TeddyVisual.PoseFor(actor));
                visual.gameObject.SetActive(true);
            }
            // The local player never sees their own human body.
            if (humanBody) humanBody.gameObject.SetActive(!local && !actor.dead);
        }
    }
}
