// Stand-in for AutoCAD's text, block reference, dimension, multileader and table entities
// (Autodesk.AutoCAD.DatabaseServices; AutoCAD itself can't be had here). Text sizes are estimated (0.6 × height per character).
using System.Collections;
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Btr = Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Keeps the entities' properties as plain fields and works out extents and transforms with simple
/// box, direction and scale helpers instead of font metrics. Block references keep their attribute
/// ids in a list. Their TransformBy and GeometricExtents walk that list, and AppendAttribute adds
/// to it. Tables keep row heights, column widths, cell texts, text heights and merged ranges in
/// lists and dictionaries, which the row, column, cell-range and cell wrappers read and write by
/// index.
/// </summary>
public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextMid = 4 }
public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
public enum AttachmentPoint { TopLeft = 1, BottomLeft = 7 }
public enum ContentType { BlockContent = 1, MTextContent = 2 }

public class DBText : Entity
{
    public DBText() { }
    internal override string NumeDxf => "TEXT";
    public string TextString { get; set; } = "";
    public Point3d Position { get; set; }
    public Point3d AlignmentPoint { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    internal double WidthFactor { get; set; } = 1;
    internal double Oblique { get; set; }
    public TextHorizontalMode HorizontalMode { get; set; }
    public TextVerticalMode VerticalMode { get; set; }
    public ObjectId TextStyleId { get; set; }
    internal bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
    internal double Lat => (TextString ?? "").Length * Height * 0.6 * WidthFactor;
    public override void SetDatabaseDefaults(Database db)
    {
        base.SetDatabaseDefaults(db);
        TextStyleId = db.Textstyle;
        if (Height == 0) Height = db.Textsize;
    }
    // Position from AlignmentPoint for the non-default alignments
    public void AdjustAlignment(Database db)
    {
        if (IsDefaultAlignment) return;
        double x = HorizontalMode switch { TextHorizontalMode.TextLeft => 0, TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => Lat / 2, _ => Lat };
        double y = HorizontalMode == TextHorizontalMode.TextMid ? Height / 2
            : VerticalMode switch { TextVerticalMode.TextVerticalMid => Height / 2, TextVerticalMode.TextTop => Height, TextVerticalMode.TextBottom => -Height / 3, _ => 0 };
        var u = EntGeo.Directie(Rotation);
        Position = AlignmentPoint - u * x - new Vector3d(-u.Y, u.X, 0) * y;
    }
    public override Extents3d GeometricExtents => Lat > 0 ? EntGeo.Caseta(Position, Rotation, 0, 0, Lat, Height) : throw new Exception(ErrorStatus.InvalidExtents);
    // mirrored text stays readable (MIRRTEXT 0)
    public override void TransformBy(Matrix3d m)
    {
        var u = EntGeo.Directie(Rotation); var p = Position;
        if (m.Det3 < 0 && u.TransformBy(m).X < -1e-9) { p += u * Lat; u = -u; }
        Position = p.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
        Rotation = EntGeo.Unghi(m, Math.Atan2(u.Y, u.X)); Height *= EntGeo.Scara(m);
    }
}

public class AttributeDefinition : DBText
{
    public AttributeDefinition() { }
    internal override string NumeDxf => "ATTDEF";
    public string Tag { get; set; } = "";
    public string Prompt { get; set; } = "";
    public bool Constant { get; set; }
    internal bool Invisible { get; set; }
}

public class AttributeReference : DBText
{
    public AttributeReference() { }
    internal override string NumeDxf => "ATTRIB";
    public string Tag { get; set; } = "";
    public bool Invisible { get; set; }
    public MText? MTextAttribute { get; set; }
    public bool IsMTextAttribute => MTextAttribute != null;
    // the definition's properties, text and tag, placed by the block transform
    public void SetAttributeFromBlock(AttributeDefinition attDef, Matrix3d blockTransform)
    {
        Instantanee.Copiaza(attDef, this, typeof(Entity));
        Instantanee.Copiaza(attDef, this, typeof(DBText));
        Tag = attDef.Tag; Invisible = attDef.Invisible;
        TransformBy(blockTransform);
    }
}

public class MText : Entity
{
    public MText() { }
    internal override string NumeDxf => "MTEXT";
    public string Contents { get; set; } = "";
    public string Text => Simplu(Contents ?? "");
    public Point3d Location { get; set; }
    public double TextHeight { get; set; }
    public double Width { get; set; }
    public double Rotation { get; set; }
    public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
    internal ObjectId TextStyleId { get; set; }
    public override void SetDatabaseDefaults(Database db)
    {
        base.SetDatabaseDefaults(db);
        TextStyleId = db.Textstyle;
        if (TextHeight == 0) TextHeight = db.Textsize;
    }
    // plain text: \P → line break, \\ \{ \} → the character, formatting codes and braces dropped
    internal static string Simplu(string s)
    {
        var b = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c is '{' or '}') continue;
            if (c != '\\' || i + 1 >= s.Length) { b.Append(c); continue; }
            char k = s[++i];
            if (k is 'P' or 'X') b.Append('\n');
            else if (k == '~') b.Append(' ');
            else if (k is 'L' or 'l' or 'O' or 'o' or 'K' or 'k') { }
            else if (k == 'U' && i + 5 < s.Length && s[i + 1] == '+' && int.TryParse(s.Substring(i + 2, 4), NumberStyles.HexNumber, null, out int u)) { b.Append((char)u); i += 5; }
            else if ("fFHhCcTtQqWwAapS".IndexOf(k) >= 0)
            {
                int j = s.IndexOf(';', i); if (j < 0) j = s.Length;
                if (k == 'S') b.Append(s.Substring(i + 1, j - i - 1).Replace('^', '/').Replace('#', '/'));
                i = j;
            }
            else b.Append(k);
        }
        return b.ToString();
    }
    public override Extents3d GeometricExtents
    {
        get
        {
            var r = Text.Split('\n'); double h = TextHeight, inalt = h * (1 + (r.Length - 1) * 5.0 / 3);
            double w = Width > 0 ? Width : r.Max(x => x.Length) * h * 0.6;
            if (w <= 0 || h <= 0) throw new Exception(ErrorStatus.InvalidExtents);
            int a = (int)Attachment - 1; double x0 = -w * (a % 3) / 2, y0 = -inalt + inalt * (a / 3) / 2;
            return EntGeo.Caseta(Location, Rotation, x0, y0, x0 + w, y0 + inalt);
        }
    }
    public override void TransformBy(Matrix3d m)
    {
        var u = EntGeo.Directie(Rotation);
        if (m.Det3 < 0 && u.TransformBy(m).X < -1e-9) u = -u;
        double s = EntGeo.Scara(m);
        Location = Location.TransformBy(m); Rotation = EntGeo.Unghi(m, Math.Atan2(u.Y, u.X)); TextHeight *= s; Width *= s;
    }
}

