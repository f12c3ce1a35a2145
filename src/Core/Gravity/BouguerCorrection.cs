/*
 * Returns infinite-slab gravity as a constant times density times thickness; density 2.67 with
 * thickness 100 gives about 11.2.
 */
namespace Ixritra.GravityAndMagneticsModeling.Core.Gravity
{
    static class BouguerCorrection
    {
        private const double BouguerConstant = 0.04193;

        public static double GetGravityResponse(double density, double thickness)
        {
            return BouguerConstant * density * thickness;
        }
    }
}
