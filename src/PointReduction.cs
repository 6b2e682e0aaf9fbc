/*
 * Reads the district shapes of layer 0, reduces one region's polygon or multipolygon by snapping
 * every vertex to a fixed grid, and writes all the shapes back. GetPolygons splits the geography
 * into polygon objects, calling GetPolyPoints for each exterior ring and GetInteriorRings for the
 * holes, so every vertex passes through the same snapping. CleanPolygons then removes repeated
 * vertices in place and drops rings left with too few points. CreateNewGeomFromPolygonsCleaned
 * turns what remains into well-known text and back into a geography that has been made valid. The
 * steps must run in that order, since the builder writes rings exactly as given and relies on the
 * cleaner having closed them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SqlServer.Types;
using PelvoZa.DataAccess;
using PelvoZa.LibDTO;

namespace testOpenDistricts.DataValidation
{
    /// <summary>
    ///This is a test class for PointReduction and is intended
    ///to contain all PointReduction Unit Tests
    ///</summary>
    [TestClass()]
    public class PointReduction
    {
        private TestContext testContextInstance;

        /// <summary>
        ///Gets or sets the test context which provides
        ///information about and functionality for the current test run.
        ///</summary>
        public TestContext TestContext
        {
            get
            {
                return testContextInstance;
            }
            set
            {
                testContextInstance = value;
            }
        }

        #region Point Reduction

        [TestMethod()]
        public void PointReductionMethod()
        {
            var dal_CensusData = new DAL_CensusData();
            //Get the district data we need
            var districtGeographyArrayList = dal_CensusData.GetDistrictGeographyShapesByLayer(0);
            // Only the shape whose regionID is 389545 is reduced, but the whole list loaded above
            // is sent to the update below, with every other shape as it was read.
            foreach (RegionShapeForReductionDTO node in districtGeographyArrayList.Where(node => node.regionID == 389545))
            {
                try
                {
                    // Other geometry types, such as points or lines, pass through unchanged; level
                    // 20 sets the grid size used by GetPolyPoints.
                    if ((node.mapGeog.STGeometryType() == "POLYGON") || (node.mapGeog.STGeometryType() == "MULTIPOLYGON"))
                    {
                        List<polygon> polylist = GetPolygons(node.mapGeog, 20);
                        List<polygon> cleandPolylist = CleanPolygons(polylist);                        
                        SqlGeography createPlg = CreateNewGeomFromPolygonsCleaned(cleandPolylist);
                        node.mapGeog = createPlg;
                    }
                }
                catch (Exception e)
                {
                    // An exception from any step leaves node.mapGeog as loaded, because the
                    // assignment is the last statement in the try block; the message is captured
                    // but not used.
                    string message = e.ToString();
                }
            }

            // Copies only regionID and mapGeog into fresh DTOs, so the update receives every shape
            // of the layer, reduced or not.
            List<RegionShapeForReductionDTO> regionShapesReduced = districtGeographyArrayList.ConvertAll(regionShape => {
                RegionShapeForReductionDTO newRsdto = new RegionShapeForReductionDTO();
                newRsdto.regionID = regionShape.regionID;
                newRsdto.mapGeog = regionShape.mapGeog;
                return newRsdto;
            });

            dal_CensusData.UpdateDistrictGeographyShapesByLayer(regionShapesReduced);
        }

        /// <summary>
        /// Holds one polygon of a geography: the vertices of its exterior ring in order, with the
        /// closing point, and a list of its interior rings. CleanPolygons changes both lists in
        /// place.
        /// </summary>
        public class polygon
        {
            private List<SqlGeography> polyPointList;
            public List<SqlGeography> polyPoints
            {
                get { return polyPointList; }
                set { polyPointList = value; }            
            }
            private List<interiorRing> interiorRingList;
            public List<interiorRing> irRingList
            {
                get { return interiorRingList; }
                set { interiorRingList = value; }
            }            
        }

        /// <summary>
        /// Holds the vertices of one interior ring (a hole), read by GetInteriorRings and cleaned
        /// by CleanPolygons.
        /// </summary>
        public class interiorRing
        {
            private List<SqlGeography> irPointList;
            public List<SqlGeography> irPoints
            {
                get { return irPointList; }
                set { irPointList = value; }
            }            
        }

        /// <summary>
        /// Treats two points as equal when the string forms of both longitude and latitude match,
        /// so points snapped to the same grid spot collapse in Distinct. GetHashCode XORs the
        /// hashes of those same strings, which keeps equal points on equal hashes.
        /// </summary>
        public class DistinctPointComparer : IEqualityComparer<SqlGeography>
        {
            public bool Equals(SqlGeography firstPt, SqlGeography secondPt)
            {
                if (firstPt.Long.ToString() == secondPt.Long.ToString() &&
                    firstPt.Lat.ToString() == secondPt.Lat.ToString())
                {
                    return true;
                }
                return false;
            }

            public int GetHashCode(SqlGeography obj)
            {
                return obj.Lat.ToString().GetHashCode() ^ obj.Long.ToString().GetHashCode();

            }
        }        

        /// <summary>
        /// Writes the cleaned polygons as well-known text, longitude before latitude, and parses it
        /// with SRID 4326. Two polygons without holes come out as MULTIPOLYGON(((x y,...)),((x
        /// y,...))), and a single one as POLYGON((x y,...)). Each hole is added as ,(x y,...)
        /// inside its own polygon, so a hole in the first of two gives
        /// MULTIPOLYGON(((p1),(h)),((p2))).
        /// </summary>
        public static SqlGeography CreateNewGeomFromPolygonsCleaned(List<polygon> polygonsCleaned)
        {
            //Can just create a new polygon or multipolygon and send that to database, no need to feed to DBMS_GTF
            SqlGeography validMultiPoly = new SqlGeography();
            StringBuilder newArea = new StringBuilder();
            
            // An empty list, for example when CleanPolygons dropped every polygon, returns a new
            // SqlGeography without building any text.
            if (polygonsCleaned.Count() > 1)
            {
                // "((" opens the list and the first polygon; each later polygon closes the one
                // before with "),((" from the loop.
                newArea.Append("MULTIPOLYGON((");
            }
            else if (polygonsCleaned.Count() == 1)
            {
                newArea.Append("POLYGON(");
            }
            else
            {
                //Return empty object if polygons is empty
                return validMultiPoly;
            }       


            // k counts polygons so that only the first opens with a single parenthesis; every
            // later one first closes the previous polygon.
            int k = 0;
            foreach (polygon poly in polygonsCleaned)
            {                
                //polygon edges
                if (k == 0)
                {
                    newArea.Append("(");
                }
                else
                {
                    newArea.Append("),((");
                }

                //polygon points
                int j = 1;
                foreach (SqlGeography point in poly.polyPoints)
                {
                    // j starts at 1, so every point but the last is followed by a comma.
                    if (j < poly.polyPoints.Count)
                        newArea.Append(point.Long.Value.ToString(CultureInfo.InvariantCulture) + " " + point.Lat.Value.ToString(CultureInfo.InvariantCulture) + ",");
                    else
                        newArea.Append(point.Long.Value.ToString(CultureInfo.InvariantCulture) + " " + point.Lat.Value.ToString(CultureInfo.InvariantCulture));
                    j++;
                }
                newArea.Append(")");


                //interior rings
                foreach (interiorRing ir in poly.irRingList)
                {                  
                    newArea.Append(",(");
                    int l = 1;
                    foreach (SqlGeography irPoint in ir.irPoints)
                    {
                        if (l < ir.irPoints.Count)
                            newArea.Append(irPoint.Long.Value.ToString(CultureInfo.InvariantCulture) + " " + irPoint.Lat.Value.ToString(CultureInfo.InvariantCulture) + ",");
                        else
                            newArea.Append(irPoint.Long.Value.ToString(CultureInfo.InvariantCulture) + " " + irPoint.Lat.Value.ToString(CultureInfo.InvariantCulture));
                        l++;
                    }
                    newArea.Append(")");
                    
                }

                k++;               
            }

            if (polygonsCleaned.Count() > 1)
            {
                newArea.Append("))");
            }
            else
            {
                newArea.Append(")");
            }

            // The text is read as planar geometry and made valid first, since snapping can leave
            // rings that touch or cross themselves; the valid result is then read back as
            // geography with the same SRID.
            SqlChars newAreaChar = new SqlChars(newArea.ToString());
            //SqlGeography before AND after Geometry is necessary for the STIsValid function and hence, STMakeValid function
            validMultiPoly = SqlGeography.STGeomFromText(SqlGeometry.STGeomFromText(newAreaChar, 4326).MakeValid().STAsText(), 4326);
                                
            return validMultiPoly;
        }

        /// <summary>
        /// Cleans each polygon in place and returns only those whose exterior ring still has more
        /// than three points; the objects in the input list are changed too. Because prevPoint
        /// starts as the first point, that point is skipped, repeats are dropped, and the start is
        /// put back at both ends. For a ring A B C D A, the loop keeps B C D A, Distinct keeps it,
        /// A is inserted in front, and the last A already closes it, giving A B C D A. A triangle A
        /// B C A keeps only B C A and is dropped.
        /// </summary>
        public static List<polygon> CleanPolygons(List<polygon> polygons)
        {
            List<polygon> cleanPolygon = new List<polygon>();
            foreach (polygon polyp in polygons)
            {
                //Clean polygon edge points
                SqlGeography geogStart = polyp.polyPoints[0];
                SqlGeography prevPoint = geogStart;

                List<SqlGeography> cleansedPolygon = new List<SqlGeography>();
                foreach (SqlGeography currPoint in polyp.polyPoints)
                {
                    if (!currPoint.STEquals(prevPoint))
                    {
                        cleansedPolygon.Add(currPoint);
                    }

                    prevPoint = currPoint;
                }

                //Using Distinct function to remove any duplicate points
                IEnumerable<SqlGeography> distinctCleansedPolygon = cleansedPolygon.Distinct(new DistinctPointComparer());
                
                // Distinct keeps the first occurrence of each point under DistinctPointComparer,
                // so any vertex that comes back later in the ring is removed, not only ones next
                // to each other.
                polyp.polyPoints = distinctCleansedPolygon.ToList();
                if (polyp.polyPoints.Count() > 3)
                {
                    if (!polyp.polyPoints[0].STEquals(geogStart)) // Reset first point to orignial first point
                    {
                        polyp.polyPoints.Insert(0, geogStart);
                    }
                    if (!polyp.polyPoints[polyp.polyPoints.Count - 1].STEquals(geogStart)) // Ensure to close polygon ring            
                    {
                        polyp.polyPoints.Add(geogStart);
                    }
                    cleanPolygon.Add(polyp);
                }

                //Clean interior rings        
                if (polyp.polyPoints.Count() > 3)
                {
                    List<interiorRing> cleanIrList = new List<interiorRing>();
                    foreach (interiorRing rir in polyp.irRingList)
                    {
                        //Clean polygon edge points
                        geogStart = rir.irPoints[0];
                        prevPoint = geogStart;

                        List<SqlGeography> cleansedirPolygon = new List<SqlGeography>();
                        foreach (SqlGeography currPoint in rir.irPoints)
                        {
                            if (!currPoint.STEquals(prevPoint))
                            {
                                cleansedirPolygon.Add(currPoint);
                            }

                            prevPoint = currPoint;
                        }

                        //Using Distinct function to remove any duplicate points
                        IEnumerable<SqlGeography> distinctCleansedirPolygon = cleansedirPolygon.Distinct(new DistinctPointComparer());

                        rir.irPoints = distinctCleansedirPolygon.ToList();
                        if (rir.irPoints.Count() > 3)
                        {
                            if (!rir.irPoints[0].STEquals(geogStart)) // Reset first point to orignial first point
                            {
                                rir.irPoints.Insert(0, geogStart);
                            }
                            if (!rir.irPoints[rir.irPoints.Count - 1].STEquals(geogStart)) // Ensure to close polygon ring            
                            {
                                rir.irPoints.Add(geogStart);
                            }
                            cleanIrList.Add(rir);
                        }
                    }
                    polyp.irRingList.Clear();
                    polyp.irRingList = cleanIrList;
                }
            }

            return cleanPolygon;

        }

        /// <summary>
        /// Splits a polygon or multipolygon into its member polygons using the 1-based STGeometryN,
        /// where a single POLYGON counts as one geometry; level is passed on unchanged to set the
        /// grid size.
        /// </summary>
        public static List<polygon> GetPolygons(SqlGeography geog, int level)
        {

            SqlInt32 polyCountInTotalRegionGeog = geog.STNumGeometries();
            List<polygon> polygons = new List<polygon>();
            for (int i = 1; i <= polyCountInTotalRegionGeog; i++)
            {
                polygon poly = new polygon();
                SqlGeography individualGeog = geog.STGeometryN(i);
                poly.polyPoints = GetPolyPoints(individualGeog, level, true);
                poly.irRingList = GetInteriorRings(individualGeog, level);

                polygons.Add(poly);
            }

            return polygons;
        }

        /// <summary>
        /// Reads every vertex of a ring, including the repeated closing point, and snaps it to a
        /// grid. With isFistPoly true the argument is a polygon and its first ring, the exterior,
        /// is read; with false the argument is already a ring handed over by GetInteriorRings.
        /// </summary>
        public static List<SqlGeography> GetPolyPoints(SqlGeography individualGeog, int level, bool isFistPoly)
        {
            SqlGeography ringNGeog;
            if (isFistPoly)
            {
                ringNGeog = individualGeog.RingN(1);
            }
            else
            {
                ringNGeog = individualGeog;
            }

            List<SqlGeography> polyPoints = new List<SqlGeography>();
            for (int ringPts = 1; ringPts <= ringNGeog.STNumPoints(); ringPts++)
            {
                SqlGeography ptGeog = ringNGeog.STPointN(ringPts);

                double longitude = Double.Parse((ptGeog.Long).ToString());
                // The grid step halves for each level above 7: at level 20 the divisor is 2^13 =
                // 8192, giving about 0.00000134 degrees of longitude and 0.00000118 of latitude.
                double distanceMultiplierLong = .01098632 / Math.Pow(2, level - 7);
                // Convert.ToInt32 rounds to the nearest whole step, with halfway cases going to
                // even, rather than cutting off. A longitude of 97.5 at level 20 gives about 72.7
                // million steps, well inside Int32, but a longitude of 180 exceeds Int32 from
                // level 24 and Convert.ToInt32 then throws OverflowException.
                double truncatedLong = Convert.ToInt32(Math.Abs(longitude) / distanceMultiplierLong) * distanceMultiplierLong;

                double latitude = Double.Parse((ptGeog.Lat).ToString());
                double distanceMultiplierLat = .009698274 / Math.Pow(2, level - 7);
                double truncatedLat = Convert.ToInt32(Math.Abs(latitude) / distanceMultiplierLat) * distanceMultiplierLat;

                // The longitude is always written back negative and the latitude always positive,
                // so the snapped point keeps its place only for shapes west of Greenwich and north
                // of the equator.
                SqlGeography truncatedPtGeog = SqlGeography.STPointFromText(new SqlChars("POINT(-" + truncatedLong.ToString(CultureInfo.InvariantCulture) + " " + truncatedLat.ToString(CultureInfo.InvariantCulture) + ")"), 4326);
                polyPoints.Add(truncatedPtGeog);
            }

            return polyPoints;
        }

        /// <summary>
        /// Interior rings are rings 2 onward, since NumRings counts the exterior ring as 1; a
        /// polygon with only one ring returns an empty list.
        /// </summary>
        public static List<interiorRing> GetInteriorRings(SqlGeography individualGeog, int level)
        {
            SqlInt32 interiorRingCountInTotalRegionGeog = individualGeog.NumRings();

            List<interiorRing> interiorRingList = new List<interiorRing>();

            if (interiorRingCountInTotalRegionGeog >= 1)
            {
                for (int ii = 2; ii <= interiorRingCountInTotalRegionGeog; ii++)
                {
                    interiorRing ir = new interiorRing();
                    ir.irPoints = GetPolyPoints(individualGeog.RingN(ii), level, false);
                    interiorRingList.Add(ir);
                }
            }
            return interiorRingList;
        }

        #endregion
    }
}
