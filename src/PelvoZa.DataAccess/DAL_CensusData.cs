using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Types;
using Npgsql;
using PelvoZa.LibDTO;

namespace PelvoZa.DataAccess
{
    /// <summary>
    /// The census database (PostgreSQL, schema in CensusData.sql). Its connection string is the
    /// setting CENSUS_DB_CONNECTION, by default the census database on localhost.
    /// </summary>
    public class DAL_CensusData
    {
        internal static string ConnectionString
        {
            get
            {
                return Environment.GetEnvironmentVariable("CENSUS_DB_CONNECTION")
                    ?? "Host=localhost;Username=census;Password=census;Database=census";
            }
        }

        /// <summary>
        /// Every region of the layer; a NULL shape comes back as an empty SqlGeography.
        /// </summary>
        public List<RegionShapeForReductionDTO> GetDistrictGeographyShapesByLayer(int layerID)
        {
            List<RegionShapeForReductionDTO> shapes = new List<RegionShapeForReductionDTO>();
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT RegionID, MapGeog FROM DistrictGeography WHERE LayerID = @layerID", connection))
            {
                command.Parameters.AddWithValue("layerID", layerID);
                connection.Open();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        RegionShapeForReductionDTO shape = new RegionShapeForReductionDTO();
                        shape.regionID = reader.GetInt32(0);
                        shape.mapGeog = reader.IsDBNull(1) ? new SqlGeography() : SqlGeography.STGeomFromText(new SqlChars(reader.GetString(1)), 4326);
                        shapes.Add(shape);
                    }
                }
            }
            return shapes;
        }

        /// <summary>
        /// Writes each shape back to its region; an empty SqlGeography is stored as NULL.
        /// </summary>
        public void UpdateDistrictGeographyShapesByLayer(List<RegionShapeForReductionDTO> shapes)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                foreach (RegionShapeForReductionDTO shape in shapes)
                {
                    using (NpgsqlCommand command = new NpgsqlCommand("UPDATE DistrictGeography SET MapGeog = @mapGeog WHERE RegionID = @regionID", connection))
                    {
                        command.Parameters.AddWithValue("mapGeog", shape.mapGeog.IsNull ? (object)DBNull.Value : new string(shape.mapGeog.STAsText().Value));
                        command.Parameters.AddWithValue("regionID", shape.regionID);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
