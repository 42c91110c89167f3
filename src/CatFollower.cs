/*
 * Spawns a cat companion with a rigidbody body and box collider, and runs it as a small state
 * machine (Follow, Held, Airborne) inside FixedUpdate. FixedUpdate only runs that machine on a
 * client that simulates locally: the authority, or any client that has heard no snapshot for
 * NetTimeout. Other clients ease the transform toward received snapshots. Update checks the holder
 * timeout and flips the rigidbody between kinematic and driven, in that order. It then broadcasts
 * snapshots at 15 Hz, handles the local player's grab input, draws the grab beam and animates the
 * model. The authority is the owner's client while the cat is free and the holder's client while
 * it is held. Spawn has to be used to create the cat, because it sets owner and runs Build before
 * any body, box or physics query is touched. Every physics query shares one hit buffer, filtered
 * through Nearest.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace CatCompanion
{
    /// <summary>
    /// The cat companion. Teleports behind its owner, autonomously trails them at a fixed
    /// distance, and idles into a sit after a few seconds.
    /// </summary>
    public class CatFollower : MonoBehaviour
    {
        /// <summary>
        /// Harmony field refs read these private fields directly on each call. The first two mark
        /// the local player as dead or disabled, which blocks grabbing and forces a release.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSetRef =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
        static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabledRef =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
        /// <summary>
        /// A positive input-disable timer on the local controller stops a new grab from starting.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerController, float> InputDisableTimerRef =
            AccessTools.FieldRefAccess<PlayerController, float>("InputDisableTimer");

        /// <summary>
        /// Also serves as the exponential smoothing rate in FollowNetwork and as the speed cap in
        /// SimulateHeld.
        /// </summary>
        const float Acceleration = 12f;          // m/s²
        /// <summary>
        /// Used as r in 1 - exp(-r*dt). At dt 0.02 the body turns about 15% of the remaining angle
        /// per tick.
        /// </summary>
        const float TurnSpeed = 8f;              // rad fraction per second
        /// <summary>
        /// About 0.067 s, which is 15 snapshots per second.
        /// </summary>
        const float SendInterval = 1f / 15f;     // seconds between network snapshots
        /// <summary>
        /// A remote cat falls back to its own simulation after this much silence, and the next
        /// snapshot snaps it into place.
        /// </summary>
        const float NetTimeout = 1f;             // silence before a remote cat is driven locally
        /// <summary>
        /// CheckHolderTimeout frees the cat when a remote holder has been silent this long.
        /// </summary>
        const float HolderTimeout = 2f;          // silence before abandoning a holder
        /// <summary>
        /// Compared squared in ReceiveState, so the snap threshold is 9 in squared metres.
        /// </summary>
        const float NetSnapDistance = 3f;        // network teleport threshold
        /// <summary>
        /// Starting at negative infinity lets a remote cat simulate locally until its first
        /// snapshot arrives, and makes that first snapshot always snap through Place.
        /// </summary>
        float lastNetTime = float.NegativeInfinity;

        /// <summary>
        /// Only the authority's state drives the physics. Remote clients still track it, because it
        /// decides body mode, collision ignoring and animation.
        /// </summary>
        enum CatState
        {
            /// <summary>
            /// Walking after the owner on the ground spring.
            /// </summary>
            Follow,
            /// <summary>
            /// Pulled toward the holder's aim point with gravity off.
            /// </summary>
            Held,
            /// <summary>
            /// Ballistic after a hop, a throw or a holder timeout. It returns to Follow on landing.
            /// </summary>
            Airborne,
        }

        /// <summary>
        /// The starting state. Land and TeleportBehindOwner reset the cat to Follow.
        /// </summary>
        CatState state = CatState.Follow;
        /// <summary>
        /// Hysteresis flag set in SimulateFollow.
        /// </summary>
        bool moving;
        /// <summary>
        /// Slewed at Acceleration toward the wanted speed, in m/s.
        /// </summary>
        float speed;            // slewed toward the wanted speed
        /// <summary>
        /// Smoothed measured speed. It feeds the animator and is sent in snapshots. On remote
        /// clients it is overwritten by received values.
        /// </summary>
        float animSpeed;
        /// <summary>
        /// Gait phase in radians, advanced faster at higher speed.
        /// </summary>
        float walkCycle;
        /// <summary>
        /// Seconds spent standing still. Sitting starts once it passes SitDelay.
        /// </summary>
        float idleTime;
        /// <summary>
        /// Sit blend from 0 to 1. It is received from the network on remote clients.
        /// </summary>
        float sit;
        /// <summary>
        /// Held blend from 0 to 1, moved 5 per second toward the held state.
        /// </summary>
        float held;
        /// <summary>
        /// Airborne blend from 0 to 1, moved 8 per second.
        /// </summary>
        float air;
        /// <summary>
        /// Airborne flag from the latest snapshot. It is used only when not simulating locally.
        /// </summary>
        bool netAirborne;
        /// <summary>
        /// Smoothed vertical speed, derived from frame-to-frame height change.
        /// </summary>
        float verticalSpeed;
        float lastY;
        /// <summary>
        /// Time.time after which the authority may send its next snapshot.
        /// </summary>
        float nextSend;
        /// <summary>
        /// Latest snapshot position and yaw, targets for FollowNetwork.
        /// </summary>
        Vector3 netPos;
        float netYaw;

        // Grab/move
        const int BeamPoints = 20;
        /// <summary>
        /// Cap on the release velocity in m/s.
        /// </summary>
        const float MaxThrowSpeed = 9f;
        /// <summary>
        /// Reused each frame for the beam curve, so nothing is allocated per frame.
        /// </summary>
        readonly Vector3[] beamPoints = new Vector3[BeamPoints];
        /// <summary>
        /// In single-player MyActor is -1, so a local grab stores -1 here.
        /// </summary>
        int heldBy;              // 0 free, else holder actor
        /// <summary>
        /// Clamped to between 0.8 and 2.5 m at grab time.
        /// </summary>
        float holdDistance;
        /// <summary>
        /// Lets toggle-mode release ignore the grab press itself for 0.2 s.
        /// </summary>
        float grabTime;
        /// <summary>
        /// Computed only on the holder's client, in UpdateInteraction.
        /// </summary>
        Vector3 holdTarget;
        /// <summary>
        /// Smoothed hold velocity, used as the throw velocity on release.
        /// </summary>
        Vector3 holdVelocity;
        LineRenderer beam;
        Material beamMaterial;

        // Movement
        const float MaxHopHeight = 1f;
        /// <summary>
        /// Extra ground probe reach while grounded. Also a standoff from walls and an added margin
        /// in hop height and distance.
        /// </summary>
        const float GroundSnap = 0.25f;
        Rigidbody body;
        BoxCollider box;
        /// <summary>
        /// Shared scratch buffer for every cast. Any hits beyond 16 are dropped by the non-alloc
        /// calls.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Gap between the body origin and the bottom of the box. The ground spring bridges it.
        /// </summary>
        float rideHeight;
        /// <summary>
        /// Environment layers used by all queries unless a caller passes its own mask.
        /// </summary>
        int envMask;
        bool grounded;
        /// <summary>
        /// Rigidbody transform of the floor the cat stands on, or null.
        /// </summary>
        Transform platform;
        /// <summary>
        /// The body position stored in the platform's local space last tick.
        /// </summary>
        Vector3 platformLocal;
        Vector3 platformPoint;   // where the stored local point was, in world space
        /// <summary>
        /// Platform displacement per second, clamped to 15 m/s. It is added to walking velocity so
        /// the cat rides along.
        /// </summary>
        Vector3 platformVelocity;
        /// <summary>
        /// Seconds spent pushing against something. Over 2.5 s in SimulateFollow triggers a
        /// teleport.
        /// </summary>
        float stuckTime;
        /// <summary>
        /// Counted down only inside Steer, which runs only while moving.
        /// </summary>
        float hopCooldown;
        /// <summary>
        /// Seconds since StartAirborne. It gates landing and the 6 s cap.
        /// </summary>
        float airTime;
        /// <summary>
        /// Local player colliders, collected once on first need.
        /// </summary>
        Collider[] localPlayerColliders;
        bool ignoringLocalPlayer;

        /// <summary>
        /// When the owner is destroyed, Update destroys the cat.
        /// </summary>
        PlayerAvatar owner;
        Transform visual;
        /// <summary>
        /// Procedural rig. It is used only when no Animator is found.
        /// </summary>
        ICatRig rig;
        Animator animator;
        /// <summary>
        /// Set in Build only when parameters of the matching name and type exist.
        /// </summary>
        bool animHasSpeed, animHasMoving;
        /// <summary>
        /// Full mesh bounds including tail and whiskers. They define the grab point and the look-at
        /// test.
        /// </summary>
        Bounds localBounds;

        /// <summary>
        /// The order matters: owner must be set before Build, and Build creates body and box, which
        /// TeleportBehindOwner needs.
        /// </summary>
        public static CatFollower Spawn(PlayerAvatar owner)
        {
            var go = new GameObject(Plugin.CatName.Value);
            var cat = go.AddComponent<CatFollower>();
            cat.owner = owner;
            cat.Build();
            cat.TeleportBehindOwner();
            return cat;
        }

        /// <summary>
        /// -1 stands for the local actor in single-player, so heldBy is non-zero while held.
        /// </summary>
        static int MyActor => CatNet.InMultiplayer ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
        /// <summary>
        /// Free cat in single-player: always the authority. Free cat in multiplayer: the client
        /// that owns the owner's PhotonView. Held cat: only the holder.
        /// </summary>
        bool IsAuthority => heldBy == 0
            ? !CatNet.InMultiplayer || (owner.photonView != null && owner.photonView.IsMine)
            : heldBy == MyActor;
        // Authority while free is the owner's client; while held, the holder's client.
        int AuthorityActor => heldBy == 0
            ? (owner.photonView != null ? owner.photonView.OwnerActorNr : 0)
            : heldBy;
        /// <summary>
        /// A non-authority client takes over the simulation when snapshots stop for NetTimeout. It
        /// never does so while the cat is held, since the holder's aim cannot be known locally.
        /// </summary>
        bool SimulatesLocally =>
            IsAuthority || (state != CatState.Held && Time.time - lastNetTime >= NetTimeout);

        /// <summary>Builds the clay mesh as a child under a nested scale/placement node.</summary>
        void Build()
        {
            // The Visual node carries the configured scale, yaw and height offset, so the root
            // transform stays unscaled for physics.
            visual = new GameObject("Visual").transform;
            visual.SetParent(transform, false);
            visual.localScale = Vector3.one * Plugin.ModelScale.Value;
            visual.localRotation = Quaternion.Euler(0f, Plugin.ModelYawOffset.Value, 0f);
            visual.localPosition = new Vector3(0f, Plugin.ModelHeightOffset.Value, 0f);

            // CatModel builds the mesh under Visual and hands back the procedural rig.
            var root = CatModel.Create(visual, out rig);

            // Bounds are measured after scaling. The full set is for grabbing, the body-only set
            // sizes the collider.
            localBounds = ComputeLocalBounds(false);
            BuildPhysics(ComputeLocalBounds(true));
            // An animator on the model takes priority over the rig in Animate.
            animator = root.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                // Setting a parameter the controller lacks is avoided by checking names and types
                // once here.
                foreach (var p in animator.parameters)
                {
                    if (p.name == "Speed" && p.type == AnimatorControllerParameterType.Float) animHasSpeed = true;
                    if (p.name == "Moving" && p.type == AnimatorControllerParameterType.Bool) animHasMoving = true;
                }
            }
        }

        /// <summary>
        /// Mesh bounds in the root's space. With bodyOnly, tail and whiskers are left out.
        /// </summary>
        Bounds ComputeLocalBounds(bool bodyOnly)
        {
            // With no meshes, the result is a zero-size box at 0.2 m height.
            var bounds = new Bounds(new Vector3(0f, 0.2f, 0f), Vector3.zero);
            bool first = true;
            foreach (var mf in GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                if (bodyOnly && IsAppendage(mf.transform)) continue;
                var mb = mf.sharedMesh.bounds;
                // The three low bits of i pick the sign on x, y and z, which yields all 8 corners
                // of the mesh box.
                for (int i = 0; i < 8; i++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                            (i & 4) == 0 ? -1 : 1));
                    // Each corner passes through the mesh's transform into world space and then
                    // into the root's space. Scale and rotation of child nodes are included.
                    var p = transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (first)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        first = false;
                    }
                    else bounds.Encapsulate(p);
                }
            }
            return bounds;
        }

        /// <summary>
        /// Walks up the parents until the root. Any ancestor whose name contains tail or whisker,
        /// in any case, marks the mesh as an appendage.
        /// </summary>
        bool IsAppendage(Transform t)
        {
            while (t != null && t != transform)
            {
                var n = t.name.ToLowerInvariant();
                if (n.Contains("tail") || n.Contains("whisker")) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>Applies a network snapshot. Frames arriving at the authority echo back; ignore them.</summary>
        internal void ReceiveState(int senderActor, Vector3 pos, float yaw, float netSpeed,
            float netSit, bool airborne)
        {
            // Stored before the sender and authority checks, so even frames that are then ignored
            // update it.
            netAirborne = airborne;
            // Only the current authority's frames count. The authority itself drops the echo of
            // its own frames.
            if (owner == null || senderActor != AuthorityActor || IsAuthority) return;
            // Snap on the first frame after a silence, or when the jump exceeds 3 m. Otherwise
            // FollowNetwork eases toward the new target.
            if (Time.time - lastNetTime > NetTimeout || (pos - transform.position).sqrMagnitude > NetSnapDistance * NetSnapDistance)
                Place(pos, Quaternion.Euler(0f, yaw, 0f));
            // Refreshing this keeps SimulatesLocally false, and with it the holder timeout.
            lastNetTime = Time.time;
            netPos = pos;
            netYaw = yaw;
            animSpeed = netSpeed;
            sit = netSit;
        }

        void Update()
        {
            // The cat cannot outlive its owner.
            if (owner == null)
            {
                Destroy(gameObject);
                return;
            }

            float dt = Time.deltaTime;
            // The holder timeout runs first so that UpdateBodyMode sees the resulting state in the
            // same frame.
            CheckHolderTimeout();
            UpdateBodyMode();

            // Authority broadcasts its simulated state at a throttled rate; FixedUpdate
            // produces the movement, so sending here reads the latest completed tick.
            if (IsAuthority && CatNet.InMultiplayer && Time.time >= nextSend)
            {
                // Time.time plus the interval, not nextSend plus it, so a stall does not cause a
                // burst of sends.
                nextSend = Time.time + SendInterval;
                // Sends the pose, animation speed, sit blend and airborne flag.
                CatNet.SendState(transform.position, transform.eulerAngles.y, animSpeed, sit,
                    state == CatState.Airborne);
            }

            // Kinematic remote cats are moved here each frame, not in FixedUpdate.
            if (!SimulatesLocally)
                FollowNetwork(dt);

            // At 5 per second the blend takes 0.2 s to go fully in or out.
            held = Mathf.MoveTowards(held, state == CatState.Held ? 1f : 0f, dt * 5f);
            UpdateInteraction();
            UpdateBeam();
            Animate(dt);
        }

        void FixedUpdate()
        {
            // Remote-driven cats skip physics entirely, because their body is kinematic.
            if (owner == null || !SimulatesLocally) return;
            float dt = Time.fixedDeltaTime;
            switch (state)
            {
                case CatState.Follow: SimulateFollow(dt); break;
                case CatState.Held: SimulateHeld(dt); break;
                case CatState.Airborne: SimulateAirborne(dt); break;
            }
        }

        void FollowNetwork(float dt)
        {
            // With dt 1/60 the factor is 1 - e^-0.2, about 0.18 of the gap per frame, independent
            // of frame rate.
            transform.position = Vector3.Lerp(transform.position, netPos, 1f - Mathf.Exp(-Acceleration * dt));
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, netYaw, 0f),
                1f - Mathf.Exp(-Acceleration * dt));
        }

        void SimulateFollow(float dt)
        {
            // Distances are measured on the horizontal plane only. Height is checked separately.
            Vector3 target = owner.transform.position;
            Vector3 pos = body.position;
            Vector3 toOwner = target - pos;
            toOwner.y = 0f;
            float distance = toOwner.magnitude;

            // Too far, more than 6 m of height apart, or wedged for more than 2.5 s, and the cat
            // teleports behind the owner.
            if (distance > Plugin.TeleportDistance.Value ||
                Mathf.Abs(target.y - pos.y) > 6f || stuckTime > 2.5f)
            {
                TeleportBehindOwner();
                return;
            }

            // Hysteresis avoids stopping and starting at the boundary.
            float stopAt = Plugin.FollowDistance.Value;
            // Example with FollowDistance 2: the cat starts moving beyond 2.5 m and stops inside 2
            // m.
            if (!moving && distance > stopAt + 0.5f) moving = true;
            else if (moving && distance < stopAt) moving = false;

            // Any motion or leftover speed above 0.05 resets the idle timer.
            idleTime = moving || speed > 0.05f ? 0f : idleTime + dt;
            float sitWanted = idleTime > Plugin.SitDelay.Value ? 1f : 0f;
            // The cat sits down at 1.2 per second, about 0.83 s to full. It stands up faster, at
            // 3.5 per second.
            sit = Mathf.MoveTowards(sit, sitWanted, dt * (sitWanted > sit ? 1.2f : 3.5f));

            float wanted = 0f;
            // The cat has to mostly stand, with sit below 0.2, before it picks up speed.
            if (moving && sit < 0.2f)
            {
                // Overshoot of 0.5 m gives walk speed and 4 m gives run speed. At 2.25 m it is
                // halfway between them.
                float overshoot = distance - stopAt;
                wanted = Mathf.Lerp(Plugin.WalkSpeed.Value, Plugin.RunSpeed.Value,
                    Mathf.InverseLerp(0.5f, 4f, overshoot));
            }
            // Speed changes by at most 12 m/s² times dt. At dt 0.02 that is 0.24 m/s per tick.
            speed = Mathf.MoveTowards(speed, wanted, Acceleration * dt);

            // Steer around walls and steps the cat could not climb.
            Vector3 dir = distance > 0.001f ? toOwner / distance : transform.forward;
            // Steer may return a detour direction, or start a hop that switches the state to
            // Airborne.
            if (speed > 0.05f) dir = Steer(dir);

            // Steering may have started a hop; the flight is left to the physics.
            if (state != CatState.Follow) return;

            // Slow as the cat closes in so a stopped cat actually holds its distance.
            float cap = Mathf.Min(speed, Mathf.Max(0f, distance - stopAt * 0.9f) / dt);
            // The cap stops the cat at 0.9 times FollowDistance. Example with stopAt 2, distance
            // 2.05 and dt 0.02: (2.05 - 1.8) / 0.02 = 12.5, so speed governs. Within 1.8 m the cap
            // is zero.
            Drive(dir * cap, dt);

            // A slow or stopped cat turns to face the owner, not the last walking direction.
            Vector3 facing = speed > 0.1f ? dir : toOwner;
            if (facing.sqrMagnitude > 0.0025f)
            {
                // A stopped cat turns at 2.4, far gentler than the walking TurnSpeed.
                float r = speed > 0.1f ? TurnSpeed : 2.4f;
                body.MoveRotation(Quaternion.Slerp(body.rotation, Quaternion.LookRotation(facing),
                    1f - Mathf.Exp(-r * dt)));
            }
            // Stuck detection compares against the capped speed, so a cat held back on purpose
            // does not count as stuck.
            UpdateStuck(cap, dt);
        }

        void TeleportBehindOwner()
        {
            // The offset is FollowDistance behind the owner's flattened facing.
            Vector3 p = owner.transform.position;
            Vector3 offset = -FlatForward(owner.transform) * Plugin.FollowDistance.Value;
            Vector3 origin = p + offset;

            // A wall behind the owner would lodge the cat inside it, so fall back to the
            // owner's own spot instead.
            if (RaycastEnv(p + Vector3.up * 0.5f, offset.normalized, offset.magnitude, out _))
                origin = p;

            // Drops the point onto the floor found by GroundHeight, or keeps the owner's height if
            // no floor is found.
            origin.y = GroundHeight(origin, p.y);
            // Faces the owner's flattened forward. Place also clears velocity and the platform.
            Place(origin, Quaternion.LookRotation(FlatForward(owner.transform)));
            Land();
            sit = 0f;
        }

        /// <summary>
        /// Resets the locomotion to a standing Follow state and clears stuck time, so a teleport
        /// does not retrigger at once.
        /// </summary>
        void Land()
        {
            state = CatState.Follow;
            speed = 0f;
            idleTime = 0f;
            moving = false;
            stuckTime = 0f;
        }

        void Animate(float dt)
        {
            // Only the simulating client measures speed. Remote clients keep the animSpeed from
            // snapshots.
            if (SimulatesLocally)
            {
                // Measure against the platform: riding on a physics cart is not running.
                Vector3 horizontal = body.isKinematic ? Vector3.zero : body.linearVelocity - platformVelocity;
                // Velocity is measured relative to the platform, so riding a cart reads as
                // standing still.
                horizontal.y = 0f;
                // Capped at speed + 0.5 so shoves and ground-spring jitter do not animate a
                // sprint. It is zero outside Follow.
                float measured = state == CatState.Follow ? Mathf.Min(horizontal.magnitude, speed + 0.5f) : 0f;
                // Eased at rate 10, about 0.15 of the gap per frame at 60 fps.
                animSpeed = Mathf.Lerp(animSpeed, measured, 1f - Mathf.Exp(-10f * dt));
            }
            // Guarded on dt because a paused frame would divide by zero.
            if (dt > 0f)
                verticalSpeed = Mathf.Lerp(verticalSpeed, (transform.position.y - lastY) / dt,
                    1f - Mathf.Exp(-12f * dt));
            lastY = transform.position.y;
            // Remote cats take airborne from the snapshot flag, since their own state may lag.
            bool airborne = SimulatesLocally ? state == CatState.Airborne : netAirborne;
            air = Mathf.MoveTowards(air, airborne ? 1f : 0f, dt * 8f);
            // Move reaches 1 at walk speed. WalkSpeed is floored at 0.1 so the division stays
            // finite.
            float move = Mathf.Clamp01(animSpeed / Mathf.Max(0.1f, Plugin.WalkSpeed.Value));
            // The phase runs at 4 + 3.5 times speed radians per second, scaled by move. It stands
            // still when the cat is stopped.
            walkCycle += dt * (4f + animSpeed * 3.5f) * move;

            // An animator takes priority, then the procedural rig, then a simple bob of the
            // visual.
            if (animator != null)
            {
                if (animHasSpeed) animator.SetFloat("Speed", animSpeed);
                if (animHasMoving) animator.SetBool("Moving", animSpeed > 0.1f);
            }
            else if (rig != null)
            {
                // Run is 0 at walk speed and 1 at run speed, clamped by InverseLerp.
                rig.Animate(new CatAnimState
                {
                    Cycle = walkCycle,
                    Move = move,
                    Run = Mathf.InverseLerp(Plugin.WalkSpeed.Value, Plugin.RunSpeed.Value, animSpeed),
                    Sit = sit,
                    Held = held,
                    Air = air,
                    VerticalSpeed = verticalSpeed,
                    Time = Time.time,
                    DeltaTime = dt,
                });
            }
            else
            {
                // A bob of at most 0.03 m, twice per sine cycle because of the absolute value.
                float bob = Mathf.Abs(Mathf.Sin(walkCycle)) * 0.03f * move;
                visual.localPosition = new Vector3(0f, Plugin.ModelHeightOffset.Value + bob, 0f);
            }
        }

        /// <summary>
        /// Returns world forward when the transform faces almost straight up or down.
        /// </summary>
        static Vector3 FlatForward(Transform t)
        {
            Vector3 f = t.forward;
            f.y = 0f;
            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        }

        // ---------- Grab / move ----------

        /// <summary>Fur centre in world space.</summary>
        Vector3 GrabPoint => transform.TransformPoint(localBounds.center);

        /// <summary>
        /// Vision obstruction layers with the Player layer removed, so the player's own colliders
        /// never block the view.
        /// </summary>
        static int VisionMask => (int)SemiFunc.LayerMaskGetVisionObstruct() &
            ~LayerMask.GetMask("Player");

        void UpdateInteraction()
        {
            // Runs on every client, but only the local player can grab or release from here.
            var me = PlayerAvatar.instance;
            var grabber = PhysGrabber.instance;
            if (me == null || grabber == null || me.localCamera == null ||
                PlayerController.instance == null) return;
            // A dead or disabled local player cannot grab, and drops a held cat.
            bool inactive = DeadSetRef(me) || IsDisabledRef(me);

            // The local holder's branch. It keeps the game's own grabber suppressed and updates
            // the hold point each frame.
            if (state == CatState.Held && heldBy == MyActor)
            {
                // Refreshed every frame with a 0.1 s window while the cat is held.
                grabber.OverrideGrabDisable(0.1f);
                if (Aim.instance != null) Aim.instance.SetState(Aim.State.Grab);
                ShowName();

                // The hold point lies holdDistance along the camera's forward direction.
                var cam = CameraTransform(me);
                holdTarget = cam.position + cam.forward * holdDistance;
                // Keep the hold point in front of any wall in the line of sight.
                if (RaycastEnv(cam.position, cam.forward, holdDistance, out var wall, VisionMask))
                    holdTarget = wall.point - cam.forward * GroundSnap;

                // In toggle mode a new press releases, but only more than 0.2 s after the grab. In
                // hold mode, letting go of the key releases.
                bool releasing = InputManager.instance != null && InputManager.instance.InputToggleGet(InputKey.Grab)
                    ? SemiFunc.InputDown(InputKey.Grab) && Time.time > grabTime + 0.2f
                    : !SemiFunc.InputHold(InputKey.Grab);
                // The cat is also dropped when it ends up more than twice the grab range from the
                // camera.
                if (releasing || inactive ||
                    (GrabPoint - cam.position).magnitude > grabber.grabRange * 2f)
                    LocalRelease();
                return;
            }

            // No hover prompt while dead, already holding something, or with input disabled.
            if (inactive || grabber.grabbed ||
                InputDisableTimerRef(PlayerController.instance) > 0f) return;

            if (!LookingAt(me, grabber.grabRange, out float distance)) return;

            // The name shows even when someone else holds the cat, but the grab prompt does not.
            ShowName();
            // Someone else is holding it.
            if (heldBy != 0) return;
            // Suppresses the game's grabber while the cat is hovered, so one press does not also
            // grab an object behind it.
            grabber.OverrideGrabDisable(0.1f);
            if (Aim.instance != null) Aim.instance.SetState(Aim.State.Grabbable);
            if (SemiFunc.InputDown(InputKey.Grab)) LocalGrab(distance);
        }

        static void ShowName()
        {
            // Passes no item, only the configured cat name.
            if (ItemInfoUI.instance != null)
                ItemInfoUI.instance.ItemInfoText(null, Plugin.CatName.Value, false);
        }

        /// <summary>
        /// Uses the camera's override transform rather than the avatar's.
        /// </summary>
        static Transform CameraTransform(PlayerAvatar me) => me.localCamera.GetOverrideTransform();

        /// <summary>
        /// The ray is moved into the cat's local space, so the box test against localBounds rotates
        /// with the cat.
        /// </summary>
        bool LookingAt(PlayerAvatar me, float range, out float distance)
        {
            distance = 0f;
            var cam = CameraTransform(me);
            var ray = new Ray(transform.InverseTransformPoint(cam.position),
                transform.InverseTransformDirection(cam.forward));
            var bounds = localBounds;
            bounds.Expand(0.05f);
            // The hit distance is in local units, which match world units because the root is
            // unscaled. Bounds are padded by 0.05 m.
            if (!bounds.IntersectRay(ray, out distance) || distance > range) return false;
            // A wall between the eyes and the cat keeps it unclickable.
            return !RaycastEnv(cam.position, cam.forward, distance, out _, VisionMask);
        }

        /// <summary>
        /// Claims the cat locally at once and announces it. Conflicts are settled in ReceiveGrab on
        /// other clients.
        /// </summary>
        void LocalGrab(float distance)
        {
            heldBy = MyActor;
            state = CatState.Held;
            grabTime = Time.time;
            // Example: a grab at 3 m holds the cat at 2.5 m, and one at 0.5 m holds it at 0.8 m.
            holdDistance = Mathf.Clamp(distance, 0.8f, 2.5f);
            holdVelocity = Vector3.zero;
            speed = 0f;
            sit = 0f;
            // Clears the platform so a stale cart does not add velocity later.
            platform = null;
            // Now the authority, the holder's client switches the body to driven and ignores its
            // own collisions.
            UpdateBodyMode();
            if (CatNet.InMultiplayer) CatNet.SendGrab();
        }

        /// <summary>
        /// heldBy is cleared first so that UpdateBodyMode sees the owner's client as the authority
        /// again.
        /// </summary>
        void LocalRelease()
        {
            heldBy = 0;
            StartAirborne();
            // Example: a smoothed hold velocity of 12 m/s is thrown at 9 m/s.
            var throwVelocity = Vector3.ClampMagnitude(holdVelocity, MaxThrowSpeed);
            UpdateBodyMode();
            // If this client is not the authority for the free cat, the body is kinematic and the
            // throw is left to the owner.
            if (!body.isKinematic)
            {
                body.useGravity = true;
                body.linearVelocity = throwVelocity;
            }
            // Others apply the same pose and velocity in ReceiveRelease.
            if (CatNet.InMultiplayer) CatNet.SendRelease(transform.position, throwVelocity);
        }

        /// <summary>
        /// Runs on the holder's client only, since only that client simulates a held cat.
        /// </summary>
        void SimulateHeld(float dt)
        {
            var me = PlayerAvatar.instance;
            if (me == null || me.localCamera == null) return;

            body.useGravity = false;
            // World position of the fur centre, taken from the body's own pose.
            Vector3 grabPoint = body.position + body.rotation * localBounds.center;
            // A proportional pull with gain 15, capped at 12 m/s. Example: 0.4 m off gives 6 m/s.
            Vector3 velocity = Vector3.ClampMagnitude((holdTarget - grabPoint) * 15f, Acceleration);
            body.linearVelocity = velocity;
            // Smoothed at rate 20, so a quick flick of the aim turns into a throw.
            holdVelocity = Vector3.Lerp(holdVelocity, velocity, 1f - Mathf.Exp(-20f * dt));
            // Turns the cat on the horizontal plane to face the holder's camera.
            Vector3 toPlayer = CameraTransform(me).position - body.position;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude > 0.001f)
                body.MoveRotation(Quaternion.Slerp(body.rotation, Quaternion.LookRotation(toPlayer),
                    1f - Mathf.Exp(-TurnSpeed * dt)));
        }

        /// <summary>
        /// Handles a grab announced by another client.
        /// </summary>
        internal void ReceiveGrab(int senderActor)
        {
            // While it is held, a grab from a higher actor number than the holder's is ignored.
            if (state == CatState.Held && heldBy != 0 && senderActor > heldBy) return;
            // A lower or equal actor number takes over. If the local player was holding, its held
            // branch in UpdateInteraction stops applying.
            heldBy = senderActor;
            state = CatState.Held;
            sit = 0f;
            animSpeed = 0f;
            // Counts as contact, so the holder timeout runs from here.
            lastNetTime = Time.time;
            UpdateBodyMode();
        }

        /// <summary>
        /// Handles a release announced by another client.
        /// </summary>
        internal void ReceiveRelease(int senderActor, Vector3 pos, Vector3 velocity)
        {
            // Only the current holder can release.
            if (senderActor != heldBy) return;
            heldBy = 0;
            // With negative infinity every client simulates the throw itself at once, until the
            // owner's snapshots resume.
            lastNetTime = float.NegativeInfinity;
            // The state must be Airborne before UpdateBodyMode, and the body mode set before Place
            // and the velocity.
            StartAirborne();
            UpdateBodyMode();
            Place(pos, transform.rotation);
            if (!body.isKinematic)
            {
                body.useGravity = true;
                body.linearVelocity = velocity;
            }
        }

        /// <summary>
        /// Only for remote holders: the local holder never times out here.
        /// </summary>
        void CheckHolderTimeout()
        {
            if (heldBy == 0 || heldBy == MyActor || Time.time - lastNetTime < HolderTimeout) return;
            heldBy = 0;
            StartAirborne();
        }

        /// <summary>Grappling hook beam from the holder's gun to the fur, on every client.</summary>
        void UpdateBeam()
        {
            // The beam is drawn on every client, but only while the cat is held and the holder's
            // own beam is available.
            var holder = state == CatState.Held ? FindHolder() : null;
            var holderBeam = holder?.physGrabber?.physGrabBeamComponent;
            if (holderBeam == null || holderBeam.PhysGrabPointOrigin == null || holderBeam.lineRenderer == null)
            {
                if (beam != null) beam.enabled = false;
                return;
            }
            // The beam is created lazily, copying the first holder's line renderer.
            if (beam == null) CreateBeam(holderBeam.lineRenderer);
            beam.enabled = true;

            Vector3 source = holderBeam.PhysGrabPointOrigin.position;
            Vector3 target = GrabPoint;
            // The holder bends the curve toward the aim point. On other clients the control point
            // is the midpoint, which gives a straight line.
            Vector3 control = heldBy == MyActor ? holdTarget : Vector3.Lerp(source, target, 0.5f);
            // Quadratic Bézier curve. At t = 0.5 the point is 0.25 source + 0.5 control + 0.25
            // target.
            for (int i = 0; i < BeamPoints; i++)
            {
                float t = i / (float)(BeamPoints - 1);
                beamPoints[i] = (1f - t) * (1f - t) * source + 2f * (1f - t) * t * control +
                    t * t * target;
            }
            beam.positionCount = BeamPoints;
            beam.SetPositions(beamPoints);
            // Scroll the beam texture.
            if (beamMaterial != null)
                beamMaterial.mainTextureOffset = new Vector2(Time.time * 5f, 0f);
        }

        /// <summary>
        /// The child object moves with the cat, but the points are in world space.
        /// </summary>
        void CreateBeam(LineRenderer template)
        {
            var go = new GameObject("GrabBeam");
            go.transform.SetParent(transform, false);
            beam = go.AddComponent<LineRenderer>();
            beam.useWorldSpace = true;
            // A copied material lets the scrolling offset change without touching the template's
            // shared material.
            beamMaterial = template.sharedMaterial != null ? new Material(template.sharedMaterial) : null;
            beam.sharedMaterial = beamMaterial;
            beam.widthCurve = template.widthCurve;
            beam.widthMultiplier = template.widthMultiplier;
            beam.colorGradient = template.colorGradient;
            beam.textureMode = template.textureMode;
            beam.alignment = template.alignment;
            beam.numCapVertices = template.numCapVertices;
            // The beam neither casts nor receives shadows.
            beam.shadowCastingMode = ShadowCastingMode.Off;
            beam.receiveShadows = false;
        }

        /// <summary>
        /// Finds the holder's avatar by matching PhotonView owner numbers against heldBy, or
        /// returns null.
        /// </summary>
        PlayerAvatar FindHolder()
        {
            if (heldBy == 0) return null;
            if (heldBy == MyActor) return PlayerAvatar.instance;
            if (GameDirector.instance == null) return null;
            foreach (var p in GameDirector.instance.PlayerList)
                if (p != null && p.photonView != null && p.photonView.OwnerActorNr == heldBy) return p;
            return null;
        }

        /// <summary>
        /// Destroys the two runtime-created materials, which are not freed with the object.
        /// </summary>
        void OnDestroy()
        {
            if (beamMaterial != null) Destroy(beamMaterial);
            if (box != null && box.sharedMaterial != null) Destroy(box.sharedMaterial);
        }

        // ---------- Physics ----------

        /// <summary>
        /// Real rigidbody body with a box collider that starts at the ride height; a
        /// ground spring in Drive holds it above the floor.
        /// </summary>
        void BuildPhysics(Bounds torso)
        {
            // The environment mask covers default geometry and the game's grab object layers.
            envMask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
                "PhysGrabObjectHinge", "StaticGrabObject");
            // Example: a torso 0.5 m tall gives a ride height of 0.15 m. The result is clamped to
            // between 0.05 and 0.3 m.
            rideHeight = Mathf.Clamp(torso.size.y * 0.3f, 0.05f, 0.3f);
            box = gameObject.AddComponent<BoxCollider>();
            // The box spans from the ride height to the torso top. With top 0.5 and ride height
            // 0.15 it is centred at 0.325 and 0.35 m tall.
            box.center = new Vector3(torso.center.x, (rideHeight + torso.max.y) * 0.5f, torso.center.z);
            box.size = new Vector3(torso.size.x, torso.max.y - rideHeight, torso.size.z);
            // The Minimum combine keeps friction at most 0.3, so walls do not grab the cat.
            box.sharedMaterial = new PhysicsMaterial("Cat")
            {
                dynamicFriction = 0.3f,
                staticFriction = 0.3f,
                bounciness = 0.2f,
                frictionCombine = PhysicsMaterialCombine.Minimum,
                bounceCombine = PhysicsMaterialCombine.Average,
            };

            body = gameObject.AddComponent<Rigidbody>();
            body.mass = 2f;
            // Rotation is frozen, so the body turns only through MoveRotation.
            body.constraints = RigidbodyConstraints.FreezeRotation;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.interpolation = RigidbodyInterpolation.Interpolate;
        }

        /// <summary>The authority runs the body; everyone else just follows snapshots.</summary>
        void UpdateBodyMode()
        {
            // A driven body must be non-kinematic. When that already holds, only the player
            // collision is refreshed.
            bool drive = SimulatesLocally;
            if (drive == !body.isKinematic)
            {
                UpdatePlayerCollision();
                return;
            }
            // Switching to driven clears any leftover velocity. Interpolation is on only while the
            // body is driven.
            body.isKinematic = !drive;
            body.interpolation = drive ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
            if (drive) body.linearVelocity = Vector3.zero;
            UpdatePlayerCollision();
        }

        /// <summary>
        /// Ignores collisions with the local player while the cat is held or driven by
        /// network snapshots.
        /// </summary>
        void UpdatePlayerCollision()
        {
            // Collisions with the local player are ignored while held, or while the cat follows
            // snapshots.
            bool ignore = !SimulatesLocally || state == CatState.Held;
            // The colliders are collected once, from both the controller and the avatar, including
            // inactive ones.
            if (localPlayerColliders == null && PlayerController.instance != null)
            {
                var list = new List<Collider>(PlayerController.instance.GetComponentsInChildren<Collider>(true));
                if (PlayerAvatar.instance != null)
                    list.AddRange(PlayerAvatar.instance.GetComponentsInChildren<Collider>(true));
                localPlayerColliders = list.ToArray();
                // Starting with the opposite value forces the first pass to apply IgnoreCollision.
                ignoringLocalPlayer = !ignore;
            }
            // IgnoreCollision is only called when the wanted setting changes.
            if (localPlayerColliders == null || ignore == ignoringLocalPlayer) return;
            foreach (var c in localPlayerColliders)
                if (c != null) Physics.IgnoreCollision(box, c, ignore);
            ignoringLocalPlayer = ignore;
        }

        /// <summary>
        /// Moves the transform and the body together, so interpolation does not glide across the
        /// teleport.
        /// </summary>
        void Place(Vector3 pos, Quaternion rot)
        {
            transform.SetPositionAndRotation(pos, rot);
            body.position = pos;
            body.rotation = rot;
            if (!body.isKinematic) body.linearVelocity = Vector3.zero;
            // Clears the platform, which keeps the next TrackPlatform from reading the teleport as
            // platform motion.
            platform = null;
        }

        // ---------- Walk / step ----------

        /// <summary>
        /// Ground-spring locomotion: holds the body at ride height above the floor and
        /// steps up onto low ledges ahead.
        /// </summary>
        void Drive(Vector3 horizontal, float dt)
        {
            // Ground is probed first, so platform velocity is current before it is added.
            grounded = ProbeGround(out var ground);
            TrackPlatform(grounded ? ground : default, dt);
            // MinValue stands for no floor, so a ledge height found ahead always wins the Max.
            float floor = grounded ? ground.point.y : float.MinValue;

            // A ledge ahead within step height counts as floor, so the spring lifts the body onto
            // it.
            if (horizontal.sqrMagnitude > 0.01f && ProbeStepAhead(horizontal.normalized, out float step))
            {
                floor = Mathf.Max(floor, step);
                grounded = true;
            }

            // Only the platform's horizontal motion is added here. Its vertical motion joins the
            // spring below.
            Vector3 velocity = horizontal + new Vector3(platformVelocity.x, 0f, platformVelocity.z);
            if (grounded)
            {
                body.useGravity = false;
                // The spring has gain 25 and is clamped to between -4 and 5 m/s. Example: 0.1 m
                // below the floor gives 2.5 m/s upward.
                velocity.y = Mathf.Clamp((floor - body.position.y) * 25f, -4f, 5f) + platformVelocity.y;
            }
            else
            {
                // With no ground, gravity takes over and the vertical velocity is left alone.
                body.useGravity = true;
                velocity.y = body.linearVelocity.y;
            }
            body.linearVelocity = velocity;
        }

        /// <summary>
        /// The sphere starts just above the box bottom and reaches past the feet.
        /// </summary>
        bool ProbeGround(out RaycastHit ground)
        {
            Vector3 start = body.position + Vector3.up * (rideHeight + 0.05f);
            // Once grounded the probe reaches further, so the cat stays glued on stairs. Example:
            // ride height 0.15 and step 0.3 give 0.2 + 0.3 = 0.5 m.
            float distance = rideHeight + 0.05f + (grounded ? Mathf.Max(GroundSnap, Plugin.StepHeight.Value) : 0.03f);
            return SphereCastEnv(start, 0.05f, Vector3.down, distance, out ground);
        }

        /// <summary>Checks a step-height ledge ahead for enough headroom and ground.</summary>
        bool ProbeStepAhead(Vector3 dir, out float stepY)
        {
            // stepY is 0 whenever the method returns false.
            stepY = 0f;
            float step = Plugin.StepHeight.Value;
            Vector3 pos = body.position;
            // Reach is half the box length plus 0.1 m, and grows with speed.
            float reach = box.size.z * 0.5f + 0.1f + speed * 0.08f;
            Vector3 start = transform.TransformPoint(new Vector3(box.center.x, 0f, box.center.z)) + dir * reach;
            // The probe starts 0.1 m above step height. Any solid there means no headroom.
            start.y = pos.y + step + 0.1f;
            if (Physics.CheckSphere(start, 0.05f, envMask, QueryTriggerInteraction.Ignore)) return false;
            if (!SphereCastEnv(start, 0.05f, Vector3.down, step + 0.1f, out var ledge)) return false;
            stepY = ledge.point.y;
            // The ledge counts only if it rises more than 2 cm and at most the step height.
            return stepY > pos.y + 0.02f && stepY <= pos.y + step;
        }

        /// <summary>Tracks the floor it stands on so riders go with it; carts and movers.</summary>
        void TrackPlatform(RaycastHit ground, float dt)
        {
            // Only floors with a rigidbody count as platforms.
            var collider = ground.collider;
            var rb = collider != null ? collider.attachedRigidbody : null;
            var t = rb != null ? rb.transform : null;
            // Velocity is how far the stored point moved with the platform since last tick. It is
            // zero when the platform changed.
            platformVelocity = t != null && t == platform
                ? (platform.TransformPoint(platformLocal) - platformPoint) / dt
                : Vector3.zero;
            // Clamped to 15 m/s.
            platformVelocity = Vector3.ClampMagnitude(platformVelocity, 15f);
            platform = t;
            // Stores the current position in platform space for the next tick's comparison.
            platformPoint = body.position;
            if (platform != null) platformLocal = platform.InverseTransformPoint(platformPoint);
        }

        /// <summary>Checks the walk direction and fans out from the owner's line when blocked.</summary>
        Vector3 Steer(Vector3 desired)
        {
            // Counted by fixed ticks, and only while Steer runs.
            hopCooldown -= Time.fixedDeltaTime;
            // The probe grows with speed: 0.2 m at rest, 0.44 m at 2 m/s.
            float probe = 0.2f + speed * 0.12f;

            // A clear path is taken as is. Otherwise a hop onto the blocker is tried before
            // detouring.
            if (!CastBody(desired, probe, out var straight)) return desired;
            if (TryHop(desired, straight)) return desired;

            // Tries angles alternately left and right, widening each time. The first clear one is
            // taken.
            foreach (float angle in SteerAngles)
            {
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * desired;
                if (!CastBody(dir, probe, out _)) return dir;
            }
            // When nothing is clear, it keeps pushing straight, which feeds stuck detection.
            return desired;
        }

        /// <summary>
        /// Hop onto a ledge in the direction of travel, once the landing has been probed.
        /// </summary>
        bool TryHop(Vector3 dir, RaycastHit block)
        {
            // Hops only from the ground and not within 0.6 s of the last hop.
            if (!grounded || hopCooldown > 0f) return false;

            Vector3 start = body.position;
            // Every sample is cast down from 0.3 m above hop height, just past the blocking point.
            float probeY = start.y + MaxHopHeight + 0.3f;
            float landingY = float.MinValue;
            RaycastHit landing = default;
            foreach (float offset in HopSamples)
            {
                Vector3 from = new Vector3(block.point.x, probeY, block.point.z) + dir * offset;
                if (Physics.CheckSphere(from, 0.05f, envMask, QueryTriggerInteraction.Ignore)) return false;
                if (!RaycastEnv(from, Vector3.down, MaxHopHeight + 0.3f, out var hit)) return false;
                landingY = Mathf.Max(landingY, hit.point.y);
                landing = hit;
            }

            // risingTo uses the highest sample. landingDrop uses the last, farthest sample.
            float risingTo = landingY - start.y;
            float landingDrop = landing.point.y - start.y;
            // Heights up to step height are left to walking.
            if (risingTo <= Plugin.StepHeight.Value || risingTo > MaxHopHeight) return false; // walkable / too tall
            // The body has to fit on the landing.
            Vector3 clear = box.size * 0.45f;
            Vector3 centre = landing.point + Vector3.up * (box.center.y + 0.02f);
            if (OverlapsEnv(centre, clear, Quaternion.LookRotation(dir))) return false;

            // Arc up and over, down onto the shelf.
            float gravity = Mathf.Max(1f, Physics.gravity.magnitude);
            // Launch speed is √(2gh) with h = risingTo + 0.25. With g 9.81 and risingTo 0.5, h is
            // 0.75 and rise is about 3.84 m/s.
            float rise = Mathf.Sqrt(2f * gravity * (risingTo + GroundSnap));
            // Flight is the rise time plus the fall from the apex to the landing. In the same
            // example: 0.39 s + √(2·0.25/9.81) ≈ 0.23 s, about 0.62 s in all.
            float flight = rise / gravity + Mathf.Sqrt(2f * Mathf.Max(0.05f,
                risingTo + GroundSnap - landingDrop) / gravity);
            // Horizontal speed covers the flat distance plus GroundSnap over the flight time, and
            // is at least 1.2 m/s.
            float hopSpeed = Mathf.Max(1.2f, (Vector3.Distance(Flat(start), Flat(landing.point)) + GroundSnap) / flight);

            body.useGravity = true;
            // The platform's horizontal velocity carries over into the jump.
            body.linearVelocity = dir * hopSpeed + Vector3.up * rise +
                new Vector3(platformVelocity.x, 0f, platformVelocity.z);
            StartAirborne();
            // The cooldown only counts down in Steer, once the cat walks again.
            hopCooldown = 0.6f;
            return true;
        }

        /// <summary>
        /// Clears grounded and platform, so the next ground probe uses the short reach.
        /// </summary>
        void StartAirborne()
        {
            state = CatState.Airborne;
            airTime = 0f;
            grounded = false;
            platform = null;
            sit = 0f;
        }

        /// <summary>
        /// The flight is left to the rigidbody. This only decides when it ends.
        /// </summary>
        void SimulateAirborne(float dt)
        {
            airTime += dt;
            body.useGravity = true;
            // Sanity cap; never end mid-flight out of reach.
            if (airTime > 6f || body.position.y < owner.transform.position.y - 30f)
            {
                TeleportBehindOwner();
                return;
            }
            // Land only on the way down, never on the hop's own windup.
            if (airTime > 0.1f && body.linearVelocity.y <= 0.5f && ProbeGround(out var ground))
            {
                // Setting grounded keeps the long probe reach on the next Drive.
                Land();
                grounded = true;
            }
        }

        /// <summary>Detects being wedged against a wall despite attempted movement.</summary>
        void UpdateStuck(float wantedSpeed, float dt)
        {
            // Stuck means wanting more than 0.5 m/s while moving under 0.15 m/s relative to the
            // platform.
            Vector3 horizontal = body.linearVelocity - platformVelocity;
            horizontal.y = 0f;
            stuckTime = wantedSpeed > 0.5f && horizontal.magnitude < 0.15f
                ? stuckTime + dt
                : 0f;
        }

        /// <summary>
        /// Casts down 4 m from 1 m above the higher of the two heights. Example: both at 0 gives a
        /// cast from y 1 to y -3.
        /// </summary>
        float GroundHeight(Vector3 at, float fallbackY)
        {
            float top = Mathf.Max(at.y, fallbackY) + 1f;
            if (!RaycastEnv(new Vector3(at.x, top, at.z), Vector3.down, 4f, out var hit))
                return fallbackY;
            return hit.point.y;
        }

        /// <summary>Sweeps a box shaped like the collider, above step height.</summary>
        bool CastBody(Vector3 dir, float distance, out RaycastHit hit)
        {
            // The swept box starts at step height, so low steps pass under it and are left to the
            // step probe.
            float top = box.center.y + box.size.y * 0.5f;
            float bottom = Mathf.Min(Mathf.Max(box.center.y - box.size.y * 0.5f, Plugin.StepHeight.Value), top - 0.06f);
            // The box starts 0.15 m behind the body, and that amount is added back to the
            // distance, so contacts already touching are still found.
            Vector3 center = transform.TransformPoint(new Vector3(box.center.x, (top + bottom) * 0.5f, box.center.z)) - dir * 0.15f;
            // The box is shrunk to 90% so the floor and grazing walls do not count.
            var half = new Vector3(box.size.x * 0.45f, (top - bottom) * 0.45f, box.size.z * 0.45f);
            int count = Physics.BoxCastNonAlloc(center, half, dir, hits, Quaternion.LookRotation(dir),
                distance + 0.15f, envMask, QueryTriggerInteraction.Ignore);
            return Nearest(count, out hit);
        }

        /// <summary>
        /// A mask of 0 means envMask.
        /// </summary>
        bool RaycastEnv(Vector3 origin, Vector3 dir, float distance, out RaycastHit hit, int mask = 0)
        {
            int count = Physics.RaycastNonAlloc(origin, dir, hits, distance,
                mask != 0 ? mask : envMask, QueryTriggerInteraction.Ignore);
            return Nearest(count, out hit);
        }

        /// <summary>
        /// Same filtering as RaycastEnv, but with a sphere.
        /// </summary>
        bool SphereCastEnv(Vector3 origin, float radius, Vector3 dir, float distance, out RaycastHit hit)
        {
            int count = Physics.SphereCastNonAlloc(origin, radius, dir, hits, distance, envMask,
                QueryTriggerInteraction.Ignore);
            return Nearest(count, out hit);
        }

        /// <summary>
        /// True if anything but the cat's own box overlaps the given box.
        /// </summary>
        bool OverlapsEnv(Vector3 center, Vector3 half, Quaternion rot)
        {
            var overlaps = Physics.OverlapBox(center, half, rot, envMask, QueryTriggerInteraction.Ignore);
            foreach (var c in overlaps)
                if (c != box) return true;
            return false;
        }

        /// <summary>Nearest real hit, discarding embedded results and our own collider.</summary>
        /// <remarks>
        /// A query that begins inside a collider reports distance 0 and a zero point;
        /// such hits are skipped.
        /// </remarks>
        bool Nearest(int count, out RaycastHit nearest)
        {
            // The buffer is unsorted, so the nearest hit is searched for.
            nearest = default;
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                // Skips the cat's own collider and any hit no closer than the best so far.
                if (hit.collider == box || hit.distance >= best) continue;
                if (hit.distance <= 0f && hit.point == Vector3.zero) continue;
                best = hit.distance;
                nearest = hit;
            }
            // False when every hit was filtered out or none was found.
            return best < float.MaxValue;
        }

        /// <summary>
        /// Drops height, so distances are horizontal.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Alternating sides, widening from 35 to 110 degrees.
        /// </summary>
        static readonly float[] SteerAngles = { 35f, -35f, 70f, -70f, 110f, -110f };
        // Offsets past the wall; every sample has to find ground for a hop.
        static readonly float[] HopSamples = { 0.03f, 0.1f, 0.2f, 0.35f };
    }
}
