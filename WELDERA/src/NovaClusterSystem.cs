/*
 * Turns a part into a droppable cluster munition for Kerbal Space Program. Alt+1, Alt+2 or the
 * part-menu buttons release the casing, which then detonates on impact, on a proximity raycast, or
 * when the part dies. Release records the height above ground, decouples the part and switches its
 * colliders off for two seconds; collidersActive holds both detonation triggers back during that
 * time. Detonation starts a coroutine on the game's HighLogic object that sets off 16 bomblets in
 * a jittered ring, each spawning effects and exploding nearby parts or demolishing buildings, and
 * then explodes the casing. isDropped and isDetonated let drop and detonation each run at most
 * once per module.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WELDERA
{
    public class NovaClusterSystem : PartModule
    {
        /// <summary>
        /// Radius around each bomblet within which parts and buildings take damage; damage falls
        /// linearly to zero at this distance.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Bomblet Blast Radius (m)")]
        public float explosionradius = 60.0f;

        /// <summary>
        /// Used as bomblet power in ApplyBombletDamage, and also sets the effect size and the
        /// camera shake strength.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Bomblet Weight (lbs)")]
        public float lbsvalue = 350.0f;

        /// <summary>
        /// Multiplies the drop altitude to give the bomblet spread radius, e.g. 0.15 at 200 m gives
        /// 30 m.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Scatter Factor")]
        [UI_FloatRange(minValue = 0.05f, maxValue = 0.5f, stepIncrement = 0.05f)]
        public float scatterFactor = 0.15f;

        /// <summary>
        /// Compared by exact string in FixedUpdate and OnCollisionEnter, so any other value
        /// disables both automatic triggers.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Detonation Mode")]
        [UI_ChooseOption(options = new string[] { "Impact", "Proximity" })]
        public string triggerMode = "Impact";

        /// <summary>
        /// Length in metres of the proximity ray cast along the direction of travel.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Proximity Distance")]
        [UI_FloatRange(minValue = 5f, maxValue = 50f, stepIncrement = 5.0f)]
        public float proximityDistance = 15.0f;

        private bool isDropped = false;
        private bool isDetonated = false;
        /// <summary>
        /// False while DisableCollidersTemporarily has the colliders switched off; both detonation
        /// triggers require it to be true.
        /// </summary>
        private bool collidersActive = true;
        /// <summary>
        /// Keeps this 100 if Detonate runs without a prior DropBomb, since only DropBomb overwrites
        /// it.
        /// </summary>
        private float dropAltitude = 100f; // Captured altitude to dynamically drive explosion scaling!

        /// <summary>
        /// Static, so it is shared by every instance: once any module handles a hotkey in a frame,
        /// all others skip that frame.
        /// </summary>
        private static int lastDropFrame = -1;

        private const int BOMBLET_COUNT = 16;

        /* =========================================
         * INITIALIZATION & SAFE SFX NEUTRALIZATION
         * ========================================= */
        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            GameEvents.onPartWillDie.Add(OnPartWillDieHandler);

            // Dynamically scan and instantly kill all native start fireworks
            Component[] components = part.GetComponentsInChildren<Component>(true);
            foreach (Component comp in components)
            {
                if (comp == null) continue;
                Type t = comp.GetType();

                // Types are matched by name and driven through reflection; a missing property or
                // method is simply skipped.
                if (t.Name == "AudioSource")
                {
                    PropertyInfo playOnAwakeProp = t.GetProperty("playOnAwake");
                    if (playOnAwakeProp != null)
                        playOnAwakeProp.SetValue(comp, false, null);

                    MethodInfo stopMethod = t.GetMethod("Stop", Type.EmptyTypes);
                    if (stopMethod != null)
                        stopMethod.Invoke(comp, null);
                }
                else if (t.Name == "ParticleSystem")
                {
                    PropertyInfo mainProp = t.GetProperty("main");
                    if (mainProp != null)
                    {
                        object mainObj = mainProp.GetValue(comp, null);
                        if (mainObj != null)
                        {
                            PropertyInfo playOnAwakeProp = mainObj.GetType().GetProperty("playOnAwake");
                            if (playOnAwakeProp != null)
                                playOnAwakeProp.SetValue(mainObj, false, null);
                        }
                    }

                    // The bool overloads are called with true so child particle systems are
                    // stopped and cleared as well.
                    MethodInfo stopMethod = t.GetMethod("Stop", new Type[] { typeof(bool) });
                    if (stopMethod != null)
                        stopMethod.Invoke(comp, new object[] { true });

                    MethodInfo clearMethod = t.GetMethod("Clear", new Type[] { typeof(bool) });
                    if (clearMethod != null)
                        clearMethod.Invoke(comp, new object[] { true });
                }
            }

            // The key hint is shown only on the active vessel, the only one whose modules read the
            // hotkeys in Update.
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && part.vessel == FlightGlobals.ActiveVessel)
            {
                ScreenMessages.PostScreenMessage("<color=#FF9900><b>NOVA CLUSTER CONTROLS:</b> Alt + 1 = Release 1 | Alt + 2 = Release ALL</color>", 6.0f, ScreenMessageStyle.UPPER_CENTER);
            }
        }

        void OnDestroy()
        {
            // Unsubscribes the handler added in OnStart so the global event no longer calls back
            // into a destroyed module.
            GameEvents.onPartWillDie.Remove(OnPartWillDieHandler);
        }

        private void OnPartWillDieHandler(Part p)
        {
            // The event fires for every part in the game, so only this module's own part triggers
            // detonation, and only once.
            if (p == part && !isDetonated)
            {
                if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ready)
                {
                    Detonate();
                }
            }
        }

        /* =========================================
         * HOTKEYS WITH GLOBAL FRAME ESCAPE GUARD
         * ========================================= */
        private void Update()
        {
            // After DropBomb the casing is decoupled from the active vessel, so dropped modules
            // normally stop reading keys here.
            if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready || part.vessel != FlightGlobals.ActiveVessel)
                return;

            // Ensures only ONE cluster control module receives Update events per frame cycle
            if (lastDropFrame == Time.frameCount)
                return;

            bool modifierHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (modifierHeld)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
                {
                    // Only the first undropped module in vessel.parts order acts, so one key press
                    // releases exactly one cluster even when several are fitted. After it drops, a
                    // different module becomes the first.
                    if (GetFirstUndroppedCluster() == this)
                    {
                        lastDropFrame = Time.frameCount;
                        DropBomb();
                    }
                }
            }

            if (modifierHeld)
            {
                if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))
                {
                    if (GetFirstUndroppedCluster() == this)
                    {
                        lastDropFrame = Time.frameCount;
                        // The list is built before any DropBomb call, so decoupling during the
                        // loop does not affect which modules are released.
                        List<NovaClusterSystem> clusters = GetAllUndroppedClusters();
                        foreach (NovaClusterSystem module in clusters)
                        {
                            module.DropBomb();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when every cluster on the vessel is already dropped, so no module then
        /// matches `this` in Update.
        /// </summary>
        private NovaClusterSystem GetFirstUndroppedCluster()
        {
            if (part.vessel == null) return null;
            foreach (Part p in part.vessel.parts)
            {
                if (p == null) continue;
                NovaClusterSystem module = p.GetComponent<NovaClusterSystem>();
                if (module != null && !module.isDropped)
                {
                    return module;
                }
            }
            return null;
        }

        private List<NovaClusterSystem> GetAllUndroppedClusters()
        {
            List<NovaClusterSystem> list = new List<NovaClusterSystem>();
            if (part.vessel == null) return list;
            foreach (Part p in part.vessel.parts)
            {
                if (p == null) continue;
                NovaClusterSystem module = p.GetComponent<NovaClusterSystem>();
                if (module != null && !module.isDropped)
                {
                    list.Add(module);
                }
            }
            return list;
        }

        /* =========================================
         * FIXED UPDATE: PROXIMITY RAYCAST TRACKER
         * ========================================= */
        private void FixedUpdate()
        {
            if (!isDropped || isDetonated || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready)
                return;

            // Armed once the colliders are back after the drop, so the ray cannot meet the carrier
            // or a sibling cluster right after release.
            if (triggerMode == "Proximity" && collidersActive)
            {
                Vector3 descentVector;
                // A speed above 1 m/s gives a usable direction; otherwise the ray points down the
                // part's local axis.
                if (part.rb != null && part.rb.velocity.sqrMagnitude > 1.0f)
                {
                    descentVector = part.rb.velocity.normalized;
                }
                else
                {
                    descentVector = -part.transform.up;
                }

                RaycastHit hit;
                if (Physics.Raycast(part.transform.position, descentVector, out hit, proximityDistance))
                {
                    // Hits on the part's own hierarchy are ignored so the ray cannot trigger on
                    // the casing itself.
                    if (hit.transform != null && !hit.transform.IsChildOf(part.transform))
                    {
                        Detonate();
                    }
                }
            }
        }

        /* =========================================
         * DROP & DETONATION LOGIC ENGINE
         * ========================================= */
        [KSPEvent(guiActive = true, guiName = "Drop Cluster Bomb", category = "Payload")]
        public void DropBombEvent()
        {
            DropBomb();
        }

        [KSPEvent(guiActive = true, guiName = "Detonate Cluster", category = "Payload")]
        public void DetonateBombEvent()
        {
            Detonate();
        }

        public void DropBomb()
        {
            if (isDropped) return;
            isDropped = true;

            // CAPTURE DROP ALTITUDE (AGL preferred, falling back to ASL)
            double agl = part.vessel.heightFromTerrain;
            // A negative terrain height or one above sea-level altitude is treated as unusable,
            // and sea-level altitude is used instead.
            if (agl < 0 || agl > part.vessel.altitude)
            {
                agl = part.vessel.altitude;
            }
            // Sets a 15 m floor: a drop at 8 m AGL is recorded as 15 m, which at scatter 0.15
            // still clamps to the 15 m minimum radius.
            dropAltitude = Mathf.Max(15f, (float)agl);

            // DETACH THE CASE
            if (part.parent != null)
            {
                part.decouple(0.0f);
            }

            // TEMPORARILY IGNORE PARENT PHYSICS COLLISIONS TO PREVENT ROCKET-BODY FLIPPING
            StartCoroutine(DisableCollidersTemporarily(2.0f));

            ScreenMessages.PostScreenMessage(string.Format("<color=#FF9900>Cluster Released! (Drop Altitude: {0:F0}m)</color>", dropAltitude), 2.5f, ScreenMessageStyle.UPPER_CENTER);
        }

        private IEnumerator DisableCollidersTemporarily(float delay)
        {
            collidersActive = false;
            // The same array is re-enabled after the wait, so colliders added to the part during
            // the delay stay as they are.
            Collider[] colliders = part.GetComponentsInChildren<Collider>();
            foreach (Collider col in colliders)
            {
                if (col != null) col.enabled = false;
            }

            // Scaled game time, so time warp or pause changes how long the colliders stay off.
            yield return new WaitForSeconds(delay);

            foreach (Collider col in colliders)
            {
                if (col != null) col.enabled = true;
            }
            collidersActive = true;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Impact detonation needs the part released, not yet detonated, and past the
            // collider-off window.
            if (isDropped && !isDetonated && collidersActive && FlightGlobals.ready)
            {
                if (triggerMode == "Impact")
                {
                    Detonate();
                }
            }
        }

        public void Detonate()
        {
            if (isDetonated || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return;
            // Set before part.explode() so the onPartWillDie event raised by the explosion returns
            // early instead of detonating again.
            isDetonated = true;

            // Captured now because the part and its transform may be gone when the coroutine
            // resumes.
            Vector3 epicenter = part.transform.position;

            // Run explosion sequence via KSP's coroutine manager so it survives part deletion
            if (HighLogic.fetch != null)
            {
                HighLogic.fetch.StartCoroutine(ExecuteClusterDetonation(epicenter, dropAltitude));
            }

            // Explode host casing
            if (part != null)
            {
                part.explode();
            }
        }

        /* =========================================
         * STAGGERED AAR & GROUND BLAST VIRTUAL ENGINE
         * ========================================= */
        private IEnumerator ExecuteClusterDetonation(Vector3 epicenter, float releaseAltitude)
        {
            // SCALING METRIC: Spread radius scales directly with altitude & adjustable multiplier
            float scatterRadius = Mathf.Clamp(releaseAltitude * scatterFactor, 15f, 500f);

            // Visual/ground FX remain equitably bounded for high playability
            float fxScale = Mathf.Clamp(Mathf.Sqrt(lbsvalue) * 0.9f, 8f, 60f);

            Camera mainCam = Camera.main;
            // The shake plays only if the camera is within three spread radii of the epicentre,
            // e.g. 90 m for a 30 m spread.
            if (mainCam != null && Vector3.Distance(mainCam.transform.position, epicenter) <= (scatterRadius * 3f))
            {
                HighLogic.fetch.StartCoroutine(TriggerClusterCameraShake(epicenter, lbsvalue));
            }

            for (int i = 0; i < BOMBLET_COUNT; i++)
            {
                // Position ring spread
                float baseAngle = (360.0f / BOMBLET_COUNT) * i;
                float angleJitter = UnityEngine.Random.Range(-10.0f, 10.0f);
                float randomDist = UnityEngine.Random.Range(0.25f, 1.0f) * scatterRadius;

                Quaternion rot = Quaternion.Euler(0, baseAngle + angleJitter, 0);
                Vector3 offset = rot * Vector3.forward * randomDist;
                Vector3 detPos = epicenter + offset;

                // 1. VISUAL FLIGHT TRACKING VIA STABLE REFERENCE HOST
                Part hostPart = GetValidHostPart();
                if (hostPart != null)
                {
                    FXMonger.Explode(hostPart, detPos, fxScale);
                }

                // 2. DIRECT PHYSICS IMPACT PROCESSING
                ApplyBombletDamage(detPos, explosionradius, lbsvalue);

                // Pauses after bomblets 0, 2, 4 … 14, eight waits in all, so bomblets go off in
                // short bursts over several frames.
                if (i % 2 == 0)
                {
                    yield return new WaitForSeconds(0.012f);
                }
            }
        }

        private void ApplyBombletDamage(Vector3 pos, float radius, float power)
        {
            // 1. Damage and Destroy Vessels in Blast Radius, over copies of the lists since a part
            // that explodes leaves its vessel, and an emptied vessel leaves the list
            foreach (Vessel v in new List<Vessel>(FlightGlobals.Vessels))
            {
                if (v == null || !v.loaded)
                    continue;

                foreach (Part p in new List<Part>(v.parts))
                {
                    // The casing's own part is skipped so bomblets do not act on it.
                    if (p == null || p == part)
                        continue;

                    float d = Vector3.Distance(pos, p.transform.position);
                    if (d <= radius)
                    {
                        // Example: radius 60, power 350, distance 30 gives factor 0.5 and force
                        // 175; a part with crash tolerance 8 has threshold 160 and explodes.
                        float damageFactor = 1.0f - (d / radius);
                        float appliedForce = power * damageFactor;
                        float structuralThreshold = p.crashTolerance * 20f;

                        // Strong bomb shrapnel punches through crash tolerance
                        if (appliedForce >= structuralThreshold)
                        {
                            p.explode();
                        }
                    }
                }
            }

            // 2. Destruct Ground Structures (Buildings) via KSP's native Demolish mechanics
            DestructibleBuilding[] buildings = UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>();
            foreach (DestructibleBuilding b in buildings)
            {
                if (b == null)
                    continue;

                float d = Vector3.Distance(pos, b.transform.position);
                if (d <= radius)
                {
                    float damageFactor = 1.0f - (d / radius);
                    float appliedForce = power * damageFactor;

                    // Demolition needs power times falloff of at least 1000: power 2000 reaches
                    // half the radius, while power 1000 demolishes only at zero distance.
                    if (appliedForce >= 1000f)
                    {
                        b.Demolish();
                    }
                }
            }
        }

        private Part GetValidHostPart()
        {
            // Prefers the active vessel's root and falls back to the first loaded vessel; with
            // none, effects are skipped but damage still applies.
            if (FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.rootPart != null)
            {
                return FlightGlobals.ActiveVessel.rootPart;
            }

            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v != null && v.loaded && v.rootPart != null)
                {
                    return v.rootPart;
                }
            }
            return null;
        }

        private IEnumerator TriggerClusterCameraShake(Vector3 pos, float weightLbs)
        {
            Camera mainCam = Camera.main;
            if (mainCam == null) yield break;

            // Example: 350 lbs gives 350/3000 ≈ 0.117, within the 0.05 to 0.8 bounds.
            float intensity = Mathf.Clamp(weightLbs / 3000f, 0.05f, 0.8f);
            float duration = 1.2f;
            float elapsed = 0f;
            Vector3 lastOffset = Vector3.zero;

            while (elapsed < duration)
            {
                // Waiting for the end of the frame applies the offset after that frame's camera
                // updates.
                yield return new WaitForEndOfFrame();
                if (mainCam == null) yield break;

                // The shake fades linearly from full intensity to zero across the 1.2 s duration.
                float currentShake = Mathf.Lerp(intensity, 0f, elapsed / duration);
                // Each offset replaces the last one, and the last is taken off at the end, so the
                // camera ends where it started.
                Vector3 shakeOffset = UnityEngine.Random.insideUnitSphere * currentShake;
                mainCam.transform.position += shakeOffset - lastOffset;
                lastOffset = shakeOffset;
                elapsed += Time.deltaTime;
            }
            if (mainCam != null) mainCam.transform.position -= lastOffset;
        }
    }
}