public class BlockReference : Entity
{
    internal List<ObjectId> Atribute = new();
    internal ObjectId Dinamic; // the dynamic block definition when it differs from BlockTableRecord
    public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
    internal override string NumeDxf => "INSERT";
    public Point3d Position { get; set; }
    public double Rotation { get; set; }
    public Scale3d ScaleFactors { get; set; } = new(1);
    public ObjectId BlockTableRecord { get; set; }
    public ObjectId DynamicBlockTableRecord => Dinamic.IsNull ? BlockTableRecord : Dinamic;
    public bool IsDynamicBlock => !Dinamic.IsNull || DynamicBlockTableRecord.O is Btr { IsDynamicBlock: true };
    public string Name => (BlockTableRecord.O as Btr)?.Name ?? "";
    public AttributeCollection AttributeCollection => new(this);
    /// <summary>
    /// A new empty collection comes back on every call, even for a dynamic block, whereas AutoCAD
    /// lists the reference's dynamic properties here.
    /// </summary>
    public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection => new();
    public Matrix3d BlockTransform
    {
        get
        {
            var s = ScaleFactors; var o = (BlockTableRecord.O as Btr)?.Origin ?? Point3d.Origin;
            return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                * new Matrix3d([s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1]) * Matrix3d.Displacement(-o.GetAsVector());
        }
    }
    // the definition's entities placed by BlockTransform, with the visible attributes
    public override Extents3d GeometricExtents
    {
        get
        {
            var m = BlockTransform; bool uni = m.IsUniscaledOrtho(); var pt = new List<Point3d>();
            void Pune(Extents3d e) { pt.Add(e.MinPoint); pt.Add(e.MaxPoint); }
            if (BlockTableRecord.O is Btr b)
                foreach (var id in b)
                    if (id.O is Entity e && e is not AttributeDefinition)
                        try
                        {
                            if (uni) { var c = (Entity)e.Clone(); c.TransformBy(m); Pune(c.GeometricExtents); }
                            else { var x = e.GeometricExtents; x.TransformBy(m); Pune(x); }
                        }
                        catch { }
            foreach (var id in Atribute) if (id.O is AttributeReference { Sters: false, Invisible: false } a) try { Pune(a.GeometricExtents); } catch { }
            return Extents3d.DinPuncte(pt);
        }
    }
    // keeps X scale signed for mirrors, Y scale's sign as it was
    public override void TransformBy(Matrix3d m)
    {
        var s = ScaleFactors;
        var cx = EntGeo.Directie(Rotation).TransformBy(m) * s.X;
        var cy = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(m) * s.Y;
        double sy = (s.Y < 0 ? -1 : 1) * cy.Length, r = Math.Atan2(cy.Y / sy, cy.X / sy) - Math.PI / 2;
        ScaleFactors = new Scale3d(cx.X * Math.Cos(r) + cx.Y * Math.Sin(r), sy, s.Z * Vector3d.ZAxis.TransformBy(m).Z);
        Rotation = EntGeo.Norm(r); Position = Position.TransformBy(m);
        foreach (var id in Atribute) if (id.O is Entity a) { a.Scrie(); a.TransformBy(m); }
    }
    internal override List<ObjectId>? Copii { get => Atribute; set => Atribute = value!; }
}

