/*
 * Builds a gravity grid for a layer bounded by a top and a bottom elevation grid. Each grid cell
 * whose top and bottom differ becomes a prism one cell wide. Its response at every node, with
 * observation heights taken from InputGridFileName, is added into an accumulator pager. If
 * SlabThickness is positive, the accumulator is first set to a Bouguer slab value minus the
 * response of a finite slab prism. Callers set TopGrid, BottomGrid, InputGridFileName,
 * OutputGridFileName, Rho and SlabThickness before Calculate.
 */
using Ixritra.GX.Controls.Helpers;
using GeoEngine.Core.GXNet;
using Ixritra.GravityAndMagneticsModeling.Core.Gravity;
using Ixritra.Desktop.GXNet;
using System;
using System.Diagnostics;
using System.Globalization;
using Spatial.Geometry;

namespace Ixritra.GravityAndMagneticsModeling.Blakely
{
    public class GboxDriverForGrids : GBoxCoreCalculations
    {
        public string TopGrid { get; set; }
        public string BottomGrid { get; set; }

        public double SlabThickness { get; set; }

        CPG topGridPg;
        CPG bottomGridPg;
        CPG accumulateCalculateGridPager;

        CVV topVV;
        CVV bottomVV;


        /// <summary>
        /// Each non-empty cell runs a full pass over the grid, so the cost grows with (nX·nY)². A
        /// 100×100 grid needs up to 10,000 passes of 10,000 points each.
        /// </summary>
        public void Calculate()
        {
            DateTime startTime = DateTime.Now;
            Prism = new Prism();
            // The node count, spacing and origin all come from InputGridFileName. Top and bottom
            // rows are read with this nX and nY, so the three grids are expected to share
            // dimensions.
            GetInputGridProperties();

            CreateTopAndBottomGridPagers();
            accumulateCalculateGridPager = CPG.Create(InputGridProperties.nY, InputGridProperties.nX, (Int32)GS_TYPE.GS_DOUBLE);
            // Zeroing the accumulator lets each cell contribution be added without a separate
            // first case.
            CPGU.FillValue(accumulateCalculateGridPager, 0.0);

            // With zero or negative thickness, no slab seeding runs and the accumulator stays at
            // zero.
            if (SlabThickness > 0.0)
            {
                ComputeBouguerRegionalCorrection();
            }
            topVV = CVV.CreateExt((Int32)GS_TYPE.GS_DOUBLE, InputGridProperties.nX);
            bottomVV = CVV.CreateExt((Int32)GS_TYPE.GS_DOUBLE, InputGridProperties.nX);

            // Set the gx into progress mode, and set a progress bar message
            if (CSYS.iInteractive() == 1)
            {
                CSYS.Progress(1);
                CSYS.ProgName(_("Space domain gravity calculations."), 1);
            }

            for (int i = 0; i < InputGridProperties.nY; i++)
            {
                // Each prism spans half a cell either side of the node. With Y0=1000, dY=50 and
                // i=2, it runs from 1075 to 1125.
                double prismMinY = InputGridProperties.Y0 + i * InputGridProperties.dY - (InputGridProperties.dY * 0.5);
                double prismMaxY = InputGridProperties.Y0 + i * InputGridProperties.dY + (InputGridProperties.dY * 0.5);

                topGridPg.ReadRow(i, 0, 0, topVV);
                bottomGridPg.ReadRow(i, 0, 0, bottomVV);
                for (int j = 0; j < InputGridProperties.nX; j++)
                {
                    // The top grid value goes into TopLeft.Z and the bottom grid value into
                    // BottomRight.Z.
                    double prismMaxZ = topVV.rGetReal(j);
                    double prismMinZ = bottomVV.rGetReal(j);

                    // Equal top and bottom mean zero thickness, so the cell is skipped and the
                    // accumulator is unchanged.
                    if (prismMaxZ != prismMinZ)
                    {
                        double prismMinX = InputGridProperties.X0 + j * InputGridProperties.dX - (InputGridProperties.dX * 0.5);
                        double prismMaxX = InputGridProperties.X0 + j * InputGridProperties.dX + (InputGridProperties.dX * 0.5);

                        Prism.TopLeft.X = prismMinX;
                        Prism.TopLeft.Y = prismMinY;
                        Prism.TopLeft.Z = prismMaxZ;
                        Prism.BottomRight.X = prismMaxX;
                        Prism.BottomRight.Y = prismMaxY;
                        Prism.BottomRight.Z = prismMinZ;

                        // Interactive mode is switched off around the inner full-grid pass so it
                        // does not take over the outer progress bar. It is then set back to what
                        // it was before.
                        Int32 interactive = CSYS.iInteractive();
                        CSYS.SetInteractive(0);
                        // This call creates fresh input and calculation pagers and rescales the
                        // prism by the grid units. It fills calculateGridPager, which the next
                        // step adds in.
                        CalculateGridResponseGivenInputGrid(0, InputGridProperties.nY);
                        CSYS.SetInteractive(interactive);
                        AddCellContributionToAccumulatorPager();
                    }
                    // Disposes the per-pass pagers and the projection. The next
                    // CalculateGridResponseGivenInputGrid call creates them again.
                    RelaseAllResources();
                }
                // update progress status.
                if (CSYS.iInteractive() == 1)
                {
                    // The row shown is zero-based, so the first row reads 0 of nY.
                    String progressMessage = String.Format(_("Space domain calc. row: {0}/{1}"), i, InputGridProperties.nY);
                    CSYS.ProgName(progressMessage, 0);
                    CSYS.ProgUpdateL(i, InputGridProperties.nY);
                }
            }
            // Progress is switched off here whether or not the session is interactive.
            CSYS.Progress(0);

            // The accumulator is written before any pager is disposed, because WriteOutputGrid
            // reads it.
            WriteOutputGrid();
            accumulateCalculateGridPager.Dispose();
            topGridPg.Dispose();
            bottomGridPg.Dispose();
            topVV.Dispose();
            bottomVV.Dispose();
            DateTime endTime = DateTime.Now;

            // The whole elapsed time in minutes.
            string traceMessage = string.Format(_("Gbox for {0} x {1} grid took {2}"), InputGridProperties.nY, InputGridProperties.nX, (endTime - startTime).TotalMinutes);
            Trace.TraceInformation(traceMessage);
        }

