using GeoEngine.Core.GXNet;

namespace Ixritra.GravityAndMagneticsModeling.Blakely
{
    /// <summary>
    /// Entry points the GX host calls; each runs one calculation with the host's parameter block.
    /// </summary>
    public static class BlakelyGX
    {
        private const string GBoxParameterGroup = "IXRITRA_GMS3D_GBOX";
        private const string MBoxParameterGroup = "IXRITRA_GMS3D_MBOX";

        /// <summary>
        /// Gravity of a single prism.
        /// </summary>
        public static void GBox()
        {
            Run(new GBoxCoreCalculations(), GBoxParameterGroup);
        }

        /// <summary>
        /// Total-field magnetic anomaly of a single prism.
        /// </summary>
        public static void MBox()
        {
            Run(new MBoxCoreCalculations(), MBoxParameterGroup);
        }

        /// <summary>
        /// Gravity of the volume between a top and a bottom surface grid.
        /// </summary>
        public static void GBoxForGrids()
        {
            GboxDriverForGrids driver = new GboxDriverForGrids();
            driver.LoadAllRequiredProperties();

            string sTempStr = "";
            CSYS.GtString(GBoxParameterGroup, "TOP_GRID_FILENAME", ref sTempStr);
            driver.TopGrid = sTempStr;
            CSYS.GtString(GBoxParameterGroup, "BOTTOM_GRID_FILENAME", ref sTempStr);
            driver.BottomGrid = sTempStr;
            driver.SlabThickness = CSYS.rGetReal(GBoxParameterGroup, "SLAB_THICKNESS_DOUBLE");

            driver.Calculate();
        }

        private static void Run(BoxCalculationsCore calculations, string gxParameterGroup)
        {
            calculations.LoadAllRequiredProperties(gxParameterGroup);
            // The elevation range of an input grid must be loaded before InitializeCalculationCore.
            if (!string.IsNullOrEmpty(calculations.InputGridFileName))
                calculations.CreateInputGridPager();
            calculations.InitializeCalculationCore();
            calculations.CalculateGridResponse();
            calculations.CreateCalculatedGrid();
            calculations.RelaseAllResources();
        }
    }
}
