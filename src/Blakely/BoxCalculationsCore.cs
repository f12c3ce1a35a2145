using System;
using System.Diagnostics;
using Ixritra.GX.Controls.Helpers;
using GeoEngine.Core.GXNet;
using Spatial.Geometry;

namespace Ixritra.GravityAndMagneticsModeling.Blakely
{
    /// <summary>
    /// <para>Blakely algorithm core compute calculations for a prism and can do grid calculations.
    /// To use this class, inherit from it and derive the CalculateCellResponse method.</para>
    /// </summary>
    [Translation("core", "GX/GMSYS-3D")]
    public class BoxCalculationsCore : TranslateClass
    {
        #region Properties

        /// <summary>
        /// <para>Sets the constant component used for calculations.</para>
        /// </summary>
        public double Elevation { get; set; }

        /// <summary>
        /// <para>Sets the input grid filename.</para>
        /// </summary>
        public string InputGridFileName { get; set; }

        /// <summary>
        /// <para>Sets the properties of the grid.</para>
        /// </summary>
        public GridProperties InputGridProperties { get; set; }

        /// <summary>
        /// <para>Sets the output grid filename.</para>
        /// </summary>
        public string OutputGridFileName { get; set; }

        /// <summary>
        /// <para>Sets the prism top left and bottom right coordinates.</para>
        /// </summary>
        public Prism Prism { get; set; }

        /// <summary>
        /// When true, the prism Y corners are swapped before the row loop and each observation Y
        /// is mirrored about the prism centre.
        /// </summary>
        protected bool NeedToInverseYDirection { get; set; }

        #endregion

        #region Fields

        /// <summary>
        /// <para>Pager for calculations</para>
        /// </summary>
        protected CPG calculateGridPager;
        /// <summary>
        /// <para>Input grid pager</para>
        /// </summary>
        protected CPG inputGridPager;
        /// <summary>
        /// Starts at 1 and stays 1 unless a projection with units is read from the input grid.
        /// </summary>
        protected double inputGridUnitsToMeters = 1;
        protected CIPJ projection;
        protected double maxElevation;
        protected double minElevation;

        /// <summary>
        /// Floor substituted for a non-positive or NaN logarithm argument so Math.Log never sees
        /// zero or a negative value.
        /// </summary>
        protected const double MinValueToUse = 0.00001;
        #endregion

        #region Methods

        /// <summary>
        /// <para>Calculate the response of a single cell at the observation point.</para>
        /// </summary>
        public virtual double CalculateCellResponse(IPoint point)
        {
            // Returns zero for the base class; derived classes supply the actual prism response.
            return 0.0;
        }

        /// <summary>
        /// <para>Calculate the grid response.</para>
        /// </summary>
        public virtual void CalculateGridResponse()
        {
            // Set the gx into progress mode, and set a progress bar message
            if (CSYS.iInteractive() == 1)
            {
                // Progress calls are made only in interactive mode, and the same check guards
                // turning progress off again.
                CSYS.Progress(1);
                CSYS.ProgName(_("Calculating ..."), 1);
            }

            // With no input grid every point sits at the constant Elevation; otherwise each point
            // takes its height from the input grid.
            if (string.IsNullOrEmpty(InputGridFileName))
            {
                // Covers all rows, 0 to nY exclusive.
                CalculateGridResponse(0, InputGridProperties.nY);
            }
            else
            {
                CalculateGridResponseGivenInputGrid(0, InputGridProperties.nY);
            }
            if (CSYS.iInteractive() == 1)
                CSYS.Progress(0);
        }

