using UnityEngine;

namespace TeddyGame
{
    public sealed class ShippingPuzzleView : MonoBehaviour
    {
        public GameObject[] parcels;
        public GameObject[] loaded;
        [Tooltip("Three label number texts and three colour stripes per parcel, parcel-major.")]
        public TextMesh[] labelNumbers;
        public Renderer[] labelStripes;
        public TextMesh[] boardLines;
        public Renderer[] boardSwatches;
        public Renderer[] strikes;
        public TextMesh tally;
        public Renderer dockLamp;
        public Material lampAmber;
        public Material lampGreen;
        public Material lampRed;
        public Material[] groupColours;
        public Material[] chipColours;
        public Material[] heldColours;

        [Tooltip("The parcel shown in the Human's hands: one in front of the camera, one at the worker's chest.")]
        public Transform carriedFirstPerson;
        [Tooltip("The parcel shown in the Human's hands: one in front of the camera, one at the worker's chest.")]
        public Transform carriedThirdPerson;
        public TextMesh carriedLabelFirst;
        public TextMesh carriedLabelThird;
        public Renderer carriedStripeFirst;
        public Renderer carriedStripeThird;

        static readonly string[] Tallies = { "LOADED 0/3", "LOADED 1/3", "LOADED 2/3", "LOADED 3/3" };
        // A small clip tucked at the edge of the Human's own view, toward her right within comfortable
        // reach — reads as "held" without crossing the reticle or the tabletop she stands next to, and
        // stays below mid-screen so it never competes with story or puzzle text above it.
        public static readonly Vector3 FirstPersonPosition = new Vector3(0.27f, -0.38f, 0.72f);

        int serial;
        int lampEvent;
        float lampUntil;
        SessionManager session;

        void Start()
        {
            Transform view = FindFirstObjectByType<PlayerView>().cameraView.transform;
            carriedFirstPerson.SetParent(view, false);
            carriedFirstPerson.localPosition = FirstPersonPosition;
            carriedFirstPerson.localRotation = Quaternion.Euler(-35, 0, 0);
            carriedFirstPerson.localScale = Vector3.one * 0.6f;
            // Parented under her body so it rides along in her hand as she moves, instead of lingering
            // wherever the parcel object last was when she picked it up.
            carriedThirdPerson.SetParent(MatchManager.Instance.human.transform, false);
            carriedThirdPerson.localPosition = new Vector3(0, 1.05f, 0.38f);
            carriedThirdPerson.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// The first LateUpdate redraws everything unless the snapshot already holds these exact
        /// values.
        /// </summary>
        int shownSeed = -1;
        int shownBits = -1;
        int shownCarry = -2;
        int round = -1;

        public void LateUpdate()
        {
            MatchSnapshot s = MatchManager.Instance.State;
            if (!session) session = FindFirstObjectByType<SessionManager>();
            // A new round adopts the current event serial without lighting the lamp, so an event
            // from the previous round never flashes into this one.
            if (round != s.round) { round = s.round; serial = s.roomEventSerial; lampUntil = 0; }
            if (serial != s.roomEventSerial)
            {
                serial = s.roomEventSerial;
                // Only events 1 and 2 light the lamp, for one second of match time. Other events
                // advance the serial but leave the lamp as it is.
                if (s.roomEvent == 1 || s.roomEvent == 2) { lampEvent = s.roomEvent; lampUntil = s.time + 1f; }
            }
            // Event 2 shows green and event 1 red; otherwise the lamp rests on amber.
            Material lamp = s.time < lampUntil ? (lampEvent == 2 ? lampGreen : lampRed) : lampAmber;
            if (dockLamp.sharedMaterial != lamp) dockLamp.sharedMaterial = lamp;

            if (shownSeed != s.roomSeed)
            {
                shownSeed = s.roomSeed;
                int[] manifest = ShippingPuzzle.ManifestFor(s.roomSeed);
                // The manifest must have at least as many entries as there are board lines.
                for (int line = 0; line < boardLines.Length; line++)
                {
                    boardLines[line].text = ShippingPuzzle.Name(manifest[line]);
                    boardSwatches[line].sharedMaterial = chipColours[ShippingPuzzle.Group(manifest[line])];
                }
                // Forces the parcel and strike pass below to redraw against the new manifest.
                shownBits = -1;
            }
            if (shownBits != s.roomBits || shownCarry != s.roomStep)
            {
                shownBits = s.roomBits; shownCarry = s.roomStep;
                int[] manifest = ShippingPuzzle.ManifestFor(s.roomSeed);
                int carried = ShippingPuzzle.Carried(s);
                for (int i = 0; i < parcels.Length; i++)
                    parcels[i].SetActive(!ShippingPuzzle.Delivered(s, i) && i != carried);
                for (int line = 0; line < strikes.Length; line++)
                    strikes[line].enabled = ShippingPuzzle.Delivered(s, manifest[line]);
                int count = 0;
                for (int line = 0; line < manifest.Length; line++)
                    if (ShippingPuzzle.Delivered(s, manifest[line])) loaded[count++].SetActive(true);
                for (int i = count; i < loaded.Length; i++) loaded[i].SetActive(false);
                // Loaded(s) must stay within 0..3 to index Tallies.
                tally.text = Tallies[ShippingPuzzle.Loaded(s)];
                if (carried >= 0)
                {
                    // Numbers and stripes only ever arrive as a pair.
                    string label = ShippingPuzzle.Labels[carried].ToString("00");
                    carriedLabelFirst.text = carriedLabelThird.text = label;
                    carriedStripeFirst.sharedMaterial = heldColours[ShippingPuzzle.Group(carried)];
                    carriedStripeThird.sharedMaterial = groupColours[ShippingPuzzle.Group(carried)];
                }
            }
            // Held only while her hands are busy (the worker is alive and carries something) and only
            // in the layer matching whose camera this is.
            bool holding = s.roomStep > 0 && !s.human.dead;
            // With no SessionManager found, "me" is false and only the third-person parcel shows.
            bool me = session && session.localRole == Role.Human;
            if (carriedFirstPerson.gameObject.activeSelf != (holding && me)) carriedFirstPerson.gameObject.SetActive(holding && me);
            if (carriedThirdPerson.gameObject.activeSelf != (holding && !me)) carriedThirdPerson.gameObject.SetActive(holding && !me);
        }
    }
}
