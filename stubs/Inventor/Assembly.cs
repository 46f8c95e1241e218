// Stand-in for Autodesk Inventor's assemblies (a host program, not rebuilt here): occurrences of
// part or assembly files placed with a translation, and the constraints between their faces and
// edges, kept as records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Inventor
{
    public class AssemblyDocument : Document
    {
        internal AssemblyDocument(Application app) : base(app, DocumentTypeEnum.kAssemblyDocumentObject)
        {
            ComponentDefinition = new AssemblyComponentDefinition(this);
        }

        public AssemblyComponentDefinition ComponentDefinition { get; }

        /// <summary>Every document placed in this assembly or, through sub-assemblies, below it.</summary>
        public DocumentsEnumerator AllReferencedDocuments
        {
            get
            {
                var all = new DocumentsEnumerator();
                void Walk(AssemblyDocument asm)
                {
                    foreach (var occ in asm.ComponentDefinition.Occurrences.Items)
                    {
                        if (all.Items.Contains(occ.Document)) continue;
                        all.Items.Add(occ.Document);
                        if (occ.Document is AssemblyDocument sub) Walk(sub);
                    }
                }
                Walk(this);
                return all;
            }
        }
    }

    public class DocumentsEnumerator : ItemCollection<Document>
    {
    }

    public class FileDescriptor
    {
        public string FullFileName { get; internal set; }
    }

    public class ComponentOccurrence
    {
        internal ComponentOccurrences Owner;
        internal Document Document;
        internal Vector Translation;

        public string Name { get; internal set; }
        public bool Suppressed { get; private set; }
        public bool Grounded { get; set; }
        public FileDescriptor ReferencedFileDescriptor => new FileDescriptor { FullFileName = Document.FullFileName };

        /// <summary>The bodies of the placed part; an assembly occurrence has none of its own.</summary>
        public SurfaceBodies SurfaceBodies => (Document as PartDocument)?.ComponentDefinition.SurfaceBodies ?? new SurfaceBodies();

        public ComponentOccurrencesEnumerator SubOccurrences
        {
            get
            {
                var subs = new ComponentOccurrencesEnumerator();
                if (Document is AssemblyDocument asm) subs.Items.AddRange(asm.ComponentDefinition.Occurrences.Items);
                return subs;
            }
        }

        public Box RangeBox
        {
            get
            {
                var box = Document is PartDocument part ? part.ComponentDefinition.RangeBox : ((AssemblyDocument)Document).ComponentDefinition.RangeBox;
                var t = new[] { Translation.X, Translation.Y, Translation.Z };
                return Box.Of(new[] { box.MinPoint.X + t[0], box.MinPoint.Y + t[1], box.MinPoint.Z + t[2] },
                              new[] { box.MaxPoint.X + t[0], box.MaxPoint.Y + t[1], box.MaxPoint.Z + t[2] });
            }
        }

        public void Suppress() => Suppressed = true;

        public void Unsuppress() => Suppressed = false;

        public void Delete() => Owner.Items.Remove(this);
    }

    public class ComponentOccurrencesEnumerator : ItemCollection<ComponentOccurrence>
    {
    }

    public class ComponentOccurrences : ItemCollection<ComponentOccurrence>
    {
        private readonly AssemblyDocument _asm;
        private readonly Dictionary<string, int> _placed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal ComponentOccurrences(AssemblyDocument asm)
        {
            _asm = asm;
        }

        /// <summary>Opens the file in the background, as the host does, and places it; the first one is grounded.</summary>
        public ComponentOccurrence Add(string FullDocumentName, Matrix Position)
        {
            var doc = _asm.App.Documents.Open(FullDocumentName, false);
            var stem = Path.GetFileNameWithoutExtension(FullDocumentName);
            _placed.TryGetValue(stem, out var n);
            _placed[stem] = ++n;
            // Only the translation of Position is kept, so a rotated placement lands unrotated,
            // unlike in the host.
            var occ = new ComponentOccurrence
            {
                Owner = this,
                Document = doc,
                Name = $"{stem}:{n}",
                Translation = ((MatrixObject)Position).Translation,
                Grounded = Items.Count == 0,
            };
            Items.Add(occ);
            return occ;
        }
    }

    public class AssemblyConstraint
    {
        public string Name { get; internal set; }
    }

    public class AssemblyConstraints : ItemCollection<AssemblyConstraint>
    {
        /// <summary>
        /// Constraints are kept only as named records. The entities and offsets are ignored and no
        /// occurrence moves, where the host solves the constraint and repositions the parts.
        /// </summary>
        public AssemblyConstraint AddMateConstraint(Face EntityOne, Face EntityTwo, object Offset) => Add("Mate");

        public AssemblyConstraint AddFlushConstraint(Face EntityOne, Face EntityTwo, object Offset) => Add("Flush");

        public AssemblyConstraint AddAngleConstraint(Face EntityOne, Face EntityTwo, object Angle) => Add("Angle");

        public AssemblyConstraint AddTangentConstraint(Face EntityOne, Face EntityTwo, bool InsideTangency, object Offset, object BiasPointOne = null, object BiasPointTwo = null)
        {
            if (EntityOne.SurfaceType != SurfaceTypeEnum.kCylinderSurface && EntityTwo.SurfaceType != SurfaceTypeEnum.kCylinderSurface)
                throw new COMException("Tangential braucht mindestens eine gekruemmte Flaeche.", unchecked((int)0x80070057));
            return Add("Tangent");
        }

        public AssemblyConstraint AddInsertConstraint(Edge EntityOne, Edge EntityTwo, bool AxesOpposed, object Distance, object BiasPointOne = null, object BiasPointTwo = null)
        {
            if (EntityOne.CurveType != CurveTypeEnum.kCircleCurve || EntityTwo.CurveType != CurveTypeEnum.kCircleCurve)
                throw new COMException("Einfuegen braucht zwei kreisfoermige Kanten.", unchecked((int)0x80070057));
            return Add("Insert");
        }

        private AssemblyConstraint Add(string kind)
        {
            var c = new AssemblyConstraint { Name = $"{kind}:{Items.Count(i => i.Name.StartsWith(kind + ":")) + 1}" };
            Items.Add(c);
            return c;
        }
    }

    public class AssemblyComponentDefinition
    {
        internal AssemblyComponentDefinition(AssemblyDocument asm)
        {
            Occurrences = new ComponentOccurrences(asm);
        }

        public ComponentOccurrences Occurrences { get; }
        public AssemblyConstraints Constraints { get; } = new AssemblyConstraints();
        public Parameters Parameters { get; } = new Parameters();

        public Box RangeBox
        {
            get
            {
                var boxes = Occurrences.Items.Where(o => !o.Suppressed).Select(o => o.RangeBox).ToList();
                if (boxes.Count == 0) return new Box();
                return Box.Of(new[] { boxes.Min(b => b.MinPoint.X), boxes.Min(b => b.MinPoint.Y), boxes.Min(b => b.MinPoint.Z) },
                              new[] { boxes.Max(b => b.MaxPoint.X), boxes.Max(b => b.MaxPoint.Y), boxes.Max(b => b.MaxPoint.Z) });
            }
        }
    }
}
