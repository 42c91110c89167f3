namespace CatCompanion
{
    /// <summary>What the cat is doing this frame, filled by CatFollower for the rig.</summary>
    internal struct CatAnimState
    {
        /// <summary>Stride phase in radians.</summary>
        public float Cycle;
        // Weights in 0..1: walking, walk-to-run blend, sitting, being held, being airborne.
        public float Move, Run, Sit, Held, Air;
        /// <summary>Smoothed vertical speed in m/s.</summary>
        public float VerticalSpeed;
        public float Time, DeltaTime;
    }
}
