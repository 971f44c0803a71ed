/*
 * Plain value records with no behaviour; the symmetry and one-colour flags are bytes rather than
 * bools.
 */
namespace VinylSystem.Jobs
{
    public struct LayerFragment
    {
        public int groupMask;
        public byte isSymmetry;
        public byte isOneColor;
    }

    public struct LayerBatch
    {
        public int offset;
        public int length;
        public int passId;
    }
}
