namespace CatCompanion
{
    /// <summary>A rig that poses the cat's model each frame.</summary>
    internal interface ICatRig
    {
        void Animate(CatAnimState s);
    }
}
