/*
 * Drives the BlakelyGX entries the way the host program does: each test writes an INI parameter
 * block into its own temporary folder, loads it through CSYS.LoadParameters, calls GBox, MBox or
 * GBoxForGrids, and reads the text output grid back as rows of numbers. Expected values come from
 * point-mass and Bouguer-slab formulas, a sum of induced dipoles, or a second run of the same body
 * in other units or through another entry. CSYS keeps one static parameter block and interactive
 * flag, and one test sets the thread culture, so each test reloads parameters before every entry
 * call and restores those settings afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GeoEngine.Core.GXNet;
using Ixritra.GravityAndMagneticsModeling.Blakely;
using Spatial.Geometry;
using Xunit;

namespace Ixritra.GravityAndMagneticsModeling.Tests
{
    /// <summary>
    /// Runs the entries as the host does: a parameter block loaded from a file, grids on disk.
    /// The expected values come from direct sums of point masses or dipoles, not from the code.
    /// </summary>
    public class BlakelyGXTests : IDisposable
    {
        /// <summary>
        /// Must match the group names BlakelyGX reads; a name outside the loaded group reads as ""
        /// in GtString and as 0 in rGetReal and iGetInt.
        /// </summary>
        private const string GBox = "IXRITRA_GMS3D_GBOX";
        private const string MBox = "IXRITRA_GMS3D_MBOX";
        /// <summary>
        /// Gravitational constant in SI units, used only for the point-mass check.
        /// </summary>
        private const double G = 6.67428E-11;

        /// <summary>
        /// A fresh folder for each test instance, so one test's grid and parameter files never meet
        /// another's.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Removes the folder together with every grid and parameters.ini written into it.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string In(string name)
        {
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// Writes "[group]" and then one NAME=value line per pair in the invariant culture, so
        /// ("DENSITY", 2.67) becomes "DENSITY=2.67" for CSYS's invariant parse whatever the thread
        /// culture is; LoadParameters clears the old block first, so each call replaces all
        /// parameters rather than adding to them.
        /// </summary>
        private void LoadParameters(string group, params (string Name, object Value)[] parameters)
        {
            IEnumerable<string> lines = parameters.Select(p => p.Name + "=" + Convert.ToString(p.Value, CultureInfo.InvariantCulture));
            File.WriteAllLines(In("parameters.ini"), new[] { "[" + group + "]" }.Concat(lines));
            CSYS.LoadParameters(In("parameters.ini"));
        }

        /// <summary>
        /// layout is "dx dy x0 y0 rotation unit metresPerUnit".
        /// </summary>
        private string WriteGrid(string name, int nx, int ny, string layout, Func<int, int, double> value)
        {
            // The header starts with nx and ny, and layout supplies the other seven fields that
            // CIMG.CreateFile reads.
            List<string> lines = new List<string> { nx + " " + ny + " " + layout };
            // Row 0 is written first, which CIMG places at y0; the "R" format lets each value read
            // back exactly.
            for (int row = 0; row < ny; row++)
                lines.Add(string.Join(" ", Enumerable.Range(0, nx).Select(column => value(row, column).ToString("R", CultureInfo.InvariantCulture))));
            File.WriteAllLines(In(name), lines);
            return In(name);
        }

        private double[][] ReadGrid(string name)
        {
            // Skips the header line and splits on single spaces, the separator CIMG writes, giving
            // [row][column] with row 0 at y0.
            return File.ReadAllLines(In(name)).Skip(1)
                .Select(line => line.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        }

        /// <summary>
        /// Every test passes the top as Z1 and the bottom as Z2.
        /// </summary>
        private static (string, object)[] Prism(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            return new (string, object)[] { ("PRISM_X1", x1), ("PRISM_Y1", y1), ("PRISM_Z1", z1), ("PRISM_X2", x2), ("PRISM_Y2", y2), ("PRISM_Z2", z2) };
        }

        private static (string, object)[] Layout(double x0, double y0, double dx, double dy, int nx, int ny)
        {
            return new (string, object)[] { ("ORIGIN_X_DOUBLE", x0), ("ORIGIN_Y_DOUBLE", y0), ("DX", dx), ("DY", dy), ("NX", nx), ("NY", ny) };
        }

        [Fact]
        public void GBoxPeaksOverThePrismAndFarAboveIsThePointMass()
        {
            // The prism is centred under node (100, 50): column 2, row 1.
            (string, object)[] prism = Prism(50, 0, -100, 150, 100, -200);
            // Nodes lie at x, y = 0, 50, ..., 200 at elevation 0, which is 100 m above the prism's
            // top; the prism's centre (100, 50) is itself a node.
            LoadParameters(GBox, Layout(0, 0, 50, 50, 5, 5).Concat(prism).Concat(new (string, object)[] {
                ("DENSITY", 2.67), ("ELEVATION_Z", 0), ("OUTPUT_GRID_FILENAME", In("near.grd")) }).ToArray());
            BlakelyGX.GBox();
            double[][] near = ReadGrid("near.grd");
            double peak = near.SelectMany(row => row).Max();
            Assert.True(peak > 0);
            // The largest value must be exactly the one at row 1, column 2, not merely a value at
            // a nearby node.
            Assert.Equal(peak, near[1][2]);

            // A single node straight above the prism's centre at 3000 m, where the 100 m cube acts
            // almost like a point mass.
            LoadParameters(GBox, Layout(100, 50, 50, 50, 1, 1).Concat(prism).Concat(new (string, object)[] {
                ("DENSITY", 2.67), ("ELEVATION_Z", 3000), ("OUTPUT_GRID_FILENAME", In("far.grd")) }).ToArray());
            BlakelyGX.GBox();
            // Mass is 2670 kg/m³ (2.67 g/cm³) times 10^6 m³, and the distance to the centre is
            // 3000 − (−150) = 3150 m; 1.0E5 turns m/s² into mGal, giving about 0.0018 mGal, and
            // the 1% tolerance allows for the prism's finite size.
            double pointMass = G * 2670 * 100 * 100 * 100 / Math.Pow(3150, 2) * 1.0E5;
            Assert.Equal(pointMass, ReadGrid("far.grd")[0][0], pointMass * 0.01);
        }

        [Fact]
        public void GBoxOnAGridInFeetGivesTheSameMgalAsTheLayoutInMetres()
        {
            // The first pass uses plain numbers in feet; the second describes the same body and
            // nodes in metres, with every length times 0.3048.
            foreach ((string unit, double scale) in new[] { ("ft 0.3048", 1.0), ("m 1", 0.3048) })
            {
                string name = unit.Split(' ')[0];
                // Header fields dx dy x0 y0 rotation: 100 100 −200 −200 0 in feet, or 30.48 30.48
                // −60.96 −60.96 0 in metres, followed by the unit name and metres per unit.
                string layout = string.Join(" ", new[] { 100, 100, -200, -200, 0 }.Select(v => (v * scale).ToString("R", CultureInfo.InvariantCulture))) + " " + unit;
                // Elevations vary by row and column, so a row paired with another's place shows.
                string input = WriteGrid(name + ".grd", 5, 5, layout, (row, column) => (10 * row + column) * scale);
                // The layout and the prism get the same scaling, so both runs describe one
                // physical model: X −150..150, Y −100..200, Z −300..−600 in the grid's unit.
                LoadParameters(GBox, Layout(-200 * scale, -200 * scale, 100 * scale, 100 * scale, 5, 5)
                    .Concat(Prism(-150 * scale, -100 * scale, -300 * scale, 150 * scale, 200 * scale, -600 * scale))
                    .Concat(new (string, object)[] { ("DENSITY", 2.67), ("INPUT_GRID_FILENAME", input), ("OUTPUT_GRID_FILENAME", In(name + "_out.grd")) }).ToArray());
                BlakelyGX.GBox();
                // The output header must carry over the input grid's unit name and metres per
                // unit.
                Assert.EndsWith(" " + unit, File.ReadLines(In(name + "_out.grd")).First());
            }
            double[] feet = ReadGrid("ft_out.grd").SelectMany(row => row).ToArray();
            double[] metres = ReadGrid("m_out.grd").SelectMany(row => row).ToArray();
            // Rules out both runs being all zeros, which would pass the comparison below without
            // proving anything.
            Assert.True(metres.Max() > 0.3);
            // Node by node in row order: the feet run passes only if its lengths are converted to
            // metres before the mGal values are formed.
            for (int i = 0; i < metres.Length; i++)
                Assert.Equal(metres[i], feet[i], 1e-9);
        }

        [Fact]
        public void GeometricTermAtAFarPointIsTheVolumeOverTheDistanceSquared()
        {
            Prism prism = new Prism();
            prism.TopLeft.X = -5;
            prism.TopLeft.Y = -10;
            prism.TopLeft.Z = -20;
            prism.BottomRight.X = 5;
            prism.BottomRight.Y = 10;
            prism.BottomRight.Z = -50;
            // The prism is 10 × 20 × 30 m and centred at z = −35, so the point at z = 965 is 1000
            // m away; the method is expected to return the bare geometric term without G or
            // density, 6000 / 1000² = 0.006.
            double term = new GBoxCoreCalculations().GetGravityResponseOfPrismAtObservationPoint(prism, new Point3D { X = 0, Y = 0, Z = 965 });
            double volumeOverDistanceSquared = 10 * 20 * 30 / Math.Pow(1000, 2);
            Assert.Equal(volumeOverDistanceSquared, term, volumeOverDistanceSquared * 0.01);
        }

        /// <summary>
        /// Total-field anomaly in nT of induced dipoles filling the prism X 100..200, Y 300..360, Z
        /// -200..-80 (cgs: moment = susceptibility x F x volume along the field). X east, Y north, Z up.
        /// </summary>
        private static double DipoleSum(double inclination, double declination, double x, double y, double z)
        {
            // Degrees to radians.
            double i = inclination * Math.PI / 180, d = declination * Math.PI / 180;
            // Unit vector of the regional field with X east, Y north, Z up: the horizontal part
            // cos i splits into sin d east and cos d north, and a positive inclination points
            // down, hence −sin i; for i = 90 the vector is (0, 0, −1).
            double[] f = { Math.Cos(i) * Math.Sin(d), Math.Cos(i) * Math.Cos(d), -Math.Sin(i) };
            // Moment of each 5 m cube: susceptibility 10000 × 1e-6, field 50000 nT × 1e-5 = 0.5
            // gauss, volume 125, so 0.625; lengths can stay in metres because only volume over
            // distance cubed enters.
            double moment = 10000 * 1.0E-6 * 50000 * 1.0E-5 * 5 * 5 * 5, sum = 0;
            // Cell centres cover the prism in 5 m steps: 20 × 12 × 24 = 5760 dipoles.
            for (double px = 102.5; px < 200; px += 5)
                for (double py = 302.5; py < 360; py += 5)
                    for (double pz = -197.5; pz < -80; pz += 5)
                    {
                        double[] r = { x - px, y - py, z - pz };
                        double r2 = r[0] * r[0] + r[1] * r[1] + r[2] * r[2];
                        double fr = f[0] * r[0] + f[1] * r[1] + f[2] * r[2];
                        // Field of a dipole along f, projected onto f: m(3(f·r̂)² − 1)/r³, where
                        // fr² / r2 is (f·r̂)².
                        sum += moment * (3 * fr * fr / r2 - 1) / Math.Pow(r2, 1.5);
                    }
            // Gauss to nT.
            return sum * 1.0E5;
        }

        /// <summary>
        /// A 21 × 21 grid at 20 m spacing from (0, 0) covers x, y = 0..400 and encloses the
        /// footprint 100..200 by 300..360; the susceptibility and field strength are the values
        /// DipoleSum assumes.
        /// </summary>
        private void LoadMBox(double elevation, double inclination, double declination)
        {
            LoadParameters(MBox, Layout(0, 0, 20, 20, 21, 21).Concat(Prism(100, 300, -80, 200, 360, -200)).Concat(new (string, object)[] {
                ("ELEVATION_Z", elevation), ("SUSCEPTIBILITY_DOUBLE", 10000), ("REGIONAL_FIELD_STRENGTH_DOUBLE", 50000),
                ("REGIONAL_FIELD_INCLINATION_DOUBLE", inclination), ("REGIONAL_FIELD_DECLINATION_DOUBLE", declination),
                ("OUTPUT_GRID_FILENAME", In("mbox.grd")) }).ToArray());
        }

        [Fact]
        public void MBoxOfAnOffCentrePrismMatchesTheDipoleSum()
        {
            // A declination of 94 lies 4 degrees off the formula's azimuth of 90.
            foreach ((double inclination, double declination) in new[] { (90.0, 0.0), (60.0, 30.0), (60.0, 94.0) })
            {
                LoadMBox(10, inclination, declination);
                BlakelyGX.MBox();
                double[][] grid = ReadGrid("mbox.grd");
                double peak = grid.SelectMany(row => row).Max();
                // The first row that holds the maximum, then the column of the maximum within that
                // row.
                int peakRow = Array.FindIndex(grid, row => row.Contains(peak));
                int peakColumn = Array.IndexOf(grid[peakRow], peak);
                // The peak must lie over the footprint only when the field is vertical; 20 × row
                // is y because rows run north from y0 = 0.
                if (inclination == 90)
                {
                    Assert.InRange(20 * peakColumn, 100, 200);
                    Assert.InRange(20 * peakRow, 300, 360);
                }
                // Each node (20 × column, 20 × row) at elevation 10 must match the dipole sum to
                // within 1% of the peak.
                for (int row = 0; row < 21; row++)
                    for (int column = 0; column < 21; column++)
                        Assert.Equal(DipoleSum(inclination, declination, 20 * column, 20 * row, 10), grid[row][column], 0.01 * peak);
            }
        }

        [Fact]
        public void AnAbortOrAGxErrorStopsTheRunAndWritesNoGrid()
        {
            // An elevation of −100 lies between the prism's top at −80 and its bottom at −200.
            LoadMBox(-100, 90, 0);
            // Assert.Throws returns the CERROR, so its exact message can be checked.
            CERROR error = Assert.Throws<CERROR>(() => BlakelyGX.MBox());
            Assert.Equal("Observation elevation cannot be inside the prism.", error.Message);
            // The run must stop before any output grid file exists.
            Assert.False(File.Exists(In("mbox.grd")));

            // An input grid of 3 rows where NY says 5: reading its fourth row is a GX error.
            LoadParameters(GBox, Layout(0, 0, 50, 50, 5, 5).Concat(Prism(50, 0, -100, 150, 100, -200)).Concat(new (string, object)[] {
                ("DENSITY", 2.67), ("INPUT_GRID_FILENAME", WriteGrid("short.grd", 5, 3, "50 50 0 0 0 m 1", (row, column) => 10)),
                ("OUTPUT_GRID_FILENAME", In("short_out.grd")) }).ToArray());
            Assert.Throws<CERROR>(() => BlakelyGX.GBox());
            Assert.False(File.Exists(In("short_out.grd")));
        }

        /// <summary>
        /// All four grids are 5 × 5 nodes at 50 spacing from (0, 0) in the given unit: observations
        /// at elevation 0, the bottom fixed at −200, and the top supplied by the caller; every name
        /// sits in the GBox group, which GBoxForGrids also reads.
        /// </summary>
        private void LoadGBoxForGrids(Func<int, int, double> top, double slabThickness, string unit)
        {
            string layout = "50 50 0 0 0 " + unit;
            LoadParameters(GBox, ("DENSITY", 2.67), ("SLAB_THICKNESS_DOUBLE", slabThickness),
                ("INPUT_GRID_FILENAME", WriteGrid("elevation.grd", 5, 5, layout, (row, column) => 0)),
                ("TOP_GRID_FILENAME", WriteGrid("top.grd", 5, 5, layout, top)),
                ("BOTTOM_GRID_FILENAME", WriteGrid("bottom.grd", 5, 5, layout, (row, column) => -200)),
                ("OUTPUT_GRID_FILENAME", In("grids.grd")));
        }

        [Fact]
        public void GBoxForGridsWithTheSlabCorrectionGivesTheSlabTermOverAUniformLayer()
        {
            // The slab term of 100 m, of 100 ft (30.48 m), and of 100 m where a comma is the decimal separator.
            foreach ((string unit, double slab, string culture) in new[] { ("m 1", 0.04193 * 2.67 * 100, ""), ("ft 0.3048", 0.04193 * 2.67 * 30.48, ""), ("m 1", 0.04193 * 2.67 * 100, "de-DE") })
            {
                // An empty name gives the invariant culture, while de-DE writes decimals with a
                // comma; the expected value is the same as in the invariant run.
                CultureInfo.CurrentCulture = new CultureInfo(culture);
                // A top of −100 over a bottom of −200 is a uniform layer 100 thick in the grid's
                // unit, equal to the slab thickness.
                LoadGBoxForGrids((row, column) => -100, 100, unit);
                BlakelyGX.GBoxForGrids();
                // 0.04193 is 2πG in mGal per g/cm³ per metre: 0.04193 × 2.67 × 100 ≈ 11.195 mGal
                // for metres and × 30.48 ≈ 3.412 mGal for feet, and every node must match to
                // within 0.1%.
                foreach (double node in ReadGrid("grids.grd").SelectMany(row => row))
                    Assert.Equal(slab, node, slab * 0.001);
            }
            // Resets the thread culture that the loop changed.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        [Fact]
        public void GBoxForGridsWithoutTheSlabCorrectionIsTheGravityOfItsOneColumn()
        {
            // One column at row 1, column 3 (node 150, 50); every other has zero thickness.
            LoadGBoxForGrids((row, column) => row == 1 && column == 3 ? -100 : -200, 0, "m 1");
            // A batch run stays a batch run.
            CSYS.SetInteractive(0);
            BlakelyGX.GBoxForGrids();
            // The entry must leave the interactive flag at 0.
            Assert.Equal(0, CSYS.iInteractive());
            // Puts back CSYS's starting value of 1.
            CSYS.SetInteractive(1);
            double[][] grids = ReadGrid("grids.grd");

            // The same body as a single prism: the 50 m cell centred on node (150, 50), running
            // from −100 down to −200.
            LoadParameters(GBox, Layout(0, 0, 50, 50, 5, 5).Concat(Prism(125, 25, -100, 175, 75, -200)).Concat(new (string, object)[] {
                ("DENSITY", 2.67), ("ELEVATION_Z", 0), ("OUTPUT_GRID_FILENAME", In("column.grd")) }).ToArray());
            BlakelyGX.GBox();
            double[][] column = ReadGrid("column.grd");
            // The node over the column must be clearly non-zero, so the row comparison below is
            // not made between zeros.
            Assert.True(column[1][3] > 0.2);
            // Each row of the grids run must match the single-prism row, element by element, to
            // 1e-9.
            for (int row = 0; row < 5; row++)
                Assert.Equal(column[row], grids[row], (a, b) => Math.Abs(a - b) < 1e-9);
        }
    }
}