        private void WriteOutputGrid()
        {
            // The output takes its size, spacing, origin and rotation from the input grid; no
            // projection is set on it.
            PagerToGrid(accumulateCalculateGridPager, OutputGridFileName);
        }

        private void PagerToGrid(CPG pager, string filename)
        {
            using (CIMG image = CIMG.CreateNewFile((Int32)GS_TYPE.GS_DOUBLE, 1, InputGridProperties.nX, InputGridProperties.nY,
                                filename))
            {
                image.SetInfo(InputGridProperties.dX, InputGridProperties.dY,
                                InputGridProperties.X0, InputGridProperties.Y0,
                                InputGridProperties.Rotation);
                image.SetPG(pager);
            }
        }

        private void AddCellContributionToAccumulatorPager()
        {
            // The pager names "ac" and "calc" must match the formula text. Each node of the
            // accumulator gains the matching node of the latest cell response.
            CPGEXP expression = CPGEXP.Create();
            expression.AddPager(accumulateCalculateGridPager, "ac");
            expression.AddPager(calculateGridPager, _n("calc"));
            expression.DoFormula(_n("ac = ac + calc;"), 1024);
            expression.Dispose();
        }

        private void ComputeBouguerRegionalCorrection()
        {
            ComputeLocalBouguerContribution();
            // The thickness is in grid units; the pass above has read their scale to metres.
            double gSlab = BouguerCorrection.GetGravityResponse(Rho, SlabThickness * inputGridUnitsToMeters);
            // This replaces the zero fill completely, so it must run before the prism loop adds
            // any cell.
            SeedAcumulatorWithTheDifference(gSlab);
        }

