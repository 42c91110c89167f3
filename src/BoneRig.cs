/*
 * Poses the loaded model's bones by name each frame from a CatAnimState. BbModelLoader calls Add
 * for each node and then Finish once, after which Animate may run. Animate zeroes every bone's
 * offset and then layers air, held, sit, run and idle motion, weighted so that higher-priority
 * states suppress lower ones. It then adds ear flicks and blinks on random timers and writes rest
 * pose plus offset into each transform. Names that match no bone are ignored by Rot and Move.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CatCompanion
{
    /// <summary>
    /// Drives the skeleton built by <see cref="BbModelLoader"/>. Every bone remembers its rest pose and
    /// is re-posed from absolute transforms each frame, so overlaid motions start
    /// from a clean slate and never compound across frames.
    /// </summary>
    internal class BoneRig : ICatRig
    {
        /// <summary>
        /// Rot (Euler degrees) and Pos are per-frame offsets from the rest pose, rebuilt from zero
        /// on every Animate call.
        /// </summary>
        private class Bone
        {
            public Transform T;
            public Vector3 RestPos, RestScale;
            public Quaternion RestRot;
            public Vector3 Rot, Pos;
        }

        private const float SitAngle = 28f;
        private const float SitDrop = 6f;
        /// <summary>
        /// SitPivot is the point about which the sit pitch appears to turn the body.
        /// </summary>
        private static readonly Vector3 SitPivot = new Vector3(0f, -2f, -6f);

        // Per-segment add-on counteracting the cascade, plus a little main-axis sway
        private static readonly float[] TailSitPitch = { -63f, 6f, 6f, 6f, 6f, -9f, -9f };
        /// <summary>
        /// Indexed by tail segment; segments past the last entry reuse the final value.
        /// </summary>
        private static readonly float[] TailSitYaw = { 0f, 0f, 10f, 25f, 30f, 30f, 30f };

        private readonly Dictionary<string, Bone> bones = new Dictionary<string, Bone>();
        private Bone[] tail, eyes;
        private float blinkTimer;
        /// <summary>
        /// Before the first random intervals take over, the first blink comes after 2 seconds and
        /// the first ear flick after 4.
        /// </summary>
        private float nextBlink = 2f, nextEarFlick = 4f;
        private float earFlickTimer;
        private string earFlickSide;

        public void Add(Transform t)
        {
            // The first transform with a given name wins.
            if (bones.ContainsKey(t.name)) return;
            bones[t.name] = new Bone { T = t, RestPos = t.localPosition, RestRot = t.localRotation, RestScale = t.localScale };
        }

        public void Finish()
        {
            // Keeps names of the form "tail" plus an integer and sorts them numerically, so tail10
            // follows tail9; a bare "tail" fails the parse and is excluded.
            tail = bones.Keys.Where(n => n.StartsWith("tail") && int.TryParse(n.Substring(4), out _))
                            .OrderBy(n => int.Parse(n.Substring(4))).Select(n => bones[n]).ToArray();
            eyes = new[] { "eye_left", "eye_right" }.Where(bones.ContainsKey).Select(n => bones[n]).ToArray();
            Plugin.Log.LogInfo($"Bone rig: {bones.Count} parts, {tail.Length} tail segments, {eyes.Length} eyes.");
        }

        public void Animate(CatAnimState s)
        {
            // Start every bone at rest
            foreach (Bone b in bones.Values) { b.Rot = Vector3.zero; b.Pos = Vector3.zero; }

            // Smooth is smoothstep: for example, 0.25 maps to 0.15625 and 0.5 stays 0.5.
            float held = Smooth(s.Held);
            // The weights cascade, so held = 1 zeroes air, sit and run, and air = 1 zeroes sit and
            // run; idle uses the raw Move value and is not suppressed.
            float air = Smooth(s.Air) * (1f - held);
            float sit = Smooth(s.Sit) * (1f - held) * (1f - air);
            float run = s.Move * (1f - sit) * (1f - held) * (1f - air);
            float idle = 1f - s.Move;
            float t = s.Time;

            // Falling / rising: legs draw up, body pitches with the vertical speed, tail trails up
            float fall = Mathf.Clamp(-s.VerticalSpeed * 5f, -22f, 22f) * air;
            Rot("body", fall, 0f, 0f);
            Rot("neck", -fall * 0.6f, 0f, 0f);
            Rot("leg_front_left", -55f * air, 0f, 0f);
            Rot("leg_front_right", -50f * air, 0f, 0f);
            Rot("leg_back_left", 55f * air, 0f, 0f);
            Rot("leg_back_right", 50f * air, 0f, 0f);
            for (int i = 0; i < tail.Length; i++)
                tail[i].Rot += new Vector3(i == 0 ? -28f : -8f, 0f, 0f) * air;

            // Carrying: legs tucked and gently dangling
            float dangle = Mathf.Sin(t * 3f) * 8f * held;
            Rot("leg_front_left", -18f * held + dangle, 0f, 0f);
            Rot("leg_front_right", -18f * held - dangle, 0f, 0f);
            Rot("leg_back_left", 22f * held - dangle, 0f, 0f);
            Rot("leg_back_right", 22f * held + dangle, 0f, 0f);
            Rot("neck", -12f * held, 0f, 0f);
            for (int i = 0; i < tail.Length; i++)
                tail[i].Rot += new Vector3(i == 0 ? -110f : -9f, Mathf.Sin(t * 2f - i * 0.4f) * 6f, 0f) * held;

            // Sit: the body pitches about a pivot near the hips and drops, the front legs reach
            // forward and the back legs fold. Each tail segment gets its own sit offset.
            Quaternion body = Quaternion.Euler(-SitAngle * sit, 0f, 0f);
            Rot("body", -SitAngle * sit, 0f, 0f);
            Move("body", 0f, -SitDrop * sit, 0f);
            // Adds the translation p − R·p, where R is only the sit pitch, so that pitch pivots at
            // SitPivot instead of the body's own origin.
            if (bones.TryGetValue("body", out Bone bodyBone)) bodyBone.Pos += SitPivot - body * SitPivot;
            Rot("leg_front_left", 26f * sit, 0f, 0f);
            Rot("leg_front_right", 26f * sit, 0f, 0f);
            Rot("leg_back_left", -52f * sit, 0f, -8f * sit);
            Rot("leg_back_right", -52f * sit, 0f, 8f * sit);
            Rot("neck", 18f * sit, 0f, 0f);
            Rot("head", 12f * sit, 0f, 0f);
            for (int i = 0; i < tail.Length; i++)
            {
                int idx = Mathf.Min(i, TailSitPitch.Length - 1);
                tail[i].Rot += new Vector3(TailSitPitch[idx], TailSitYaw[idx], 0f) * sit;
            }

            // Run: alternating diagonal pairs, body bob and sway, tail streaming back
            float swing = Mathf.Lerp(26f, 42f, s.Run) * run;
            // Front-left moves with back-right, and front-right moves with back-left, in opposite
            // phase.
            float stride = Mathf.Sin(s.Cycle);
            Rot("leg_front_left", stride * swing, 0f, 0f);
            Rot("leg_back_right", stride * swing, 0f, 0f);
            Rot("leg_front_right", -stride * swing, 0f, 0f);
            Rot("leg_back_left", -stride * swing, 0f, 0f);
            // Taking the absolute value makes the body bob twice per stride cycle.
            Move("body", 0f, Mathf.Abs(stride) * Mathf.Lerp(0.35f, 0.8f, s.Run) * run, 0f);
            Rot("body", Mathf.Sin(s.Cycle * 2f) * 1.5f * run, 0f, Mathf.Sin(s.Cycle) * 2f * run);
            Rot("neck", -Mathf.Sin(s.Cycle * 2f) * 2.5f * run, 0f, 0f);
            for (int i = 0; i < tail.Length; i++)
            {
                if (i == 0) tail[i].Rot.x += 12f * run;
                tail[i].Rot.y += Mathf.Sin(t * 5f - i * 0.7f) * 5f * run;
            }

            // Idle: breathing, an occasional glance, and a tail that sways around
            Move("body", 0f, Mathf.Sin(t * 2.4f) * 0.12f * idle, 0f);
            float gazeX = (Mathf.Sin(t * 0.37f) * 22f + Mathf.Sin(t * 1.13f) * 6f) * idle;
            float gazeY = Mathf.Sin(t * 0.53f + 1f) * 6f * idle;
            Rot("neck", gazeY * 0.4f, gazeX * 0.4f, 0f);
            Rot("head", gazeY * 0.6f, gazeX * 0.6f, Mathf.Sin(t * 0.29f) * 5f * idle);

            // Sitting cuts the idle tail sway to 40 percent, and being held or airborne removes
            // it.
            float tailIdle = idle * (1f - 0.6f * sit) * (1f - held) * (1f - air);
            for (int i = 0; i < tail.Length; i++)
            {
                tail[i].Rot.y += Mathf.Sin(t * 1.7f - i * 0.5f) * (4f + i * 1.5f) * tailIdle;
                if (i == 0) tail[i].Rot.x += Mathf.Sin(t * 0.9f) * 4f * tailIdle;
            }
            // Both are timed by DeltaTime rather than s.Time, and they run after the posture
            // layers so their offsets add on top.
            EarFlick(s.DeltaTime);
            Blink(s.DeltaTime);

            foreach (Bone b in bones.Values)
            { b.T.localPosition = b.RestPos + b.Pos; b.T.localRotation = b.RestRot * Quaternion.Euler(b.Rot); }
        }

        /// <summary>
        /// When the countdown expires, the next interval is drawn from 2.5 to 7 seconds, and a
        /// 0.3-second flick starts on a random ear.
        /// </summary>
        private void EarFlick(float dt)
        {
            nextEarFlick -= dt;
            if (nextEarFlick <= 0f)
            {
                nextEarFlick = UnityEngine.Random.Range(2.5f, 7f);
                earFlickTimer = 0.3f;
                earFlickSide = UnityEngine.Random.value < 0.5f ? "ear_left" : "ear_right";
            }
            if (earFlickTimer <= 0f) return;
            earFlickTimer -= dt;
            // Over 0.3 seconds u runs one full sine period, so the ear rolls one way and back
            // while the absolute value dips the pitch in both halves; mirror flips the roll for
            // the right ear.
            float u = Mathf.Sin(Mathf.Clamp01(1f - earFlickTimer / 0.3f) * Mathf.PI * 2f);
            float mirror = earFlickSide == "ear_left" ? 1f : -1f;
            Rot(earFlickSide, -8f * Mathf.Abs(u), 0f, 18f * u * mirror);
        }

        private void Blink(float dt)
        {
            // With no eyes, the blink countdown is not advanced at all.
            if (eyes.Length == 0) return;
            nextBlink -= dt;
            if (nextBlink <= 0f) { nextBlink = UnityEngine.Random.Range(2.5f, 6f); blinkTimer = 0.14f; }
            float open = 1f;
            if (blinkTimer > 0f)
            {
                blinkTimer -= dt;
                // Over 0.14 seconds the half-sine takes open from 1 down to 0.15 and back to 1.
                open = Mathf.Lerp(1f, 0.15f, Mathf.Sin(Mathf.Clamp01(1f - blinkTimer / 0.14f) * Mathf.PI));
            }
            // Eye scale is written directly every frame, with open = 1 restoring the rest scale,
            // because Bone offsets do not cover scale.
            foreach (Bone e in eyes) e.T.localScale = new Vector3(e.RestScale.x, e.RestScale.y * open, e.RestScale.z);
        }

        private void Rot(string name, float x, float y, float z) { if (bones.TryGetValue(name, out Bone b)) b.Rot += new Vector3(x, y, z); }
        private void Move(string name, float x, float y, float z) { if (bones.TryGetValue(name, out Bone b)) b.Pos += new Vector3(x, y, z); }
        private static float Smooth(float x) => x * x * (3f - 2f * x);
    }
}
