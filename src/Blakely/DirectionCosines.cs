/*
 * Converts an inclination, a declination and an azimuth, all in degrees, into the three direction
 * cosines of a unit vector: X is the horizontal part along the azimuth, Y is the horizontal part
 * across it, and Z comes from the inclination.
 */
using System;

namespace Ixritra.GravityAndMagneticsModeling.Blakely
{
    class DirectionCosines
    {
        private const double DegreeToRadians = 0.017453293;

        /// <summary>
        /// The outputs form a unit vector, because cos²I·(cos²(D−A)+sin²(D−A)) + sin²I = 1. For
        /// example, I=60, D=30 and A=30 take the equal-angle path and give X=0.5, Y=0, Z≈0.866.
        /// </summary>
        public static void Calculate(
            double inclination, double declination, double azimuth,
            out double componentX, out double componentY, out double componentZ)
        {
            inclination = inclination * DegreeToRadians;
            if (isInclinationVertical(inclination))
            {
                componentX = 0.0;
                componentY = 0.0;
                componentZ = 1.0;
                return;
            }
            
            declination = declination * DegreeToRadians;
            azimuth = azimuth * DegreeToRadians;
            // Only when the two are equal does the horizontal part lie wholly along X.
            if (isDeclinationSameAsAzimuth(declination, azimuth))
            {
                componentX = Math.Cos(inclination);
                componentY = 0.0;
                componentZ = Math.Sin(inclination);
                return;
            }

            // The general case: I=0, D=90, A=0 gives X=0, Y=1, Z=0, so a horizontal vector at
            // right angles to the azimuth lies wholly along Y.
            componentX = Math.Cos(inclination) * Math.Cos(declination - azimuth);
            componentY = Math.Cos(inclination) * Math.Sin(declination - azimuth);
            componentZ = Math.Sin(inclination);
        }

        private static bool isDeclinationSameAsAzimuth(double declination, double azimuth)
        {
            return declination == azimuth;
        }

        private static bool isInclinationVertical(double inclination)
        {
            return Math.Abs(90.0 - inclination) < 0.1;
        }
    }
}
