/*
 * Computes the gravity response of a rectangular prism of uniform density and plugs it into the
 * base class grid loops through CalculateCellResponse. The raw result is a signed sum over the
 * prism's eight corners of atan and log terms, built from the offsets between each corner and the
 * observation point. That sum is then scaled by Rho, the SI gravitational constant and 1.0E8.
 * GetGravityResponseOfPrismAtObservationPoint replaces the shared Prism and returns the unscaled
 * sum.
 */
using System;
using Ixritra.GX.Controls.Helpers;
using GeoEngine.Core.GXNet;
using Spatial.Geometry;
using Ixritra.GravityAndMagneticsModeling.Core.Gravity;

namespace Ixritra.GravityAndMagneticsModeling.Blakely
{
    public class GBoxCoreCalculations : BoxCalculationsCore
    {
        public const double PF_GRAVITATIONAL_CONSTANT_SI = 6.67428E-11;
        public const double PF_GRAVITATIONAL_CONSTANT_CGS = 6.67428E-8;

        public double Rho { get; set; }

        public void LoadAllRequiredProperties()
        {
            LoadAllRequiredProperties("IXRITRA_GMS3D_GBOX");
        }

        public override void LoadAllRequiredProperties(string gxParameterGroup)
        {
            base.LoadAllRequiredProperties(gxParameterGroup);
            Rho = CSYS.rGetReal(gxParameterGroup, "DENSITY");
            Elevation = CSYS.rGetReal(gxParameterGroup, "ELEVATION_Z");
        }

        public override Double CalculateCellResponse(IPoint observationPoint)
        {
            return GravityResponseOfAPrism(observationPoint);
        }

        private double GravityResponseOfAPrism(IPoint observationPoint)
        {
            double fpRes = GravityResponseOfAPrism_Raw(observationPoint);

            // Rho is read in LoadAllRequiredProperties; until then it is zero, so every scaled
            // response is zero.
            return Rho * PF_GRAVITATIONAL_CONSTANT_SI * fpRes * 1.0E8;
        }

        public double GetGravityResponseOfPrismAtObservationPoint(Prism prismIn, IPoint observationPoint)
        {
            this.Prism = prismIn;
            // The raw sum has no density or constant applied. The passed prism stays in Prism for
            // every later call on this object.
            return GravityResponseOfAPrism_Raw(observationPoint);
        }

        private double GravityResponseOfAPrism_Raw(IPoint observationPoint)
        {
            double[] dX = new double[2];
            double[] dY = new double[2];
            double[] dZ = new double[2];
	
            // Each offset is the corner coordinate minus the observation coordinate; index 0 uses
            // TopLeft and index 1 uses BottomRight.
            dX[0] = -(observationPoint.X - Prism.TopLeft.X);
            dY[0] = -(observationPoint.Y - Prism.TopLeft.Y);
            dZ[0] = -(observationPoint.Z - Prism.TopLeft.Z);
            dX[1] = -(observationPoint.X - Prism.BottomRight.X);
            dY[1] = -(observationPoint.Y - Prism.BottomRight.Y);
            dZ[1] = -(observationPoint.Z - Prism.BottomRight.Z);

            return calculateFormula(dX, dY, dZ);
        }

        private static double calculateFormula(double[] dX, double[] dY, double[] dZ)
        {
            double result = 0.0;

            // Index 0 maps to −1 and index 1 to +1, so corner (1,1,1) adds with +1 and corner
            // (0,0,0) subtracts.
            short[] signs = { -1, 1 };

            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    for (int k = 0; k < 2; k++)
                    {
                        double r = Math.Sqrt(dX[i] * dX[i] + dY[j] * dY[j] + dZ[k] * dZ[k]);
                        Int32 sign = signs[i] * signs[j] * signs[k];
                        double zx = Math.Atan2(dX[i] * dY[j], dZ[k] * r);
                        // When dZ is negative, a negative atan2 angle is moved up by 2π, so the
                        // angle stays in one continuous range.
                        if ((zx < 0.0) && (dZ[k] < 0.0))
                        {
                            zx += 2 * Math.PI;
                        }
                        double logb1 = (r + dY[j]);
                        double logb2 = (r + dX[i]);
                        // A log argument that is zero, negative or NaN becomes MinValueToUse, so
                        // Log stays finite. This happens, for example, when r + dY is 0 because
                        // the point lies on the line through the corner in −Y.
                        if ((logb1 <= 0.0) || Double.IsNaN(logb1)) logb1 = MinValueToUse;
                        if ((logb2 <= 0.0) || Double.IsNaN(logb2)) logb2 = MinValueToUse;
                        logb1 = dX[i] * Math.Log(logb1);
                        logb2 = dY[j] * Math.Log(logb2);
                        zx = zx * dZ[k];
                        result += sign * (zx - logb1 - logb2);
                    }
                }
            }
            return result;
        }
    }
}
