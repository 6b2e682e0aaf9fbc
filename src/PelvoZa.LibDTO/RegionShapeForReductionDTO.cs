using Microsoft.SqlServer.Types;

namespace PelvoZa.LibDTO
{
    /// <summary>
    /// One region's shape, as the point reduction reads and writes it.
    /// </summary>
    public class RegionShapeForReductionDTO
    {
        public int regionID { get; set; }

        public SqlGeography mapGeog { get; set; }
    }
}
