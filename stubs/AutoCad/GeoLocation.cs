// Stand-in for AutoCAD's geolocation data (AutoCAD can't be had here): the drawing's geographic
// coordinate system, which CGEOCS reads back.
namespace Autodesk.AutoCAD.DatabaseServices;

public enum TypeOfCoordinates { CoordinateTypeGrid = 2 }

public class GeoLocationData : DBObject
{
    public ObjectId BlockTableRecordId { get; set; }
    public string CoordinateSystem { get; set; } = "";
    public TypeOfCoordinates TypeOfCoordinates { get; set; }
    public UnitsValue HorizontalUnits { get; set; }

    /// <summary>Adds the data to the database of its block (model space).</summary>
    public ObjectId PostToDb() => (BlockTableRecordId.Database ?? throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase)).Adauga(this, BlockTableRecordId);
}

public partial class Database
{
    /// <summary>The drawing's geolocation data; throws when it has none.</summary>
    public ObjectId GeoDataObject => Geo?.ObjectId ?? throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound);

    internal GeoLocationData? Geo => Toate.OfType<GeoLocationData>().FirstOrDefault();
}
