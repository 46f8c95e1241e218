// Stand-in for Autodesk Inventor's interop assembly (a host program, not rebuilt here): the 1-based
// collections and small value types that the add-in reads.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Inventor
{
    /// <summary>
    /// Base of every host collection: items are numbered from 1, as in the host; a number out of
    /// range fails the way the host's "parameter is incorrect" does.
    /// </summary>
    public class ItemCollection<T> : IEnumerable
    {
        internal readonly List<T> Items = new List<T>();

        public int Count => Items.Count;

        public T this[int index]
        {
            get
            {
                if (index < 1 || index > Items.Count)
                    throw new ArgumentException($"Index {index} liegt ausserhalb von 1..{Items.Count}.");
                return Items[index - 1];
            }
        }

        public IEnumerator GetEnumerator() => new List<T>(Items).GetEnumerator();

        internal T Find(Func<T, bool> match, string what)
        {
            foreach (var item in Items)
                if (match(item)) return item;
            throw new ArgumentException($"{what} nicht gefunden.");
        }
    }

    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class Point2d
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class Vector
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class Box
    {
        public Point MinPoint { get; internal set; } = new Point();
        public Point MaxPoint { get; internal set; } = new Point();

        internal static Box Of(double[] min, double[] max) => new Box
        {
            MinPoint = new Point { X = min[0], Y = min[1], Z = min[2] },
            MaxPoint = new Point { X = max[0], Y = max[1], Z = max[2] },
        };
    }

    public class MatrixObject : Matrix
    {
        internal Vector Translation = new Vector();

        /// <summary>
        /// Only a translation is kept, so the sixteen cells are always the identity with the
        /// translation's X, Y and Z in cells 3, 7 and 11, and SetTranslation ignores ResetRotation;
        /// Inventor's matrix can also carry a rotation.
        /// </summary>
        public void GetMatrixData(ref Array Cells)
        {
            var cells = new double[16];
            cells[0] = cells[5] = cells[10] = cells[15] = 1;
            cells[3] = Translation.X;
            cells[7] = Translation.Y;
            cells[11] = Translation.Z;
            Array.Copy(cells, Cells, Math.Min(Cells.Length, 16));
        }

        public void SetTranslation(Vector Translation, bool ResetRotation = false) => this.Translation = Translation;
    }

    public class ObjectCollectionObject : ObjectCollection
    {
        internal readonly List<object> Items = new List<object>();

        public void Add(object Object) => Items.Add(Object);

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class FaceCollection : ItemCollection<Face>
    {
        public void Add(Face face) => Items.Add(face);
    }

    public class EdgeCollection : ItemCollection<Edge>
    {
        public void Add(Edge edge) => Items.Add(edge);
    }

    public class TransientGeometry
    {
        public Point2d CreatePoint2d(double XCoord = 0, double YCoord = 0) => new Point2d { X = XCoord, Y = YCoord };

        public Matrix CreateMatrix() => new MatrixObject();

        public Vector CreateVector(double XCoord = 0, double YCoord = 0, double ZCoord = 0) => new Vector { X = XCoord, Y = YCoord, Z = ZCoord };
    }

    public class TranslationContext
    {
        public IOMechanismEnum Type { get; set; }
    }

    public class NameValueMap
    {
    }

    public class DataMedium
    {
        public string FileName { get; set; }
    }

    public class TransientObjects
    {
        /// <summary>
        /// The optional argument is ignored in all three collection creators here, so a new
        /// collection always starts empty, whereas Inventor fills it with the objects passed in.
        /// </summary>
        public FaceCollection CreateFaceCollection(object Faces = null) => new FaceCollection();

        public EdgeCollection CreateEdgeCollection(object Edges = null) => new EdgeCollection();

        public ObjectCollection CreateObjectCollection(object Objects = null) => new ObjectCollectionObject();

        public TranslationContext CreateTranslationContext() => new TranslationContext();

        public NameValueMap CreateNameValueMap() => new NameValueMap();

        public DataMedium CreateDataMedium() => new DataMedium();
    }
}