public sealed class AttributeCollection : IEnumerable
{
    readonly BlockReference br;
    internal AttributeCollection(BlockReference br) { this.br = br; }
    public int Count => br.Atribute.Count;
    public IEnumerator GetEnumerator() => br.Atribute.GetEnumerator();
    // owned by the reference; joins the database with it
    public ObjectId AppendAttribute(AttributeReference attributeToAdd)
    {
        br.Scrie();
        var id = br.Db != null ? br.Db.Adauga(attributeToAdd, br.ObjectId) : new ObjectId(attributeToAdd);
        br.Atribute.Add(id);
        return id;
    }
}

// the stand-in's references carry no dynamic properties
public sealed class DynamicBlockReferenceProperty
{
    DynamicBlockReferenceProperty() { }
    public string PropertyName { get; }
    public object Value { get; }
}

public sealed class DynamicBlockReferencePropertyCollection : IEnumerable
{
    internal DynamicBlockReferencePropertyCollection() { }
    /// <summary>
    /// Always enumerates nothing. In AutoCAD the collection holds one property object for each
    /// dynamic parameter of the block.
    /// </summary>
    public IEnumerator GetEnumerator() => Enumerable.Empty<DynamicBlockReferenceProperty>().GetEnumerator();
}

public abstract class Dimension : Entity
{
    internal override string NumeDxf => "DIMENSION";
    public string DimensionText { get; set; } = "";
    internal ObjectId DimensionStyle { get; set; }
    internal Point3d TextPosition { get; set; }
    public abstract double Measurement { get; }
    internal abstract IEnumerable<Point3d> Puncte();
    public override Extents3d GeometricExtents => Extents3d.DinPuncte(Puncte());
}

public class AlignedDimension : Dimension
{
    /// <summary>
    /// This parameterless constructor is internal, unlike AutoCAD, where AlignedDimension has a
    /// public parameterless constructor. Outside code must use the five-argument one.
    /// </summary>
    internal AlignedDimension() { }
    public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
    {
        XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimText ?? ""; DimensionStyle = dimStyle;
        var p = Puncte().ToList(); TextPosition = p[2] + (p[3] - p[2]) * 0.5;
    }
    public Point3d XLine1Point { get; set; }
    public Point3d XLine2Point { get; set; }
    internal Point3d DimLinePoint { get; set; }
    public override double Measurement => XLine1Point.DistanceTo(XLine2Point);
    internal override IEnumerable<Point3d> Puncte()
    {
        var u = (XLine2Point - XLine1Point).GetNormal(); var n = new Vector3d(-u.Y, u.X, 0) * (DimLinePoint - XLine1Point).DotProduct(new Vector3d(-u.Y, u.X, 0));
        return [XLine1Point, XLine2Point, XLine1Point + n, XLine2Point + n];
    }
    public override void TransformBy(Matrix3d m)
    {
        XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m);
        DimLinePoint = DimLinePoint.TransformBy(m); TextPosition = TextPosition.TransformBy(m);
    }
}

