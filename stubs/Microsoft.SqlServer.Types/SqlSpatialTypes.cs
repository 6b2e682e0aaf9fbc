// Stand-in for the Microsoft.SqlServer.Types package, whose SqlGeography and SqlGeometry throw
// PlatformNotSupportedException here. It holds only the members the project calls and hands the
// geometry work on to NetTopologySuite: Long is X, Lat is Y, and shapes are taken as planar.
using System.Data.SqlTypes;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;
using NetTopologySuite.IO;

namespace Microsoft.SqlServer.Types
{
    public class SqlGeography
    {
        private readonly Geometry geometry;

        /// <summary>
        /// An empty (null) instance.
        /// </summary>
        public SqlGeography()
        {
        }

        private SqlGeography(Geometry geometry)
        {
            this.geometry = geometry;
        }

        public bool IsNull
        {
            get { return geometry == null; }
        }

        public SqlDouble Lat
        {
            get { return ((Point)geometry).Y; }
        }

        public SqlDouble Long
        {
            get { return ((Point)geometry).X; }
        }

        public static SqlGeography STGeomFromText(SqlChars geometryTaggedText, int srid)
        {
            return new SqlGeography(SqlGeometry.Read(geometryTaggedText, srid));
        }

        public static SqlGeography STPointFromText(SqlChars pointTaggedText, int srid)
        {
            return STGeomFromText(pointTaggedText, srid);
        }

        public SqlString STGeometryType()
        {
            return geometry.GeometryType;
        }

        public SqlInt32 STNumGeometries()
        {
            return geometry.NumGeometries;
        }

        // 1-based; a single polygon is its own geometry 1.
        public SqlGeography STGeometryN(int n)
        {
            return new SqlGeography(geometry.GetGeometryN(n - 1));
        }

        public SqlInt32 NumRings()
        {
            return 1 + ((Polygon)geometry).NumInteriorRings;
        }

        // 1-based: ring 1 is the exterior, the holes follow.
        public SqlGeography RingN(int n)
        {
            Polygon polygon = (Polygon)geometry;
            return new SqlGeography(n == 1 ? polygon.Shell : polygon.Holes[n - 2]);
        }

        public SqlInt32 STNumPoints()
        {
            return geometry.NumPoints;
        }

        // 1-based, in the order the shape's text lists its points.
        public SqlGeography STPointN(int n)
        {
            return new SqlGeography(geometry.Factory.CreatePoint(geometry.Coordinates[n - 1]));
        }

        public SqlBoolean STEquals(SqlGeography other)
        {
            return geometry.EqualsTopologically(other.geometry);
        }

        public SqlChars STAsText()
        {
            return new SqlChars(geometry.AsText());
        }
    }

    public class SqlGeometry
    {
        private readonly Geometry geometry;

        private SqlGeometry(Geometry geometry)
        {
            this.geometry = geometry;
        }

        public static SqlGeometry STGeomFromText(SqlChars geometryTaggedText, int srid)
        {
            return new SqlGeometry(Read(geometryTaggedText, srid));
        }

        public SqlGeometry MakeValid()
        {
            return new SqlGeometry(GeometryFixer.Fix(geometry));
        }

        public SqlChars STAsText()
        {
            return new SqlChars(geometry.AsText());
        }

        internal static Geometry Read(SqlChars text, int srid)
        {
            Geometry read = new WKTReader().Read(new string(text.Value));
            read.SRID = srid;
            return read;
        }
    }
}