        /// <summary>
        /// <para>Calculate the grid response between selected rows.</para>
        /// </summary>
        public virtual void CalculateGridResponse(Int32 startRow, Int32 endRow)
        {
            // Create a VV to hold a row of data and init it
            CVV vvRow = CVV.CreateExt((Int32)GS_TYPE.GS_DOUBLE, InputGridProperties.nX);
            // The row buffer is memory based so the DoubleVector view can write straight into it.
            vvRow.MakeMemBased();
            DoubleVector dvRow = CGXNETCore.GetDoubleVV(vvRow, InputGridProperties.nX);
            // A new calculation pager is created on every call, replacing any earlier one.
            CreateCalculationPager();
            // With no input grid there is no projection to read, so coordinates are taken as
            // already in metres.
            inputGridUnitsToMeters = 1.0;
            // Scales the prism in place, so calling this twice applies the factor twice.
            Prism.ChangeByFactor(inputGridUnitsToMeters);

            // The swap is done once before the loop; calling this method again swaps the corners
            // back.
            if (NeedToInverseYDirection)
            {
                double swap = Prism.BottomRight.Y;
                Prism.BottomRight.Y = Prism.TopLeft.Y;
                Prism.TopLeft.Y = swap;
            }

            for (Int32 y = startRow; y < endRow; y++)
            {
                // Read a row of data
                calculateGridPager.ReadRow(y, 0, 0, vvRow);

                // Interpolate over the row
                // Y is taken from the grid origin plus row spacing, then scaled to metres like X
                // and Z.
                Double yValue = (InputGridProperties.Y0 + (InputGridProperties.dY * y)) * inputGridUnitsToMeters;
                if (NeedToInverseYDirection)
                {
                    // Mirrors the point about the prism centre, as the corners are mirrored.
                    yValue = Prism.TopLeft.Y + Prism.BottomRight.Y - yValue;
                }

                for (Int32 x = 0; x < InputGridProperties.nX; x++)
                {
                    IPoint observationPoint =
                                    new Point3D
                                    {
                                        X = inputGridUnitsToMeters * (InputGridProperties.X0 + (InputGridProperties.dX * x)),
                                        Y = yValue,
                                        Z = Elevation * inputGridUnitsToMeters
                                    };

                     dvRow[x] = this.CalculateCellResponse(observationPoint);
                }
                // Write a row of data
                calculateGridPager.WriteRow(y, 0, 0, vvRow);

                // update progress status.
                if (CSYS.iInteractive() == 1)
                {
                    // Reports progress as the row index out of endRow.
                    CSYS.ProgUpdateL(y, endRow);
                }
            }
            vvRow.Dispose();
        }

        /// <summary>
        /// <para>Calculate the grid response at the input grid elevation, one at a time.</para>
        /// </summary>
        public virtual void CalculateGridResponseGivenInputGrid(Int32 startRow, Int32 endRow)
        {
            // Both buffers start as null so the finally block can tell whether they were ever
            // created.
            CVV vvRow = null;
            CVV vvElevation = null;
            try
            {
                // The input grid pager must exist before the rows are read. Creating it also sets
                // min and max elevation from the grid range.
                CreateInputGridPager();
                CreateCalculationPager();

                // Must run before ChangeByFactor so the prism is scaled by the unit factor from
                // the grid projection.
                GetInputGridUnitsToMeters();

                // Changes the shared prism in place, so repeated calls keep multiplying it.
                Prism.ChangeByFactor(inputGridUnitsToMeters);

                // Create a VV to hold a row of response data and init it
                vvRow = CVV.CreateExt((Int32)GS_TYPE.GS_DOUBLE, InputGridProperties.nX);
                vvRow.MakeMemBased();
                DoubleVector dvRow = CGXNETCore.GetDoubleVV(vvRow, InputGridProperties.nX);
                // Create a VV to hold a row of elevation data and init it
                vvElevation = CVV.CreateExt((Int32)GS_TYPE.GS_DOUBLE, InputGridProperties.nX);
                vvElevation.MakeMemBased();
                DoubleVector dvElevation = CGXNETCore.GetDoubleVV(vvElevation, InputGridProperties.nX);

                if (NeedToInverseYDirection)
                {
                    double swap = Prism.BottomRight.Y;
                    Prism.BottomRight.Y = Prism.TopLeft.Y;
                    Prism.TopLeft.Y = swap;
                }

                for (Int32 y = startRow; y < endRow; y++)
                {
                    //set point to sample from
                    inputGridPager.ReadRow(y, 0, 0, vvElevation);
                    // The calculation pager is read only to fill the row buffer; every value in it
                    // is then overwritten.
                    calculateGridPager.ReadRow(y, 0, 0, vvRow);

                    // Interpolate over the row
                    Double yValue = (InputGridProperties.Y0 + (InputGridProperties.dY * y)) * inputGridUnitsToMeters;
                    if (NeedToInverseYDirection)
                    {
                        // Same mirroring about the prism centre as the constant elevation path.
                        yValue = Prism.TopLeft.Y + Prism.BottomRight.Y - yValue;
                    }

                    for (Int32 x = 0; x < InputGridProperties.nX; x++)
                    {
                        IPoint observationPoint =
                                        new Point3D
                                        {
                                            X = (InputGridProperties.X0 + (InputGridProperties.dX * x)) * inputGridUnitsToMeters,
                                            Y = yValue,
                                            Z = (dvElevation[x]) * inputGridUnitsToMeters
                                        };
                        dvRow[x] = this.CalculateCellResponse(observationPoint);
                    }
                    // Write a row of data
                    calculateGridPager.WriteRow(y, 0, 0, vvRow);

                    // update progress status.
                    if (CSYS.iInteractive() == 1)
                    {
                        // Progress is reported as the row index out of endRow.
                        CSYS.ProgUpdateL(y, endRow);
                    }
                }
            }
            catch (CERROR err)
            {
                // GX errors are traced and passed on, so the caller does not go on to write a
                // partly computed grid.
                Trace.Write(err);
                throw;
            }
            finally
            {
                // Only the two row buffers are disposed here; the pagers are kept for later output
                // and accumulation.
                if (vvRow != null)
                    vvRow.Dispose();
                if (vvElevation != null)
                    vvElevation.Dispose();
            }
        }

