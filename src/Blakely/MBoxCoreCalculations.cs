/*
 * Computes the total-field magnetic response of a rectangular prism of uniform susceptibility,
 * magnetised along the regional field. LoadAllRequiredProperties must run before
 * InitializeCalculationCore. Initialization forms M from susceptibility and field strength, and
 * builds six coefficients from the direction cosines of the magnetisation and of the field. It
 * aborts if the observation elevations fall within the prism's depth range. Each cell response
 * evaluates a corner formula at the depth of each horizontal face and subtracts the two results,
 * with Y mirrored through the base class flag.
 */
using System;
using Ixritra.GX.Controls.Helpers;
using GeoEngine.Core.GXNet;
using Spatial.Geometry;

namespace Ixritra.GravityAndMagneticsModeling.Blakely
{
    [Translation("core", "GX/GMSYS-3D")]
    public class MBoxCoreCalculations : BoxCalculationsCore
    {
        private double fm1;
        private double fm2;
        private double fm3;
        private double fm4;
        private double fm5;
        private double fm6;

        private double M { get; set; }
        private double MagneticInclination { get; set; }
        private double MagneticDeclination { get; set; }
        private double Susc { get; set; }
        private double Theta { get; set; }
        private double RegionalMagneticFieldInclination { get; set; }
        private double RegionalMagneticDeclination { get; set; }
        private double RegionalMagneticFieldStrength { get; set; }

        public MBoxCoreCalculations()
        {
            // The formula's y axis points south, so the geometry is mirrored in Y.
            NeedToInverseYDirection = true;
        }

        public override void LoadAllRequiredProperties(string gxParameterGroup)
        {
            base.LoadAllRequiredProperties(gxParameterGroup);

            Susc = CSYS.rGetReal(gxParameterGroup, "SUSCEPTIBILITY_DOUBLE");
            RegionalMagneticFieldInclination = CSYS.rGetReal(gxParameterGroup, "REGIONAL_FIELD_INCLINATION_DOUBLE");
            RegionalMagneticDeclination = CSYS.rGetReal(gxParameterGroup, "REGIONAL_FIELD_DECLINATION_DOUBLE");
            RegionalMagneticFieldStrength = CSYS.rGetReal(gxParameterGroup, "REGIONAL_FIELD_STRENGTH_DOUBLE");
            // The azimuth is fixed at 90 degrees. The magnetisation direction is set equal to the
            // regional field, so only induced magnetisation is modelled.
            Theta = 90.0;
            MagneticInclination = RegionalMagneticFieldInclination;
            MagneticDeclination = RegionalMagneticDeclination;
            // After the swap, TopLeft.Z holds PRISM_Z2 and BottomRight.Z holds PRISM_Z1.
            double swap = this.Prism.TopLeft.Z;
            this.Prism.TopLeft.Z = this.Prism.BottomRight.Z;
            this.Prism.BottomRight.Z = swap;
        }

        public override void InitializeCalculationCore()
        {
            // Convert mu to Tesla.
            M = (Susc * RegionalMagneticFieldStrength) / 1.0E8;
            // Both calls use the same angles, so the two cosine sets are identical. With azimuth
            // 90, the X and Y cosines use declination minus 90 degrees.
            double dirCosineOfA, dirCosineOfB, dirCosineOfC;
            DirectionCosines.Calculate(MagneticInclination, MagneticDeclination, Theta, out dirCosineOfA, out dirCosineOfB, out dirCosineOfC);

            double directionCosineOfFieldDirX, directionCosineOfFieldDirY, directionCosineOfFieldDirZ;
            DirectionCosines.Calculate(RegionalMagneticFieldInclination, RegionalMagneticDeclination, Theta, out directionCosineOfFieldDirX, out directionCosineOfFieldDirY, out directionCosineOfFieldDirZ);

            // Because both vectors are the same unit vector, fm4+fm5+fm6 = 1, and fm1, fm2 and fm3
            // are each twice a cross product of cosines.
            fm1 = (dirCosineOfA * directionCosineOfFieldDirY + dirCosineOfB * directionCosineOfFieldDirX);
            fm2 = (dirCosineOfA * directionCosineOfFieldDirZ + dirCosineOfC * directionCosineOfFieldDirX);
            fm3 = (dirCosineOfB * directionCosineOfFieldDirZ + dirCosineOfC * directionCosineOfFieldDirY);
            fm4 = (dirCosineOfA * directionCosineOfFieldDirX);
            fm5 = (dirCosineOfB * directionCosineOfFieldDirY);
            fm6 = (dirCosineOfC * directionCosineOfFieldDirZ);

            // The check uses minElevation and maxElevation as they stand at this call. After
            // loading, both equal Elevation.
            CheckIfWeCanComputeResult();
        }

