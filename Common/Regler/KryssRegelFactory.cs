/*
 * Hands out new IKryssRegel objects, each a fresh KryssRegel.
 */
namespace Common.Regler
{
    public static class KryssRegelFactory
    {
        public static IKryssRegel Create()
        {
            return new KryssRegel();
        }
    }
}
