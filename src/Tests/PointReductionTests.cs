/*
 * Tests for the point reduction job: the first writes rows into DistrictGeography through the
 * connection string DAL_CensusData uses, runs PointReduction, and reads the rows back. The other
 * tests call GetPolygons, CleanPolygons and CreateNewGeomFromPolygonsCleaned directly on shapes
 * parsed from text with SRID 4326. Execute both writes and reads rows. It always binds regionID,
 * layerID and mapGeog, and each SQL statement uses the names it needs.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SqlServer.Types;
using Npgsql;
using PelvoZa.DataAccess;

namespace testOpenDistricts.DataValidation
{
    /// <summary>
    /// Tests of the point reduction job; they write test rows into DistrictGeography.
    /// </summary>
    [TestClass()]
    public class PointReductionTests
    {
        /// <summary>
        /// The conflict clause on RegionID lets reruns overwrite earlier test rows instead of
        /// failing on a duplicate key, and it moves the row to the given layer.
        /// </summary>
        private const string Upsert = "INSERT INTO DistrictGeography (RegionID, LayerID, MapGeog) VALUES (@regionID, @layerID, @mapGeog) ON CONFLICT (RegionID) DO UPDATE SET LayerID = @layerID, MapGeog = @mapGeog";
        private const string Select = "SELECT MapGeog FROM DistrictGeography WHERE RegionID = @regionID";
        private const string OtherShape = "POLYGON((-97.8012345 30.2012345, -97.7612345 30.2012345, -97.7612345 30.2412345, -97.8012345 30.2412345, -97.8012345 30.2012345))";

        [TestMethod()]
        public void PointReductionMethodSnapsRegion389545AndWritesTheOthersBack()
        {
            // Two polygons: the first has one hole and a repeated corner (-97.7012345 30.2987654);
            // the second has no hole.
            Execute(Upsert, 389545, 0, "MULTIPOLYGON(((-97.7431234 30.2671234, -97.7012345 30.2671234, -97.7012345 30.2987654, -97.7012345 30.2987654, -97.7431234 30.2987654, -97.7431234 30.2671234), (-97.7301234 30.2751234, -97.7151234 30.2751234, -97.7151234 30.2901234, -97.7301234 30.2901234, -97.7301234 30.2751234)), ((-97.6801234 30.2671234, -97.6501234 30.2671234, -97.6501234 30.2871234, -97.6801234 30.2871234, -97.6801234 30.2671234)))");
            Execute(Upsert, 900001, 0, OtherShape);
            // A null shape goes through Execute as DBNull, so this row holds a NULL MapGeog.
            Execute(Upsert, 900002, 0, null);
            // This row is on layer 1, so the test expects its text back unchanged.
            Execute(Upsert, 900003, 1, OtherShape);

            new PointReduction().PointReductionMethod();

            SqlGeography reduced = Read(389545);
            Assert.AreEqual(2, reduced.STNumGeometries().Value);
            // A point passes only if it is a whole number of these cells from zero; a grid coarser
            // by a power of two passes too, because its steps are multiples of these cells.
            double cellLong = .01098632 / Math.Pow(2, 13);
            double cellLat = .009698274 / Math.Pow(2, 13);
            for (int i = 1; i <= reduced.STNumPoints().Value; i++)
            {
                // The longitudes are negative here, so Abs makes the cell counts positive; the
                // tolerance is a millionth of a cell.
                double longCells = Math.Abs(reduced.STPointN(i).Long.Value) / cellLong;
                double latCells = reduced.STPointN(i).Lat.Value / cellLat;
                Assert.AreEqual(Math.Round(longCells), longCells, 1e-6);
                Assert.AreEqual(Math.Round(latCells), latCells, 1e-6);
            }
            // Compares coordinates rather than text, so the text formatting of the written-back
            // shape does not matter.
            CollectionAssert.AreEqual(Coordinates(SqlGeography.STGeomFromText(new SqlChars(OtherShape), 4326)), Coordinates(Read(900001)));
            // ExecuteScalar returns DBNull.Value for a NULL column, so this checks that the NULL
            // shape stays NULL.
            Assert.AreEqual(DBNull.Value, Execute(Select, 900002));
            // The layer-1 row is compared as exact text, so any rewrite of it fails.
            Assert.AreEqual(OtherShape, Execute(Select, 900003));
        }

        [TestMethod()]
        public void GetPolygonsSnapsEveryRingToTheLevelGrid()
        {
            SqlGeography geog = SqlGeography.STGeomFromText(new SqlChars("MULTIPOLYGON(((-9.2 10.4, -8 10.4, -8 11.5, -9.2 11.5, -9.2 10.4), (-9 10.8, -8.5 10.8, -8.5 11, -9 11, -9 10.8)), ((-5 10, -4 10, -4 11, -5 11, -5 10)))"), 4326);

            List<PointReduction.polygon> polygons = PointReduction.GetPolygons(geog, 8);

            Assert.AreEqual(2, polygons.Count);
            // irRingList holds only holes; the outer ring is in polyPoints, so the second polygon
            // has none.
            Assert.AreEqual(1, polygons[0].irRingList.Count);
            Assert.AreEqual(0, polygons[1].irRingList.Count);
            // The hole keeps all five points, closing repeat included.
            Assert.AreEqual(5, polygons[0].irRingList[0].irPoints.Count);
            // Level 8 halves the level-7 cells of .01098632 and .009698274; points round to the
            // nearest cell, so -9.2 is 1674.8 cells and becomes 1675, and 10.4 is 2144.7 cells.
            AssertPoint(-9.201043, 10.401398865, polygons[0].polyPoints[0]);
            // -9 is 1638.4 cells, so it becomes -1638 × .00549316; 10.8 is 2227.2 cells, so it
            // becomes 2227 × .004849137.
            AssertPoint(-8.99779608, 10.799028099, polygons[0].irRingList[0].irPoints[0]);
            AssertPoint(-4.9987756, 9.998920494, polygons[1].polyPoints[0]);
        }

        [TestMethod()]
        public void CleanPolygonsDropsRepeatsAndRingsOfThreePointsAndKeepsEveryCornerOfAHole()
        {
            // Level 20 cells are tiny, so snapping keeps the points distinct. The last hole and
            // the second polygon are triangles of three distinct points.
            SqlGeography geog = SqlGeography.STGeomFromText(new SqlChars("MULTIPOLYGON(((-5 10, -1 10, -1 10, -1 14, -5 14, -5 10), (-4 11, -2 11, -2 13, -4 13, -4 11), (-4.5 10.5, -4.2 10.5, -4.5 10.8, -4.5 10.5)), ((-10 10, -9 10, -9 11, -10 10)))"), 4326);
            List<PointReduction.polygon> polygons = PointReduction.GetPolygons(geog, 20);
            List<SqlGeography> outer = new List<SqlGeography>(polygons[0].polyPoints);
            // Index 2 is the repeated corner -1 10, which the cleaned outer ring should lack.
            outer.RemoveAt(2);
            List<SqlGeography> hole = new List<SqlGeography>(polygons[0].irRingList[0].irPoints);

            List<PointReduction.polygon> cleaned = PointReduction.CleanPolygons(polygons);

            Assert.AreEqual(1, cleaned.Count);
            Assert.AreEqual(1, cleaned[0].irRingList.Count);
            CollectionAssert.AreEqual(outer, cleaned[0].polyPoints);
            CollectionAssert.AreEqual(hole, cleaned[0].irRingList[0].irPoints);
        }

        [TestMethod()]
        public void CreateNewGeomFromPolygonsCleanedKeepsEachPolygonWithItsOwnHole()
        {
            SqlGeography geog = SqlGeography.STGeomFromText(new SqlChars("MULTIPOLYGON(((-10 10, -9 10, -9 11, -10 11, -10 10)), ((-5 10, -1 10, -1 14, -5 14, -5 10), (-4 11, -2 11, -2 13, -4 13, -4 11)))"), 4326);
            List<PointReduction.polygon> polygons = PointReduction.CleanPolygons(PointReduction.GetPolygons(geog, 20));

            SqlGeography multiPolygon = PointReduction.CreateNewGeomFromPolygonsCleaned(polygons);

            Assert.AreEqual("MultiPolygon", multiPolygon.STGeometryType().Value);
            Assert.AreEqual(2, multiPolygon.STNumGeometries().Value);
            Assert.AreEqual(2, multiPolygon.STGeometryN(2).NumRings().Value);
            Assert.AreEqual(5, multiPolygon.STGeometryN(2).RingN(2).STNumPoints().Value);
            // One polygon yields a Polygon rather than a one-member MultiPolygon.
            Assert.AreEqual("Polygon", PointReduction.CreateNewGeomFromPolygonsCleaned(polygons.GetRange(1, 1)).STGeometryType().Value);
            // An empty list yields a null geography.
            Assert.IsTrue(PointReduction.CreateNewGeomFromPolygonsCleaned(new List<PointReduction.polygon>()).IsNull);
        }

        private static void AssertPoint(double longitude, double latitude, SqlGeography point)
        {
            Assert.AreEqual(longitude, point.Long.Value, 1e-9);
            Assert.AreEqual(latitude, point.Lat.Value, 1e-9);
        }

        private static List<double> Coordinates(SqlGeography geog)
        {
            List<double> coordinates = new List<double>();
            // STPointN is 1-based, so the loop runs from 1 to the point count.
            for (int i = 1; i <= geog.STNumPoints().Value; i++)
            {
                coordinates.Add(geog.STPointN(i).Long.Value);
                coordinates.Add(geog.STPointN(i).Lat.Value);
            }
            return coordinates;
        }

        private static SqlGeography Read(int regionID)
        {
            // Only rows with a shape can be read: for a NULL, ExecuteScalar returns DBNull, and
            // the string cast throws.
            return SqlGeography.STGeomFromText(new SqlChars((string)Execute(Select, regionID)), 4326);
        }

        private static object Execute(string sql, int regionID, int layerID = 0, string mapGeog = null)
        {
            using (NpgsqlDataSource dataSource = NpgsqlDataSource.Create(DAL_CensusData.ConnectionString))
            using (NpgsqlCommand command = dataSource.CreateCommand(sql))
            {
                command.Parameters.AddWithValue("regionID", regionID);
                command.Parameters.AddWithValue("layerID", layerID);
                // Without DBNull, a null string could not stand for a NULL column value.
                command.Parameters.AddWithValue("mapGeog", (object)mapGeog ?? DBNull.Value);
                return command.ExecuteScalar();
            }
        }
    }
}