        public virtual void CreateCalculatedGrid()
        {
            CreateCalculatedGrid(OutputGridFileName);
        }

        public virtual void CreateCalculatedGrid(string fileName)
        {
            // The output grid takes its size, spacing, origin and rotation from
            // InputGridProperties, so it lines up with the calculation pager.
            CIMG image = CIMG.CreateNewFile((Int32)GS_TYPE.GS_DOUBLE, 1, InputGridProperties.nX, InputGridProperties.nY, fileName);
            image.SetInfo(InputGridProperties.dX, InputGridProperties.dY, InputGridProperties.X0, InputGridProperties.Y0, InputGridProperties.Rotation);
            // Must run after a calculation has created calculateGridPager.
            image.SetPG(calculateGridPager);

            // A projection exists only if an input grid was read; otherwise the grid is written
            // without one.
            if (projection != null)
                image.SetIPJ(projection);

            image.Dispose();
        }

        public virtual void CreateCalculationPager()
        {
            // Dimensions are given as rows then columns, nY by nX.
            calculateGridPager = CPG.Create(InputGridProperties.nY, InputGridProperties.nX, (Int32)GS_TYPE.GS_DOUBLE);
        }

        public virtual void CreateInputGridPager()
        {
            // The grid file is opened only long enough to copy its data into a pager.
            using (CIMG inputGrid = CIMG.CreateFile((Int32)GS_TYPE.GS_DOUBLE, InputGridFileName, 0))
            {
                inputGridPager = CPG.Create(inputGrid.iNY(), inputGrid.iNX(), (Int32)GS_TYPE.GS_DOUBLE);
                inputGrid.GetPG(inputGridPager);
                // Sets minElevation and maxElevation from the input grid, overriding the constant
                // elevation set at load time.
                inputGridPager.Range(ref minElevation, ref maxElevation);
            }
        }

        /// <summary>
        /// Use this function to set up things like an overall density or susceptibility used by the concrete classes.
        /// </summary>
        public virtual void InitializeCalculationCore()
        {

        }

        #region Properties Load

        /// <summary>
        /// <para>Loads all required parameters found in the .gap file and the gx parameter group.</para>
        /// </summary>
        public virtual void LoadAllRequiredProperties(string gxParameterGroup)
        {
            // One buffer is reused for both filename reads; each value is copied out before the
            // next read.
            string sTempStr = "";

            CSYS.GtString(gxParameterGroup, "OUTPUT_GRID_FILENAME", ref sTempStr);
            OutputGridFileName = sTempStr;

            CSYS.GtString(gxParameterGroup, "INPUT_GRID_FILENAME", ref sTempStr);
            InputGridFileName = sTempStr;

            LoadGridProperties(gxParameterGroup);
            LoadPrismProperties(gxParameterGroup);

            Elevation = CSYS.rGetReal(gxParameterGroup, "ELEVATION_Z");
            // Without an input grid the observation height range collapses to the single constant
            // elevation.
            minElevation = maxElevation = Elevation;

        }

        public virtual void LoadGridProperties(string gxParameterGroup)
        {
            InputGridProperties = new GridProperties();

            InputGridProperties.X0 = CSYS.rGetReal(gxParameterGroup, "ORIGIN_X_DOUBLE");
            InputGridProperties.Y0 = CSYS.rGetReal(gxParameterGroup, "ORIGIN_Y_DOUBLE");
            InputGridProperties.dX = CSYS.rGetReal(gxParameterGroup, "DX");
            InputGridProperties.dY = CSYS.rGetReal(gxParameterGroup, "DY");
            InputGridProperties.nX = CSYS.iGetInt(gxParameterGroup, "NX");
            InputGridProperties.nY = CSYS.iGetInt(gxParameterGroup, "NY");
            InputGridProperties.Rotation = CSYS.rGetReal(gxParameterGroup, "ROTATION");
        }

