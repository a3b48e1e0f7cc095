/*
 * Holds only public fields with no logic, so other code sets and reads every value, including Dead
 * and Alpha.
 */
namespace BetterBlood;

/// <summary>Pointer to one stain's vertex/index run inside a <see cref="StainBatch"/> mesh, plus everything needed to age and fade it individually.</summary>
internal sealed class BakedStain
{
    public StainBatch Batch;
    public int V0, VN, I0, IN;
    public float Born;
    public float Light;
    public float Alpha = 1f;
    public bool Speck;
    public bool Dead;
}