        private void CheckIfWeCanComputeResult()
        {
            if (!(IsObservationElevationAbovePrism() || IsObservationElevationBelowPrism()))
            {
                CSYS.Abort(_("Observation elevation cannot be inside the prism."));
            }
        }

        public override Double CalculateCellResponse(IPoint observationPoint)
        {
            // The response at the TopLeft.Z face depth minus the response at the BottomRight.Z
            // face depth gives the response of the slab between them.
            double topPrismResponse = MagneticResponseOfInfinitelyLongPrism(observationPoint, Prism.TopLeft.Z);
            double bottomPrismResponse = MagneticResponseOfInfinitelyLongPrism(observationPoint, Prism.BottomRight.Z);

            return (topPrismResponse - bottomPrismResponse);
        }

        private double MagneticResponseOfInfinitelyLongPrism(IPoint observationPoint, double elevation)
        {
            double[] dx = new double[2];
            double[] dy = new double[2];

            dx[0] = Prism.TopLeft.X - observationPoint.X;
            dx[1] = Prism.BottomRight.X - observationPoint.X;
            dy[0] = Prism.TopLeft.Y - observationPoint.Y;
            dy[1] = Prism.BottomRight.Y - observationPoint.Y;
            // Only the size of the vertical distance is used, so a point above and a point below
            // at equal distance give the same term. This is why initialization requires the
            // observations to lie wholly on one side.
            double dz = Math.Abs(elevation - observationPoint.Z);
            double uGrid = calculateFormula(dx[0], dy[0], dz) - calculateFormula(dx[0], dy[1], dz);
            uGrid += calculateFormula(dx[1], dy[1], dz) - calculateFormula(dx[1], dy[0], dz);
            // M is susceptibility times field strength divided by 1.0E8; the result is then
            // multiplied by 100.
            uGrid = uGrid * M * 100;

            return uGrid;
        }

        private double calculateFormula(double dx, double dy, double dz)
        {
            // A point exactly above a corner would give r equal to dz, or 0. Both horizontal
            // offsets move to 0.01 to keep the terms defined. A zero depth with one zero offset is
            // nudged the same way.
            if (dx == 0.0 && dy == 0.0) { dx = dy = 0.01; }
            if (dz == 0.0)
                if (dx == 0.0 || dy == 0.0) dz = 0.01;
            double dxx = dx * dx;
            double dyy = dy * dy;
            double dzz = dz * dz;
            double dyz = dyy + dzz;
            double r = Math.Sqrt(dxx + dyz);
            double rdz = r * dz;
            double dxy = dx * dy;
            // As dx approaches r, the ratio tends to zero, and a zero, negative or NaN ratio
            // becomes MinValueToUse before the log.
            double rx = (r - dx) / (r + dx);
            if ((rx <= 0.0) || (Double.IsNaN(rx))) rx = MinValueToUse;
            double ry = (r - dy) / (r + dy);
            if ((ry <= 0.0) || (Double.IsNaN(ry))) ry = MinValueToUse;
            double a3 = (dxx + rdz + dzz);
            if ((a3 <= 0.0) || (Double.IsNaN(a3))) a3 = MinValueToUse;
            // The dxx terms cancel, so this equals dy² + dz² + r·dz.
            double a4 = (dxx + dyz + rdz - dxx);
            if ((a4 <= 0.0) || (Double.IsNaN(a4))) a4 = MinValueToUse;
            // The log terms use fm1, fm2 and fm3, the atan terms use fm4, fm5 and fm6, and their
            // sum is the corner value.
            double resLog = (fm3 * Math.Log(rx) + fm2 * Math.Log(ry)) / 2.0 - fm1 * Math.Log(r + dz);
            double resArg = -fm4 * (Math.Atan2(dxy, a3)) - fm5 * (Math.Atan2(dxy, a4)) + fm6 * (Math.Atan2(dxy, rdz));

            return (resLog + resArg);
        }
    }
}