        /// <summary>
        /// Sets each node to gSlab minus the finite slab response there. With gSlab=2.0 and
        /// calc=1.5, the node starts at 0.5.
        /// </summary>
        private void SeedAcumulatorWithTheDifference(double gSlab)
        {
            CPGEXP expression = CPGEXP.Create();
            expression.AddPager(accumulateCalculateGridPager, "ac");
            expression.AddPager(calculateGridPager, _n("calc"));
            // gSlab is formatted into the expression text with the invariant culture, so its
            // decimal separator is a point whatever the machine's culture.
            expression.DoFormula(string.Format(CultureInfo.InvariantCulture, _n("ac = {0} - calc;"), gSlab), 1024);
            expression.Dispose();
            expression = null;
        }

        private void ComputeLocalBouguerContribution()
        {
            // The slab prism must be set before the pass, because the pass reads Prism and scales
            // it by the grid units.
            SetPrismToLocalSlabVolume();
            CalculateGridResponseGivenInputGrid(0, InputGridProperties.nY);
        }

        private void SetPrismToLocalSlabVolume()
        {
            double inputGridMinZ = 0;
            double inputGridMaxZ = 0;

            // The slab rests on the lowest bottom-grid value and rises by SlabThickness. The
            // thickness is still in grid units here.
            bottomGridPg.Range(ref inputGridMinZ, ref inputGridMaxZ);

            // Half a cell is added at each end so the slab covers the outer edges of the edge
            // cells. With X0=0, dX=10 and nX=11, endx is 100 and the slab runs from −5 to 105.
            double dx = InputGridProperties.dX * 0.5;
            double dy = InputGridProperties.dY * 0.5;

            double origin_X = InputGridProperties.X0;
            double origin_Y = InputGridProperties.Y0;

            double endx = origin_X + (InputGridProperties.nX - 1) * InputGridProperties.dX;
            double endy = origin_Y + (InputGridProperties.nY - 1) * InputGridProperties.dY;

            // subtract half a cell from the origins
            this.Prism.TopLeft.X = origin_X - dx;
            this.Prism.TopLeft.Y = origin_Y - dy;
            // As in the cell prisms, TopLeft.Z holds the upper face and BottomRight.Z holds the
            // lower face.
            this.Prism.TopLeft.Z = inputGridMinZ + SlabThickness;
            // now to the bottom right ...
            this.Prism.BottomRight.X = endx + dx;
            this.Prism.BottomRight.Y = endy + dy;
            this.Prism.BottomRight.Z = inputGridMinZ;
        }

        private void CreateTopAndBottomGridPagers()
        {
            // Each grid is loaded once into a pager sized from its own file, and read row by row
            // in the loop.
            using (CIMG topGridImg = CIMG.CreateFile((Int32)GS_TYPE.GS_DOUBLE, TopGrid, 0))
            {
                topGridPg = CPG.Create(topGridImg.iNY(), topGridImg.iNX(), (Int32)GS_TYPE.GS_DOUBLE);
                topGridImg.GetPG(topGridPg);
            }
            using (CIMG bottomGridImg = CIMG.CreateFile((Int32)GS_TYPE.GS_DOUBLE, BottomGrid, 0))
            {
                bottomGridPg = CPG.Create(bottomGridImg.iNY(), bottomGridImg.iNX(), (Int32)GS_TYPE.GS_DOUBLE);
                bottomGridImg.GetPG(bottomGridPg);
            }
        }

        private void GetInputGridProperties()
        {
            InputGridProperties = new GridProperties();
            double dx = 0.0, dy = 0.0;
            double x0 = 0.0, y0 = 0.0;
            double rotation = 0.0;
            double min = 0.0;
            double max = 0.0;
            Int32 gridType = 0;
            Int32 channel = 0;
            Int32 nx = 0, ny = 0;

            CIMU.GridStat(InputGridFileName, ref gridType, ref nx, ref ny, ref dx, ref dy,
                ref channel, ref x0, ref y0, ref rotation, ref min, ref max);

            InputGridProperties.X0 = x0;
            InputGridProperties.Y0 = y0;
            InputGridProperties.Rotation = rotation;
            InputGridProperties.nX = nx;    // integer
            InputGridProperties.nY = ny;    // integer
            InputGridProperties.dX = dx;
            InputGridProperties.dY = dy;
        }
    }
}
