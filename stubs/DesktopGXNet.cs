// Stand-in for the GX host's desktop GX.NET utilities (Ixritra.Desktop.GXNet): not the real ones.
// It holds only the members this library calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using GeoEngine.Core.GXNet;

namespace Ixritra.Desktop.GXNet
{
    public static class CIMU
    {
        public static void GridStat(string fileName, ref int type, ref int nx, ref int ny, ref double dx, ref double dy,
            ref int channel, ref double x0, ref double y0, ref double rotation, ref double min, ref double max)
        {
            using (CIMG image = CIMG.CreateFile((int)GS_TYPE.GS_DOUBLE, fileName, 0))
            {
                type = (int)GS_TYPE.GS_DOUBLE;
                channel = 1;
                nx = image.iNX();
                ny = image.iNY();
                dx = image.dx;
                dy = image.dy;
                x0 = image.x0;
                y0 = image.y0;
                rotation = image.rotation;
                image.pager.Range(ref min, ref max);
            }
        }
    }

    public static class CPGU
    {
        public static void FillValue(CPG pager, double value)
        {
            for (int row = 0; row < pager.values.GetLength(0); row++)
                for (int column = 0; column < pager.values.GetLength(1); column++)
                    pager.values[row, column] = value;
        }
    }

    /// <summary>
    /// Evaluates a formula such as "ac = ac + calc;" at every node of the named pagers, storing into
    /// the left-hand one. The right-hand side goes to System.Data's expression evaluator.
    /// </summary>
    public class CPGEXP
    {
        private readonly Dictionary<string, CPG> pagers = new Dictionary<string, CPG>();

        public static CPGEXP Create()
        {
            return new CPGEXP();
        }

        public void AddPager(CPG pager, string name)
        {
            pagers[name] = pager;
        }

        public void DoFormula(string formula, int lines)
        {
            string[] sides = formula.Trim().TrimEnd(';').Split('=', 2);
            CPG target = pagers[sides[0].Trim()];
            DataTable table = new DataTable { Locale = CultureInfo.InvariantCulture };
            foreach (string name in pagers.Keys)
                table.Columns.Add(name, typeof(double));
            DataColumn result = table.Columns.Add("", typeof(double), sides[1].Trim());
            for (int row = 0; row < target.values.GetLength(0); row++)
            {
                for (int column = 0; column < target.values.GetLength(1); column++)
                {
                    DataRow node = table.Rows.Add(pagers.Values.Select(pager => (object)pager.values[row, column]).ToArray());
                    target.values[row, column] = Convert.ToDouble(node[result], CultureInfo.InvariantCulture);
                }
            }
        }

        public void Dispose() { }
    }
}
