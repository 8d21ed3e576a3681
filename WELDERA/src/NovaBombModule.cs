/*
 * Turns a part into a droppable bomb for Kerbal Space Program, with Alt-key hotkeys, right-click
 * events and action-group actions for dropping and detonating. Dropping decouples the part and
 * switches its colliders off for two seconds. After that, an impact (OnCollisionEnter) or a
 * forward raycast (FixedUpdate) calls Detonate, and so does the part's own death. Detonate logs
 * the blast in a static list shared by every bomb, so blasts within 0.3 s add their power when
 * loaded parts and buildings are tested for destruction. Effects and camera shake run as
 * coroutines on HighLogic.fetch.
 */
using System.Collections.Generic;
using UnityEngine;
using KSP.UI.Screens;
using System.Collections;
using System;

namespace WELDERA
{
    public class NovaBombModule : PartModule
    {
        // Global static lock tracker across instances to ensure only one part in the vessel processes the input per frame
        static int lastDropFrame = -1;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Blast Radius (m)")]
        public float explosionradius = 400f;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Bomb Weight (lbs)")]
        public float lbsvalue = 2500f;

        // Toggle: "Impact" or "Proximity"
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Detonation Mode")]
        [UI_ChooseOption(options = new string[] { "Impact", "Proximity" })]
        public string triggerMode = "Impact";

        // Proximity Distance parameter (default 15m)
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Proximity Distance")]
        [UI_FloatRange(minValue = 5f, maxValue = 50f, stepIncrement = 5f)]
        public float proximityDistance = 15f;

        /// <summary>
        /// Set once by DropBomb and never cleared; it makes dropping happen only once and gates
        /// both automatic triggers.
        /// </summary>
        private bool isDropped = false;
        private bool isDetonated = false;
        private bool collidersActive = true; // Safety check for spawn collision

        // Used to track active explosion wavefronts for geometric overlap
        private struct ExplosionData
        {
            public Vector3 position;
            public float radius;
            public float effectivePower;
            public float time;
        }
        /// <summary>
        /// Static, so it is shared by every bomb in the game; this is what lets blasts close in
        /// time add together in GetCombinedBlastPowerAtPosition.
        /// </summary>
        private static List<ExplosionData> activeExplosions = new List<ExplosionData>();

        public override void OnStart(StartState state)
        {
            base.OnStart(state);

            // Subscribe globally to catch when this part is destroyed by external forces (SD crushing, collisions, breakage)
            GameEvents.onPartWillDie.Add(OnPartWillDieHandler);

            // Aggressively disable ALL default muzzle explosions, sounds, and particles on the part in editor and active flight
            foreach (Component component in part.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;

                Type ct = component.GetType();

                // Components are matched by type name and handled through reflection, so any
                // member that is not found is skipped.
                if (ct.Name == "AudioSource")
                {
                    var playOnAwakeProp = ct.GetProperty("playOnAwake");
                    if (playOnAwakeProp != null) playOnAwakeProp.SetValue(component, false, null);
                    var stopMethod = ct.GetMethod("Stop", Type.EmptyTypes);
                    if (stopMethod != null) stopMethod.Invoke(component, null);
                }
                else if (ct.Name == "ParticleSystem")
                {
                    var mainProp = ct.GetProperty("main");
                    if (mainProp != null)
                    {
                        object mainModule = mainProp.GetValue(component, null);
                        if (mainModule != null)
                        {
                            var playOnAwakeProp = mainModule.GetType().GetProperty("playOnAwake");
                            if (playOnAwakeProp != null)
                                playOnAwakeProp.SetValue(mainModule, false, null);
                        }
                    }
                    var stopMethod = ct.GetMethod("Stop", new Type[] { typeof(bool) });
                    if (stopMethod != null) stopMethod.Invoke(component, new object[] { true });
                    var clearMethod = ct.GetMethod("Clear", new Type[] { typeof(bool) });
                    if (clearMethod != null) clearMethod.Invoke(component, new object[] { true });
                }
            }

            // The hotkey hint is shown only when the part starts in flight on the vessel being
            // flown.
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && part.vessel == FlightGlobals.ActiveVessel)
            {
                ScreenMessages.PostScreenMessage(
                    "<color=#FF9900><b>AERO ORDNANCE Controls:</b> Alt + 1 = Drop 1 Bomb | Alt + 2 = Drop ALL Bombs</color>",
                    6.0f,
                    ScreenMessageStyle.UPPER_CENTER);
            }
        }

        void OnDestroy()
        {
            GameEvents.onPartWillDie.Remove(OnPartWillDieHandler);
        }

