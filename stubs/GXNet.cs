// Stand-in for the GX host's GX.NET API (GeoEngine.Core.GXNet): not the real one. It holds only
// the members this library calls, working on plain-text grid files and an INI parameter block.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GeoEngine.Core.GXNet
{
    public enum GS_TYPE
    {
        GS_DOUBLE = 6
    }

    public class CERROR : Exception
    {
        public CERROR(string message) : base(message) { }
    }

    /// <summary>
    /// The host's parameter block, interactive flag, progress and abort.
    /// </summary>
    public static class CSYS
    {
        private static readonly Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static int interactive = 1;

        /// <summary>
        /// Host side: replaces the parameter block with an INI file's, [GROUP] lines then NAME=value lines.
        /// </summary>
        public static void LoadParameters(string fileName)
        {
            parameters.Clear();
            string group = "";
            foreach (string line in File.ReadAllLines(fileName).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    group = line.Substring(1, line.Length - 2).Trim();
                else if (line.Contains('='))
                    parameters[group + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public static void GtString(string group, string name, ref string text)
        {
            text = parameters.TryGetValue(group + "." + name, out string value) ? value : "";
        }

        public static double rGetReal(string group, string name)
        {
            string text = "";
            GtString(group, name, ref text);
            return text.Length == 0 ? 0.0 : double.Parse(text, CultureInfo.InvariantCulture);
        }

        public static int iGetInt(string group, string name)
        {
            string text = "";
            GtString(group, name, ref text);
            return text.Length == 0 ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
        }

        public static int iInteractive()
        {
            return interactive;
        }

        public static void SetInteractive(int mode)
        {
            interactive = mode;
        }

        public static void Progress(int on)
        {
            if (on == 0)
                Console.Error.WriteLine();
        }

        public static void ProgName(string name, int reset)
        {
            Console.Error.Write("\n" + name + " ");
        }

        public static void ProgUpdateL(int done, int total)
        {
            Console.Error.Write(".");
        }

        public static void Abort(string message)
        {
            throw new CERROR(message);
        }
    }

    /// <summary>
    /// A vector of doubles.
    /// </summary>
    public class CVV
    {
        internal double[] values;

        public static CVV CreateExt(int type, int length)
        {
            return new CVV { values = new double[length] };
        }

        public void MakeMemBased() { }

        public double rGetReal(int index)
        {
            return values[index];
        }

        public void Dispose() { }
    }

    /// <summary>
    /// A view that reads and writes a VV's own storage.
    /// </summary>
    public class DoubleVector
    {
        private readonly double[] values;

        internal DoubleVector(double[] values)
        {
            this.values = values;
        }

        public double this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }
    }

    public static class CGXNETCore
    {
        public static DoubleVector GetDoubleVV(CVV vv, int length)
        {
            return new DoubleVector(vv.values);
        }
    }

    /// <summary>
    /// A pager: rows by columns of doubles.
    /// </summary>
    public class CPG
    {
        internal double[,] values;

        public static CPG Create(int rows, int columns, int type)
        {
            return new CPG { values = new double[rows, columns] };
        }

        public void ReadRow(int row, int column0, int count, CVV vv)
        {
            if (row < 0 || row >= values.GetLength(0))
                throw new CERROR("Row " + row + " is outside the pager's " + values.GetLength(0) + " rows.");
            if (count == 0) count = values.GetLength(1) - column0;
            for (int i = 0; i < count; i++)
                vv.values[i] = values[row, column0 + i];
        }

        public void WriteRow(int row, int column0, int count, CVV vv)
        {
            if (count == 0) count = values.GetLength(1) - column0;
            for (int i = 0; i < count; i++)
                values[row, column0 + i] = vv.values[i];
        }

        public void Range(ref double min, ref double max)
        {
            min = values.Cast<double>().Min();
            max = values.Cast<double>().Max();
        }

        public void Dispose() { }
    }

    /// <summary>
    /// A projection; only its unit is kept.
    /// </summary>
    public class CIPJ
    {
        internal string unitName = "m";
        internal double metresPerUnit = 1.0;

        public static CIPJ Create()
        {
            return new CIPJ();
        }

        public void IGetUnits(ref double metresPerUnit, ref string unitName)
        {
            metresPerUnit = this.metresPerUnit;
            unitName = this.unitName;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// A grid file. The first line holds "nx ny dx dy x0 y0 rotation unit metresPerUnit", then ny
    /// lines of nx numbers follow, the first at y0 and each next one dy further north.
    /// </summary>
    public class CIMG : IDisposable
    {
        private string fileName;
        private bool isNew;
        internal CPG pager;
        internal double dx, dy, x0, y0, rotation;
        private CIPJ projection = new CIPJ();

        public static CIMG CreateFile(int type, string fileName, int mode)
        {
            try
            {
                string[] lines = File.ReadAllLines(fileName);
                string[] header = Fields(lines[0]);
                int nx = int.Parse(header[0]), ny = int.Parse(header[1]);
                CIMG image = new CIMG
                {
                    fileName = fileName,
                    pager = CPG.Create(ny, nx, type),
                    dx = Number(header[2]), dy = Number(header[3]), x0 = Number(header[4]), y0 = Number(header[5]),
                    rotation = Number(header[6]),
                    projection = new CIPJ { unitName = header[7], metresPerUnit = Number(header[8]) }
                };
                for (int row = 0; row < ny; row++)
                {
                    string[] cells = Fields(lines[row + 1]);
                    for (int column = 0; column < nx; column++)
                        image.pager.values[row, column] = Number(cells[column]);
                }
                return image;
            }
            catch (Exception err)
            {
                throw new CERROR("Unable to read grid " + fileName + ": " + err.Message);
            }
        }

        private static string[] Fields(string line)
        {
            return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        public static CIMG CreateNewFile(int type, int bands, int nx, int ny, string fileName)
        {
            return new CIMG { fileName = fileName, isNew = true, pager = CPG.Create(ny, nx, type) };
        }

        public int iNX()
        {
            return pager.values.GetLength(1);
        }

        public int iNY()
        {
            return pager.values.GetLength(0);
        }

        public void GetPG(CPG target)
        {
            Array.Copy(pager.values, target.values, pager.values.Length);
        }

        public void SetPG(CPG source)
        {
            Array.Copy(source.values, pager.values, pager.values.Length);
        }

        public void SetInfo(double dx, double dy, double x0, double y0, double rotation)
        {
            this.dx = dx;
            this.dy = dy;
            this.x0 = x0;
            this.y0 = y0;
            this.rotation = rotation;
        }

        public void GetIPJ(CIPJ target)
        {
            target.unitName = projection.unitName;
            target.metresPerUnit = projection.metresPerUnit;
        }

        public void SetIPJ(CIPJ source)
        {
            projection = new CIPJ { unitName = source.unitName, metresPerUnit = source.metresPerUnit };
        }

        /// <summary>
        /// A new grid is written to its file here.
        /// </summary>
        public void Dispose()
        {
            if (!isNew)
                return;
            isNew = false;
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                writer.WriteLine(string.Join(" ", iNX(), iNY(), R(dx), R(dy), R(x0), R(y0), R(rotation),
                    projection.unitName, R(projection.metresPerUnit)));
                for (int row = 0; row < iNY(); row++)
                    writer.WriteLine(string.Join(" ", Enumerable.Range(0, iNX()).Select(column => R(pager.values[row, column]))));
            }
        }

        private static string R(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
