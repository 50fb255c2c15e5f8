// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices entities): entities keep
// layer, colour, XData and the points that made them, so that GeometricExtents and TransformBy give
// true answers. There is no boolean or sectioning engine.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        private string _layer = "0";

        /// <summary>
        /// The layer name; on a database-resident entity it must name an existing layer.
        /// </summary>
        public string Layer
        {
            get => _layer;
            set
            {
                if (Database != null && !((LayerTable)Database.LayerTableId.Object).Has(value))
                {
                    throw new InvalidOperationException("eKeyNotFound");
                }
                _layer = value;
            }
        }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public short ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex(ColorMethod.ByAci, value);
        }

        /// <summary>
        /// The box of the points the entity keeps; an entity without points has no extents.
        /// </summary>
        public Extents3d GeometricExtents
        {
            get
            {
                var ext = new Extents3d();
                bool any = false;
                foreach (var p in Points)
                {
                    ext.AddPoint(p);
                    any = true;
                }
                if (!any)
                {
                    throw new InvalidOperationException("eNullExtents");
                }
                return ext;
            }
        }

        public void TransformBy(Matrix3d transform) => Transform(transform);

        internal abstract IEnumerable<Point3d> Points { get; }

        internal abstract void Transform(Matrix3d m);

        internal static void TransformPoints(List<Point3d> points, Matrix3d m)
        {
            for (int i = 0; i < points.Count; i++)
            {
                points[i] = points[i].TransformBy(m);
            }
        }

        /// <summary>
        /// A point in the plane of the given normal from its object coordinates (x, y, elevation).
        /// </summary>
        internal static Point3d FromOcs(Vector3d normal, double x, double y, double elevation)
        {
            var n = normal.GetNormal();
            var ax = Geo.OcsXAxis(n);
            var ay = n.CrossProduct(ax);
            return Point3d.Origin + ax * x + ay * y + n * elevation;
        }

        internal static Point3d ToOcs(Vector3d normal, Point3d p)
        {
            var n = normal.GetNormal();
            var ax = Geo.OcsXAxis(n);
            var ay = n.CrossProduct(ax);
            var v = p.GetAsVector();
            return new Point3d(v.DotProduct(ax), v.DotProduct(ay), v.DotProduct(n));
        }
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint => Points.First();

        public virtual bool Closed
        {
            get => false;
            set => throw new InvalidOperationException("eNotApplicable");
        }

        /// <summary>
        /// The points a region made from this curve keeps, and a sweep path follows.
        /// </summary>
        internal virtual List<Point3d> Vertices => Points.ToList();

        internal virtual Vector3d PlaneNormal => Vector3d.ZAxis;
    }

    /// <summary>
    /// Lightweight polyline (LWPOLYLINE): 2D vertices in the plane of Normal at Elevation.
    /// Bulges and widths are not kept; segments are taken as straight.
    /// </summary>
    public class Polyline : Curve
    {
        private readonly List<Point2d> _vertices = new List<Point2d>();
        private bool _closed;

        internal override string DxfName => "LWPOLYLINE";
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public int NumberOfVertices => _vertices.Count;

        public override bool Closed
        {
            get => _closed;
            set => _closed = value;
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            _vertices.Insert(index, pt);
        }

        public Point2d GetPoint2dAt(int index) => _vertices[index];
        public Point3d GetPoint3dAt(int index) => FromOcs(Normal, _vertices[index].X, _vertices[index].Y, Elevation);

        public override Point3d StartPoint => GetPoint3dAt(0);

        internal override IEnumerable<Point3d> Points => Enumerable.Range(0, _vertices.Count).Select(GetPoint3dAt);
        internal override Vector3d PlaneNormal => Normal;

        internal override void Transform(Matrix3d m)
        {
            var pts = Points.Select(p => p.TransformBy(m)).ToList();
            Normal = Normal.TransformBy(m).GetNormal();
            for (int i = 0; i < pts.Count; i++)
            {
                var o = ToOcs(Normal, pts[i]);
                _vertices[i] = new Point2d(o.X, o.Y);
                Elevation = o.Z;
            }
            if (pts.Count == 0)
            {
                Elevation = ToOcs(Normal, FromOcs(Normal, 0, 0, Elevation).TransformBy(m)).Z;
            }
        }
    }

    public enum Poly3dType
    {
        SimplePoly = 0
    }

    /// <summary>
    /// 3D polyline (POLYLINE) through its vertices.
    /// </summary>
    public class Polyline3d : Curve
    {
        private readonly List<Point3d> _vertices = new List<Point3d>();
        private bool _closed;

        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            _vertices.AddRange(vertices);
            _closed = closed;
        }

        internal override string DxfName => "POLYLINE";
        public override bool Closed => _closed;

        internal override IEnumerable<Point3d> Points => _vertices;

        internal override Vector3d PlaneNormal
        {
            get
            {
                var n = new Vector3d();
                for (int i = 0; i < _vertices.Count; i++)
                {
                    n += _vertices[i].GetAsVector().CrossProduct(_vertices[(i + 1) % _vertices.Count].GetAsVector());
                }
                return n.IsZeroLength() ? Vector3d.ZAxis : n.GetNormal();
            }
        }

        internal override void Transform(Matrix3d m)
        {
            TransformPoints(_vertices, m);
        }
    }

    public class Line : Curve
    {
        private Point3d _start, _end;

        public Line(Point3d pointer1, Point3d pointer2)
        {
            _start = pointer1;
            _end = pointer2;
        }

        public override Point3d StartPoint => _start;
        internal override IEnumerable<Point3d> Points => new[] { _start, _end };

        internal override void Transform(Matrix3d m)
        {
            _start = _start.TransformBy(m);
            _end = _end.TransformBy(m);
        }
    }

    /// <summary>
    /// A circle; its kept points are 32 points around it in its plane, from its OCS X axis.
    /// </summary>
    public class Circle : Curve
    {
        private const int Segments = 32;

        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Normal = normal.GetNormal();
            Radius = radius;
        }

        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }

        public override bool Closed => true;
        public override Point3d StartPoint => Center + Geo.OcsXAxis(Normal) * Radius;
        internal override Vector3d PlaneNormal => Normal;

        internal override IEnumerable<Point3d> Points
        {
            get
            {
                var ax = Geo.OcsXAxis(Normal);
                var ay = Normal.GetNormal().CrossProduct(ax);
                for (int i = 0; i < Segments; i++)
                {
                    double a = 2 * Math.PI * i / Segments;
                    yield return Center + ax * (Radius * Math.Cos(a)) + ay * (Radius * Math.Sin(a));
                }
            }
        }

        internal override void Transform(Matrix3d m)
        {
            var rim = StartPoint.TransformBy(m);
            Center = Center.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
            Radius = Center.DistanceTo(rim);
        }
    }

    /// <summary>
    /// A planar region: the boundary points of the closed curve it was made from, and its normal.
    /// </summary>
    public class Region : Entity
    {
        internal readonly List<Point3d> Boundary = new List<Point3d>();

        public Vector3d Normal { get; private set; } = Vector3d.ZAxis;

        /// <summary>
        /// One region per closed curve of the collection; open curves make none.
        /// </summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var regions = new DBObjectCollection();
            foreach (DBObject obj in curveSegments)
            {
                if (obj is Curve curve && curve.Closed && curve.Vertices.Count >= 3)
                {
                    var region = new Region { Normal = curve.PlaneNormal.GetNormal() };
                    region.Boundary.AddRange(curve.Vertices);
                    regions.Add(region);
                }
            }
            return regions;
        }

        internal override IEnumerable<Point3d> Points => Boundary;

        internal override void Transform(Matrix3d m)
        {
            TransformPoints(Boundary, m);
            Normal = Normal.TransformBy(m).GetNormal();
        }
    }

    /// <summary>
    /// A 3D solid (3DSOLID), kept as the points of the profiles that made it.
    /// </summary>
    public class Solid3d : Entity
    {
        private readonly List<Point3d> _points = new List<Point3d>();

        internal override string DxfName => "3DSOLID";

        /// <summary>
        /// The region's boundary, and the same moved by height along the region's normal.
        /// </summary>
        public void Extrude(Region region, double height, double taperAngle)
        {
            var move = region.Normal * height;
            _points.Clear();
            _points.AddRange(region.Boundary);
            _points.AddRange(region.Boundary.Select(p => p + move));
        }

        /// <summary>
        /// The region's boundary moved to each vertex of the path, relative to the path's start.
        /// </summary>
        public void ExtrudeAlongPath(Region region, Curve path, double taperAngle)
        {
            var start = path.StartPoint;
            _points.Clear();
            foreach (var vertex in path.Vertices)
            {
                var move = vertex - start;
                _points.AddRange(region.Boundary.Select(p => p + move));
            }
        }

        internal override IEnumerable<Point3d> Points => _points;

        internal override void Transform(Matrix3d m)
        {
            TransformPoints(_points, m);
        }
    }

    /// <summary>
    /// A polyface mesh (POLYLINE): its vertices and face records are sub-objects, appended once the
    /// mesh is in a database.
    /// </summary>
    public class PolyFaceMesh : Entity
    {
        private readonly List<DBObject> _children = new List<DBObject>();

        internal override string DxfName => "POLYLINE";
        public short NumVertices => (short)_children.OfType<PolyFaceMeshVertex>().Count();
        public short NumFaces => (short)_children.OfType<FaceRecord>().Count();

        public ObjectId AppendVertex(PolyFaceMeshVertex vertex) => AppendChild(vertex);

        public ObjectId AppendFaceRecord(FaceRecord face)
        {
            for (short i = 0; i < 4; i++)
            {
                if (Math.Abs(face.GetVertexAt(i)) > NumVertices)
                {
                    throw new InvalidOperationException("eInvalidIndex");
                }
            }
            return AppendChild(face);
        }

        private ObjectId AppendChild(DBObject child)
        {
            if (Database == null)
            {
                throw new InvalidOperationException("eNoDatabase");
            }
            Database.Register(child, this);
            _children.Add(child);
            return child.ObjectId;
        }

        internal override void RemoveChild(DBObject child) => _children.Remove(child);
        internal override IEnumerable<Point3d> Points => _children.OfType<PolyFaceMeshVertex>().Select(v => v.Position);

        internal override void Transform(Matrix3d m)
        {
            foreach (var v in _children.OfType<PolyFaceMeshVertex>())
            {
                v.Position = v.Position.TransformBy(m);
            }
        }
    }

    public class PolyFaceMeshVertex : Entity
    {
        public PolyFaceMeshVertex(Point3d position)
        {
            Position = position;
        }

        internal override string DxfName => "VERTEX";
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> Points => new[] { Position };
        internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);
    }

    /// <summary>
    /// One face of a polyface mesh: up to four 1-based vertex indices, 0 for unused (negative for
    /// an invisible edge).
    /// </summary>
    public class FaceRecord : Entity
    {
        private readonly short[] _indices = new short[4];

        public FaceRecord(short vertex0, short vertex1, short vertex2, short vertex3)
        {
            _indices[0] = vertex0;
            _indices[1] = vertex1;
            _indices[2] = vertex2;
            _indices[3] = vertex3;
        }

        internal override string DxfName => "VERTEX";
        public short GetVertexAt(short index) => _indices[index];
        internal override IEnumerable<Point3d> Points => Enumerable.Empty<Point3d>();

        internal override void Transform(Matrix3d m)
        {
        }
    }

    public enum HatchPatternType
    {
        PreDefined = 1
    }

    [Flags]
    public enum HatchLoopTypes
    {
        Outermost = 16
    }

    /// <summary>
    /// A hatch (HATCH): keeps the boundary points of the entities its loops were made from.
    /// </summary>
    public class Hatch : Entity
    {
        private readonly List<List<Point3d>> _loops = new List<List<Point3d>>();

        internal override string DxfName => "HATCH";
        public string PatternName { get; private set; } = string.Empty;
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool Associative { get; set; }

        public void SetHatchPattern(HatchPatternType patternType, string patternName)
        {
            PatternName = patternName;
        }

        /// <summary>
        /// A loop through the points of the given database entities.
        /// </summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            var loop = new List<Point3d>();
            foreach (ObjectId id in dbObjIds)
            {
                if (id.IsNull || id.Object is not Entity entity)
                {
                    throw new InvalidOperationException("eInvalidInput");
                }
                loop.AddRange(entity is Curve curve ? curve.Vertices : entity.Points);
            }
            _loops.Add(loop);
        }

        /// <summary>
        /// The fill is not drawn here; a hatch without loops cannot be evaluated.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
            if (_loops.Count == 0)
            {
                throw new InvalidOperationException("eInvalidInput");
            }
        }

        internal override IEnumerable<Point3d> Points => _loops.SelectMany(l => l);

        internal override void Transform(Matrix3d m)
        {
            foreach (var loop in _loops)
            {
                TransformPoints(loop, m);
            }
            var origin = FromOcs(Normal, 0, 0, Elevation).TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
            Elevation = ToOcs(Normal, origin).Z;
        }
    }

    public enum AttachmentPoint
    {
        TopLeft = 1,
        MiddleCenter = 5
    }

    /// <summary>
    /// Multiline text (MTEXT), kept as its location point.
    /// </summary>
    public class MText : Entity
    {
        internal override string DxfName => "MTEXT";
        public Point3d Location { get; set; }
        public string Contents { get; set; } = string.Empty;
        public double TextHeight { get; set; } = 2.5;
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        internal override IEnumerable<Point3d> Points => new[] { Location };

        internal override void Transform(Matrix3d m)
        {
            Location = Location.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
        }
    }

    /// <summary>
    /// An insert (INSERT); the project only reads and writes its XData, so it keeps no points.
    /// </summary>
    public class BlockReference : Entity
    {
        internal override string DxfName => "INSERT";
        internal override IEnumerable<Point3d> Points => Enumerable.Empty<Point3d>();

        internal override void Transform(Matrix3d m)
        {
        }
    }
}