        public virtual void LoadPrismProperties(string gxParameterGroup)
        {
            Prism = new Prism();
	
            Prism.TopLeft.X = CSYS.rGetReal(gxParameterGroup, "PRISM_X1");
            Prism.TopLeft.Y = CSYS.rGetReal(gxParameterGroup, "PRISM_Y1");
            double z1 = CSYS.rGetReal(gxParameterGroup, "PRISM_Z1");

            Prism.BottomRight.X = CSYS.rGetReal(gxParameterGroup, "PRISM_X2");
            Prism.BottomRight.Y = CSYS.rGetReal(gxParameterGroup, "PRISM_Y2");
            double z2 = CSYS.rGetReal(gxParameterGroup, "PRISM_Z2");

            // Z values are read first and assigned last; TopLeft holds Z1 and BottomRight holds Z2
            // as given, with no ordering applied.
            Prism.TopLeft.Z = z1;
            Prism.BottomRight.Z = z2;
        }

        #endregion Properties Load

        /// <summary>
        /// <para>Releases any ixritra handles created during calls to this class.</para>
        /// </summary>
        public void RelaseAllResources()
        {
            // Disposes but does not null the fields, so calling this twice disposes the same
            // handles again.
            if (calculateGridPager != null) calculateGridPager.Dispose();
            if (inputGridPager != null) inputGridPager.Dispose();
            if (projection != null) projection.Dispose();
        }

        private void GetInputGridUnitsToMeters()
        {
            if (string.IsNullOrEmpty(InputGridFileName))
                return;
            CIMG inputImage = null;
            try
            {
                // The projection stays in the field for the output grid and is disposed in
                // RelaseAllResources.
                projection = CIPJ.Create();
                inputImage = CIMG.CreateFile((Int32)GS_TYPE.GS_DOUBLE, InputGridFileName, 0);
                inputImage.GetIPJ(projection);
                inputGridUnitsToMeters = 1.0;
                string szUnits = "";
                // Overwrites the factor with the projection unit scale to metres.
                projection.IGetUnits(ref inputGridUnitsToMeters, ref szUnits);
                
            }
            finally
            {
                if (inputImage != null)
                    inputImage.Dispose();
            }

        }

        /// <summary>
        /// True only when the whole observation height range lies at or below both prism Z faces.
        /// </summary>
        protected bool IsObservationElevationBelowPrism()
        {
            return (minElevation <= Prism.TopLeft.Z && minElevation <= Prism.BottomRight.Z &&
                    maxElevation <= Prism.TopLeft.Z && maxElevation <= Prism.BottomRight.Z);
        }

        /// <summary>
        /// True only when the whole observation height range lies at or above both prism Z faces.
        /// </summary>
        protected bool IsObservationElevationAbovePrism()
        {
            return (minElevation >= Prism.TopLeft.Z && minElevation >= Prism.BottomRight.Z &&
                    maxElevation >= Prism.TopLeft.Z && maxElevation >= Prism.BottomRight.Z);
        }

        #endregion

        #region Classes
        /// <summary>
        /// <para>Contains properties about a grid.</para>
        /// </summary>
        public class GridProperties
        {
            /// <summary>
            /// <para>Step size in X.</para>
            /// </summary>
            public double dX { get; set; }

            /// <summary>
            /// <para>Step size in Y.</para>
            /// </summary>
            public double dY { get; set; }

            /// <summary>
            /// <para>Grids size in X.</para>
            /// </summary>
            public Int32 nX { get; set; }

            /// <summary>
            /// <para>Grids size in Y.</para>
            /// </summary>
            public Int32 nY { get; set; }

            /// <summary>
            /// <para>Grids rotation.</para>
            /// </summary>
            public double Rotation { get; set; }

            /// <summary>
            /// <para>Grids origin X value.</para>
            /// </summary>
            public double X0 { get; set; }

            /// <summary>
            /// <para>Grids origin Y value.</para>
            /// </summary>
            public double Y0 { get; set; }
        }
        #endregion

    }
}