// measures along its Rotation
public class RotatedDimension : Dimension
{
    /// <summary>
    /// Both constructors are missing for outside code: this one is internal and there is none
    /// taking a rotation and points. AutoCAD's RotatedDimension offers both publicly.
    /// </summary>
    internal RotatedDimension() { }
    public double Rotation { get; set; }
    public Point3d XLine1Point { get; set; }
    public Point3d XLine2Point { get; set; }
    internal Point3d DimLinePoint { get; set; }
    Vector3d U => EntGeo.Directie(Rotation);
    public override double Measurement => Math.Abs((XLine2Point - XLine1Point).DotProduct(U));
    internal override IEnumerable<Point3d> Puncte() =>
        [XLine1Point, XLine2Point, DimLinePoint + U * (XLine1Point - DimLinePoint).DotProduct(U), DimLinePoint + U * (XLine2Point - DimLinePoint).DotProduct(U)];
    public override void TransformBy(Matrix3d m)
    {
        Rotation = EntGeo.Unghi(m, Rotation);
        XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m);
        DimLinePoint = DimLinePoint.TransformBy(m); TextPosition = TextPosition.TransformBy(m);
    }
}

// One leader per line; a line's first vertex is its arrow point. The MText is a non-database child.
public class MLeader : Entity
{
    internal List<Point3d[]> Linii = new();
    internal Dictionary<ObjectId, string> ValoriBloc = new();
    double inaltime;
    public MLeader() { }
    internal override string NumeDxf => "MULTILEADER";
    public ContentType ContentType { get; set; } = ContentType.MTextContent;
    public MText? MText { get; set; }
    public double TextHeight { get => inaltime; set { inaltime = value; if (MText != null) MText.TextHeight = value; } }
    public ObjectId BlockContentId { get; set; }
    public Point3d BlockPosition { get; set; }
    public double Scale { get; set; } = 1;
    public ArrayList GetLeaderIndexes() => new(Enumerable.Range(0, Linii.Count).ToList());
    public ArrayList GetLeaderLineIndexes(int leaderIndex) => new() { leaderIndex };
    public Point3d GetFirstVertex(int leaderLineIndex) => Linii[leaderLineIndex][0];
    public int AddLeaderLine(Point3d point) { Scrie(); Linii.Add([point]); return Linii.Count - 1; }
    public AttributeReference GetBlockAttribute(ObjectId attDefId)
    {
        var a = new AttributeReference();
        if (attDefId.O is AttributeDefinition d)
            a.SetAttributeFromBlock(d, Matrix3d.Displacement(BlockPosition.GetAsVector()) * Matrix3d.Scaling(Scale, Point3d.Origin));
        if (ValoriBloc.TryGetValue(attDefId, out var v)) a.TextString = v;
        return a;
    }
    public override Extents3d GeometricExtents
    {
        get
        {
            var pt = Linii.SelectMany(l => l).ToList();
            if (ContentType == ContentType.BlockContent) pt.Add(BlockPosition);
            else if (MText != null) try { var e = MText.GeometricExtents; pt.Add(e.MinPoint); pt.Add(e.MaxPoint); } catch { pt.Add(MText.Location); }
            return Extents3d.DinPuncte(pt);
        }
    }
    public override void TransformBy(Matrix3d m)
    {
        Linii = Linii.Select(l => l.Select(p => p.TransformBy(m)).ToArray()).ToList();
        if (MText != null) { var t = (MText)MText.Clone(); t.TransformBy(m); MText = t; }
        BlockPosition = BlockPosition.TransformBy(m); Scale *= EntGeo.Scara(m); inaltime *= EntGeo.Scara(m);
    }
}

