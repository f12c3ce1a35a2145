// Stand-in for the geometry library (Spatial.Geometry): not the real one. It holds only the
// members this library calls.
namespace Spatial.Geometry
{
    public interface IPoint
    {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
    }

    public class Point3D : IPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class Prism
    {
        public IPoint TopLeft { get; } = new Point3D();
        public IPoint BottomRight { get; } = new Point3D();

        /// <summary>
        /// Scales all six corner coordinates.
        /// </summary>
        public void ChangeByFactor(double factor)
        {
            foreach (IPoint corner in new[] { TopLeft, BottomRight })
            {
                corner.X *= factor;
                corner.Y *= factor;
                corner.Z *= factor;
            }
        }
    }
}
