using UnityEngine;

namespace TeddyGame
{
    /// <summary>
    /// Places the camera, torch and hit effects each LateUpdate from the current snapshot and the
    /// local input's look.
    /// </summary>
    public sealed class PlayerView : MonoBehaviour
    {
        public MatchManager match;
        public SessionManager session;
        public LocalPlayerInput input;
        public Camera cameraView;
        public Light flashlight, focusLight;

        [Tooltip("How far behind the Human's eyes the flashlight sits. Larger = softer glare on nearby objects, dimmer far away.")]
        public float flashlightPullback = 0.8f;

        [Tooltip("Surfaces at least this far away get the flashlight's full intensity; anything closer dims it, so close-ups aren't blown out.")]
        public float flashlightFullDistance = 6f;

        [Tooltip("The dimmest the flashlight gets when pressed right up against something (fraction of full).")]
        [Range(0f, 1f)] public float flashlightMinimum = 0.03f;

        [Tooltip("Bear parented to the camera, shown briefly when the Human loses a life.")]
        public TeddyVisual jumpscare;
        public float hitUntil, shotUntil, jumpscareUntil;

        /// <summary>
        /// 17 directions, built once.
        /// </summary>
        static readonly Vector3[] BeamRays = Beam();

        // Central ray plus two rings of 8, used to find how close the lit surfaces are.
        static Vector3[] Beam()
        {
            var rays = new System.Collections.Generic.List<Vector3> { Vector3.forward };
            // Each ring sits 10 or 20 degrees off centre, with a ray every 45 degrees around it.
            foreach (var a in new[] { 10f, 20f })
                for (var i = 0; i < 8; i++)
                    rays.Add(Quaternion.AngleAxis(i * 45f, Vector3.forward) *
                             Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward);
            return rays.ToArray();
        }
        // The flashlight's full intensity as set up in the scene.
        public float FlashlightIntensity => flashlightIntensity > 0f ? flashlightIntensity : flashlight.intensity;

        float flashlightIntensity, flashlightLevel = 1f;

        // The source is pulled back behind the eyes so the close-range return of light
        // doesn't blow out nearby objects; distant surfaces take most of the intensity
        // back the further they are.
        public float FlashlightLevel(Vector3 eye, Quaternion look)
        {
            // Each raycast is capped at the nearest hit so far, so reach ends as the closest
            // surface any ray found, or the full distance if none.
            var reach = flashlightFullDistance;
            foreach (var ray in BeamRays)
                if (Physics.Raycast(eye, look * ray, out var hit, reach,
                                    FactoryWorld.SolidMask | 1 << FactoryWorld.BearLayer, QueryTriggerInteraction.Ignore))
                    reach = hit.distance;
            // With the defaults, a wall 1 m away gives ((1 + 0.8) / (6 + 0.8))^2 ≈ 0.07 and
            // nothing within 6 m gives 1; flashlightMinimum is the floor.
            return Mathf.Max(flashlightMinimum,
                Mathf.Pow((reach + flashlightPullback) / (flashlightFullDistance + flashlightPullback), 2f));
        }

        int shot, hit, lives, round;

        void Start()
        {
            lives = match.State.humanLives;
            jumpscare.gameObject.SetActive(false);
            // Must precede the first LateUpdate, which is what writes the intensity.
            flashlightIntensity = flashlight.intensity;
        }

        void LateUpdate()
        {
            var state = match.State;
            match.world.SyncBears(state);
            // On a new round the counters are resynced and effects cut, so counts carried in the
            // new snapshot don't fire effects.
            if (round != state.round)
            {
                shot = state.shotSerial;
                hit = state.hitSerial;
                lives = state.humanLives;
                round = state.round;
                hitUntil = shotUntil = jumpscareUntil = 0f;
            }
            // Serials are compared for change, not counted, so several events between frames show
            // as one effect.
            if (shot != state.shotSerial) { shot = state.shotSerial; shotUntil = Time.time + 0.14f; }
            if (hit != state.hitSerial) { hit = state.hitSerial; hitUntil = Time.time + 1.8f; }
            // Only a drop in lives scares; lives refilled on a new round are taken up above.
            if (lives > state.humanLives) jumpscareUntil = Time.time + 0.55f;
            lives = state.humanLives;

            var humanRole = session.localRole == Role.Human;
            match.human.Present(state.human, humanRole);
            if (match.TeddyEnabled) match.teddy.Present(state.teddy, !humanRole);
            var look = Quaternion.Euler(input.pitch, input.yaw, 0f);
            var position = (humanRole ? state.human.position : state.teddy.position) +
                           Vector3.up * (humanRole ? 1.6f : 0.65f);
            var cameraPosition = position;
            if (!humanRole)
            {
                var direction = -(look * Vector3.forward);
                var distance = match.settings.teddyCameraDistance;
                // The camera stops 5 cm short of any wall behind the teddy, and never closer than
                // 10 cm to the eye point.
                if (Physics.SphereCast(position, 0.16f, direction, out var wall, distance, FactoryWorld.SolidMask))
                    distance = Mathf.Max(0.1f, wall.distance - 0.05f);
                cameraPosition += direction * distance;
            }
            // The camera shakes while the jumpscare shows.
            if (humanRole && Time.time < jumpscareUntil)
                cameraPosition += Random.insideUnitSphere * 0.055f;
            cameraView.transform.SetPositionAndRotation(cameraPosition, look);

            // It's a thing the camera is carrying - so a player dying on another screen
            // doesn't put a bear in front of this one.
            var scaring = humanRole && Time.time < jumpscareUntil;
            jumpscare.gameObject.SetActive(scaring);
            if (scaring)
            {
                // t runs 0 to 1 over the 0.55 s, bringing the bear from 0.95 m to 0.44 m in front
                // of the camera.
                var t = 1f - (jumpscareUntil - Time.time) / 0.55f;
                jumpscare.transform.localPosition = new Vector3(0f, -0.52f, Mathf.Lerp(0.95f, 0.44f, t));
                jumpscare.transform.localRotation = Quaternion.Euler(-12f, 180f, Mathf.Sin(t * 35f) * 9f);
            }

            var actor = state.human;
            // The torch rides the Human's own view when playing the Human, else the
            // Human's replicated look.
            var torch = humanRole ? look : Quaternion.Euler(actor.pitch, actor.yaw, 0f);
            flashlight.transform.SetPositionAndRotation(
                actor.position + Vector3.up * 1.55f + torch * new Vector3(0.12f, -0.05f, -flashlightPullback), torch);
            focusLight.transform.SetPositionAndRotation(actor.position + Vector3.up * 1.6f, torch);
            flashlight.enabled = actor.flashlight && !actor.dead;
            // Measured from the Human's eyes, not from the pulled-back light.
            var level = FlashlightLevel(actor.position + Vector3.up * 1.6f, torch);
            // Drop at once towards a wall but ease back up away from one.
            flashlightLevel = level < flashlightLevel
                ? level
                : Mathf.MoveTowards(flashlightLevel, level, Time.deltaTime * 3f);
            // Rising back from 0.07 to full at 3 per second takes about 0.3 s.
            flashlight.intensity = flashlightIntensity * flashlightLevel;
            focusLight.enabled = Time.time < shotUntil;
        }
    }
}