// A table is a block reference; Position is its top-left corner, rows run downwards.
public class Table : BlockReference
{
    internal List<double> Inaltimi = new(), Latimi = new();
    internal Dictionary<(int, int), string> Texte = new();
    internal Dictionary<(int, int), double> InaltimiText = new();
    internal List<(int, int, int, int)> Unite = new();
    public Table() : base(Point3d.Origin, ObjectId.Null) { }
    internal override string NumeDxf => "ACAD_TABLE";
    public ObjectId TableStyle { get; set; }
    public void SetSize(int rows, int columns) { Inaltimi = Enumerable.Repeat(9.0, rows).ToList(); Latimi = Enumerable.Repeat(63.5, columns).ToList(); }
    public RowsCollection Rows => new(this);
    public ColumnsCollection Columns => new(this);
    public CellRange Cells => new(this, 0, 0, Inaltimi.Count - 1, Latimi.Count - 1);
    public void MergeCells(CellRange range) { Scrie(); Unite.Add((range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn)); }
    /// <summary>
    /// Does nothing, unlike AutoCAD, where it lays out the table's rows, columns and contents.
    /// Sizes here change only through SetSize, the Height and Width setters and TransformBy.
    /// </summary>
    public void GenerateLayout() { }
    // covered by a merge, not its top-left cell
    internal bool Acoperita(int r, int c) => Unite.Any(u => r >= u.Item1 && r <= u.Item3 && c >= u.Item2 && c <= u.Item4 && (r, c) != (u.Item1, u.Item2));
    public override Extents3d GeometricExtents =>
        Latimi.Count == 0 ? throw new Exception(ErrorStatus.InvalidExtents) : EntGeo.Caseta(Position, Rotation, 0, -Inaltimi.Sum(), Latimi.Sum(), 0);
    // the scale goes into the sizes
    public override void TransformBy(Matrix3d m)
    {
        base.TransformBy(m); double s = Math.Abs(ScaleFactors.Y);
        Inaltimi = Inaltimi.Select(x => x * s).ToList(); Latimi = Latimi.Select(x => x * s).ToList();
        InaltimiText = InaltimiText.ToDictionary(k => k.Key, k => k.Value * s);
        ScaleFactors = new Scale3d(1);
    }
    // the table's own anonymous block
    internal override void LaAdaugare()
    {
        base.LaAdaugare();
        if (!BlockTableRecord.IsNull || Db!.BlockTableId.O is not BlockTable bt) return;
        int n = 1; while (bt.Has("*T" + n)) n++;
        BlockTableRecord = bt.Add(new Btr { Name = "*T" + n });
    }
}

public sealed class RowsCollection
{
    readonly Table t;
    internal RowsCollection(Table t) { this.t = t; }
    public int Count => t.Inaltimi.Count;
    public Row this[int index] => new(t, index);
}
public sealed class Row
{
    readonly Table t; readonly int i;
    internal Row(Table t, int i) { this.t = t; this.i = i; }
    public double Height { get => t.Inaltimi[i]; set => t.Inaltimi[i] = value; }
}
public sealed class ColumnsCollection
{
    readonly Table t;
    internal ColumnsCollection(Table t) { this.t = t; }
    public int Count => t.Latimi.Count;
    public Column this[int index] => new(t, index);
}
public sealed class Column
{
    readonly Table t; readonly int i;
    internal Column(Table t, int i) { this.t = t; this.i = i; }
    public double Width { get => t.Latimi[i]; set => t.Latimi[i] = value; }
}

public sealed class CellRange
{
    readonly Table t;
    internal CellRange(Table t, int r0, int c0, int r1, int c1) { this.t = t; TopRow = r0; LeftColumn = c0; BottomRow = r1; RightColumn = c1; }
    public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) => new(table, topRow, leftColumn, bottomRow, rightColumn);
    internal int TopRow { get; }
    internal int LeftColumn { get; }
    internal int BottomRow { get; }
    internal int RightColumn { get; }
    public Cell this[int row, int column] => row < 0 || column < 0 || row >= t.Inaltimi.Count || column >= t.Latimi.Count
        ? throw new Exception(ErrorStatus.InvalidIndex) : new(t, row, column);
}

// a merged-over cell reads empty
public sealed class Cell
{
    readonly Table t; readonly (int, int) k;
    internal Cell(Table t, int r, int c) { this.t = t; k = (r, c); }
    public string TextString
    {
        get => !t.Acoperita(k.Item1, k.Item2) && t.Texte.TryGetValue(k, out var s) ? s : "";
        set => t.Texte[k] = value ?? "";
    }
    public double? TextHeight
    {
        get => t.InaltimiText.TryGetValue(k, out var h) ? h : null;
        set { if (value is double h) t.InaltimiText[k] = h; else t.InaltimiText.Remove(k); }
    }
}