        private void OnPartWillDieHandler(Part p)
        {
            // The event is global, so every bomb receives every part's death, and the p == part
            // test filters it to this part.
            if (p == part && !isDetonated && HighLogic.LoadedSceneIsFlight && FlightGlobals.ready)
            {
                Detonate();
            }
        }

        private void Update()
        {
            // Hotkeys act only on the vessel being flown; bombs on other vessels ignore them.
            if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready || part.vessel != FlightGlobals.ActiveVessel)
                return;

            // Ensure input is processed only once per frame across all instances
            if (lastDropFrame == Time.frameCount)
                return;

            // Instantaneous hardware state check for Alt keys
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

            if (altHeld)
            {
                // 1. Drop single bomb on Alt + 1 press
                if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
                {
                    // Every bomb on the vessel sees the same key press, but only the first
                    // undropped one in part order acts, and it then claims the frame.
                    if (GetFirstUndroppedBomb() == this)
                    {
                        lastDropFrame = Time.frameCount;
                        DropBomb();
                        ScreenMessages.PostScreenMessage(
                            "<color=#FF9900>Single Bomb Dropped!</color>",
                            2.0f,
                            ScreenMessageStyle.UPPER_CENTER);
                    }
                }
            }

            if (altHeld)
            {
                // 2. Drop all bombs on Alt + 2 press
                if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))
                {
                    if (GetFirstUndroppedBomb() == this)
                    {
                        lastDropFrame = Time.frameCount;
                        // The list is taken before any drop starts, so the count in the message is
                        // the number released on this press.
                        List<NovaBombModule> allUndropped = GetAllUndroppedBombs();
                        int count = allUndropped.Count;
                        foreach (NovaBombModule module in allUndropped)
                        {
                            module.DropBomb();
                        }

                        ScreenMessages.PostScreenMessage(
                            $"<color=#FF9900>ALL BOMBS RELEASED! ({count} dropped)</color>",
                            3.0f,
                            ScreenMessageStyle.UPPER_CENTER);
                    }
                }
            }
        }

        private NovaBombModule GetFirstUndroppedBomb()
        {
            if (part.vessel == null) return null;
            foreach (Part p in part.vessel.parts)
            {
                if (p == null) continue;
                NovaBombModule module = p.GetComponent<NovaBombModule>();
                // Returns the first match in vessel.parts order, so Alt+1 releases bombs in that
                // order, one per press.
                if (module != null && !module.isDropped)
                    return module;
            }
            return null;
        }

        private List<NovaBombModule> GetAllUndroppedBombs()
        {
            List<NovaBombModule> list = new List<NovaBombModule>();
            if (part.vessel == null) return list;
            foreach (Part p in part.vessel.parts)
            {
                if (p == null) continue;
                NovaBombModule module = p.GetComponent<NovaBombModule>();
                if (module != null && !module.isDropped)
                    list.Add(module);
            }
            return list;
        }

        private void FixedUpdate()
        {
            if (!isDropped || isDetonated || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready)
                return;

            // Proximity / Sensor Trigger Mode, armed once the colliders are back after the drop so
            // the ray cannot meet the carrier or a sibling bomb right after release
            if (triggerMode == "Proximity" && collidersActive)
            {
                // Above 1 m/s (squared speed over 1), the ray follows the velocity; slower than
                // that, it points along the part's down axis.
                Vector3 motionDirection = (part.rb != null && part.rb.velocity.sqrMagnitude > 1.0f)
                    ? part.rb.velocity.normalized
                    : -transform.up;

                RaycastHit hitInfo;
                if (Physics.Raycast(transform.position, motionDirection, out hitInfo, proximityDistance))
                {
                    // Hits on this part's own child transforms are ignored, so the bomb cannot set
                    // itself off.
                    if (hitInfo.transform != null && !hitInfo.transform.IsChildOf(transform))
                    {
                        Detonate();
                    }
                }
            }
        }

        // --- KSP RIGHT-CLICK ACTION MENUS ---

        [KSPEvent(guiActive = true, guiName = "Drop Bomb", category = "Payload")]
        public void DropBombEvent()
        {
            DropBomb();
        }

        [KSPEvent(guiActive = true, guiName = "Detonate Bomb", category = "Payload")]
        public void DetonateBombEvent()
        {
            Detonate();
        }

        [KSPAction("Drop Bomb")]
        public void DropBombAction(KSPActionParam param)
        {
            DropBomb();
        }

        [KSPAction("Detonate Bomb")]
        public void DetonateBombAction(KSPActionParam param)
        {
            Detonate();
        }

        // --- DROP, DECOUPLE & COLLIDER SAFETY ---

        public void DropBomb()
        {
            // Repeated calls from the hotkey, the menu or an action group have no effect after the
            // first.
            if (isDropped) return;
            isDropped = true;

            if (part.parent != null)
            {
                // Decoupling is done only when the part has a parent; a bomb with no parent is
                // marked as dropped where it is.
                part.decouple(0f);
            }

            // Temporarily disable colliders so the physical part does not detonate immediately on spawn if it starts intersecting terrain
            StartCoroutine(DisableCollidersTemporarily(2.0f));
        }

        private IEnumerator DisableCollidersTemporarily(float delay)
        {
            // While this is false, the proximity ray and impact detonation are both held off.
            collidersActive = false;
            Collider[] colliders = part.GetComponentsInChildren<Collider>();
            foreach (Collider c in colliders)
            {
                if (c != null) c.enabled = false;
            }

            // The same collider array is used again after the wait, so colliders added during the
            // delay stay as they are.
            yield return new WaitForSeconds(delay);

            foreach (Collider c in colliders)
            {
                if (c != null) c.enabled = true;
            }
            collidersActive = true;
        }

        /// <summary>
        /// The collider delay already blocks collisions; the collidersActive flag also gates the
        /// check in code.
        /// </summary>
        void OnCollisionEnter(Collision collision)
        {
            // Trigger instantly on physical hit if in Impact Mode AND safety collider delay has passed
            if (isDropped && !isDetonated && collidersActive && FlightGlobals.ready && triggerMode == "Impact")
            {
                Detonate();
            }
        }

        // --- GLOBAL OVERLAP BLAST EFFECTS ---

        public void Detonate()
        {
            if (isDetonated || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return;
            // The flag is set before any other work, so a later call, including one from the
            // part-death handler when part.explode runs below, returns at once.
            isDetonated = true;

            Vector3 bombPos = transform.position;

            // Register new explosion wavefront for overlap tracking
            activeExplosions.Add(new ExplosionData
            {
                position = bombPos,
                radius = explosionradius,
                effectivePower = lbsvalue,
                time = Time.time
            });

            // Clear expired explosions older than 0.3s
            activeExplosions.RemoveAll(e => (Time.time - e.time > 0.3f));

            // Scale explosion FX scale dynamically by bomb weight (capped to keep effects purely local)
            float fxScale = Mathf.Clamp(Mathf.Sqrt(lbsvalue) * 1.2f, 15f, 180f);

            // Trigger screen shake and layered volumetric explosions on primary controller
            if (HighLogic.fetch != null)
            {
                // The coroutines run on HighLogic.fetch because this part is destroyed at the end
                // of Detonate, and Unity stops coroutines owned by a destroyed object.
                HighLogic.fetch.StartCoroutine(TriggerCameraShake(bombPos, lbsvalue));

                HighLogic.fetch.StartCoroutine(
                    SpawnLayeredExplosions(bombPos, fxScale, lbsvalue)
                );
            }

            // Collect parts to destroy across all vessels (to avoid modifying part lists while iterating them)
            List<Part> partsToDestroy = new List<Part>();
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v == null || !v.loaded) continue;
                // Parts are only collected while the loops run; exploding them here would change
                // the lists being looped over.
                foreach (Part vPart in v.parts)
                {
                    if (vPart == null || vPart == part) continue;

                    // Sums all blasts in the last 0.3 s, this one included. Example: a 2500 lb
                    // bomb with a 400 m radius, 100 m from the part, gives 2500 × (1 − 100/400) =
                    // 1875.
                    float combinedPower = GetCombinedBlastPowerAtPosition(vPart.transform.position);
                    // Example: a part with a crashTolerance of 9 needs a power of 225, so it is
                    // destroyed by the 1875 above.
                    float partDestructionThreshold = vPart.crashTolerance * 25.0f;

                    if (combinedPower >= partDestructionThreshold)
                    {
                        partsToDestroy.Add(vPart);
                    }
                }
            }

            // Safely destroy collected parts
            foreach (Part p in partsToDestroy)
            {
                if (p != null)
                {
                    p.explode();
                }
            }

            // Collect and demolish ground structures
            DestructibleBuilding[] buildings = UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>();
            foreach (DestructibleBuilding db in buildings)
            {
                if (db == null) continue;
                // With one 2500 lb, 400 m bomb, a power of 1500 needs a falloff of 0.6, so
                // buildings within 160 m are demolished.
                if (GetCombinedBlastPowerAtPosition(db.transform.position) >= 1500f)
                {
                    db.Demolish();
                }
            }

            // Destroy bomb part last
            if (part != null)
            {
                // Done last so that the bomb's own position and fields have been used before the
                // part is gone.
                part.explode();
            }
        }

        /// <summary>
        /// Each blast adds its power times (1 − distance/radius); a target on the edge of a blast's
        /// radius gets 0 from it, and one beyond it gets nothing.
        /// </summary>
        private float GetCombinedBlastPowerAtPosition(Vector3 targetPos)
        {
            float total = 0f;
            foreach (ExplosionData ex in activeExplosions)
            {
                float dist = Vector3.Distance(targetPos, ex.position);
                if (dist <= ex.radius)
                {
                    // Linear falloff multiplier
                    float falloffMultiplier = Mathf.Clamp01(1f - (dist / ex.radius));
                    total += ex.effectivePower * falloffMultiplier;
                }
            }
            return total;
        }

        private void SpawnSingleExplosion(Vector3 pos, float scale)
        {
            // Once the bomb part has been destroyed, part compares equal to null, so the effect is
            // attached to another vessel's root part.
            Part attachedPart = (part != null && part.gameObject != null) ? part : GetValidHostPart();
            if (attachedPart == null) return;
            FXMonger.Explode(attachedPart, pos, scale);
        }

        private Part GetValidHostPart()
        {
            // The active vessel is tried first, then the first loaded vessel that has a root part.
            if (FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.rootPart != null)
                return FlightGlobals.ActiveVessel.rootPart;

            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v != null && v.loaded && v.rootPart != null)
                    return v.rootPart;
            }
            return null;
        }

        /// <summary>
        /// Example for 2500 lb: the core flash at scale 60 (√2500 × 1.2), then 16 charges (2500/150
        /// rounded down), each scaled between 24 and 48.
        /// </summary>
        private IEnumerator SpawnLayeredExplosions(Vector3 epicenter, float baseFxScale, float weightLbs)
        {
            // Primary massive core flash
            SpawnSingleExplosion(epicenter, baseFxScale);

            // Secondary volumetric charges spraying outwards (capped at 34 big heavy charges)
            int secondaryCount = Mathf.Clamp((int)(weightLbs / 150f), 4, 34);

            // The count is at least 4 and reaches its cap of 34 from 5100 lb upward.
            for (int i = 0; i < secondaryCount; i++)
            {
                Vector3 offset = UnityEngine.Random.insideUnitSphere * (explosionradius * 0.45f);
                // The vertical offset is made positive and quartered, so charges spread out widely
                // but stay low over the epicenter; with a 400 m radius this is up to 180 m across
                // and 45 m up.
                offset.y = Mathf.Abs(offset.y) * 0.25f;

                float chargeScale = baseFxScale * UnityEngine.Random.Range(0.4f, 0.8f);
                SpawnSingleExplosion(epicenter + offset, chargeScale);

                // A short wait after every even index spreads the charges over several frames
                // instead of spawning them all at once.
                if (i % 2 == 0)
                {
                    yield return new WaitForSeconds(0.015f);
                }
            }
        }

        IEnumerator TriggerCameraShake(Vector3 explosionPos, float weightLbs)
        {
            Camera mainCam = Camera.main;
            if (mainCam == null) yield break;

            float dist = Vector3.Distance(mainCam.transform.position, explosionPos);
            // Example: with a 400 m radius the shake reaches out to 1400 m; a camera at 700 m gets
            // a falloff of 0.5.
            float shakeMaxDist = explosionradius * 3.5f;
            if (dist > shakeMaxDist) yield break;

            float falloff = 1f - (dist / shakeMaxDist);
            // At that falloff, a 2500 lb bomb gives an intensity of 1.25 × 0.5 = 0.625 and a
            // duration of 50 × 0.06 × 0.5 = 1.5 s.
            float intensity = Mathf.Clamp((weightLbs / 2000f) * falloff, 0.08f, 1.8f);
            float duration = Mathf.Clamp(Mathf.Sqrt(weightLbs) * 0.06f * falloff, 0.4f, 3.0f);

            float elapsed = 0f;
            Vector3 lastOffset = Vector3.zero;
            while (elapsed < duration)
            {
                yield return new WaitForEndOfFrame();
                if (mainCam == null) yield break;

                // The shake eases linearly from full intensity to zero over the duration.
                float currentShake = Mathf.Lerp(intensity, 0f, elapsed / duration);
                Vector3 shakeOffset = UnityEngine.Random.insideUnitSphere * currentShake;
                // Each offset replaces the last one, and the last is taken off at the end, so the
                // camera ends where it started.
                mainCam.transform.position += shakeOffset - lastOffset;
                lastOffset = shakeOffset;

                elapsed += Time.deltaTime;
            }
            // Removes the final offset, so the camera ends where it started.
            if (mainCam != null) mainCam.transform.position -= lastOffset;
        }
    }
}
