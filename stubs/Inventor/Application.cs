// Stand-in for Autodesk Inventor's Application object (a host program, not rebuilt here): an
// in-memory host that keeps open documents, saved files, add-ins, commands and the view, so what a
// tool changes is what the next read shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Inventor
{
    public class Application
    {
        /// <summary>Documents saved by this Application, so reopening a file gives its content back.</summary>
        internal readonly Dictionary<string, Document> Saved = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<DocumentTypeEnum, int> NewDocumentCounts = new Dictionary<DocumentTypeEnum, int>();

        public Application()
        {
            Documents = new Documents(this);
            ApplicationAddIns = new ApplicationAddIns();
        }

        public Document ActiveDocument { get; internal set; }
        public Documents Documents { get; }
        public TransientGeometry TransientGeometry { get; } = new TransientGeometry();
        public TransientObjects TransientObjects { get; } = new TransientObjects();
        public FileManager FileManager { get; } = new FileManager();
        public ApplicationAddIns ApplicationAddIns { get; }
        public CommandManager CommandManager { get; } = new CommandManager();
        public View ActiveView { get; } = new View();
        public UserInterfaceManager UserInterfaceManager { get; } = new UserInterfaceManager();
        public bool SilentOperation { get; set; }
    }

    public class Documents : ItemCollection<Document>
    {
        private readonly Application _app;

        internal Documents(Application app)
        {
            _app = app;
        }

        public Document Add(DocumentTypeEnum DocumentType, string TemplateFileName = "", bool CreateVisible = true)
        {
            _app.NewDocumentCounts.TryGetValue(DocumentType, out var n);
            _app.NewDocumentCounts[DocumentType] = ++n;
            var template = TemplateFileName ?? "";
            // A part counts as sheet metal only when the template name contains "Sheet Metal" or
            // "Blech"; the host goes by the template's content.
            Document doc = DocumentType switch
            {
                DocumentTypeEnum.kPartDocumentObject => new PartDocument(_app,
                    template.IndexOf("Sheet Metal", StringComparison.OrdinalIgnoreCase) >= 0 || template.IndexOf("Blech", StringComparison.OrdinalIgnoreCase) >= 0),
                DocumentTypeEnum.kAssemblyDocumentObject => new AssemblyDocument(_app),
                DocumentTypeEnum.kDrawingDocumentObject => new DrawingDocument(_app),
                _ => throw new COMException("Unbekannter Dokumenttyp."),
            };
            doc.DisplayName = DocumentType switch
            {
                DocumentTypeEnum.kPartDocumentObject => "Part",
                DocumentTypeEnum.kAssemblyDocumentObject => "Assembly",
                _ => "Drawing",
            } + n;
            Register(doc, CreateVisible);
            return doc;
        }

        /// <summary>
        /// An open document is returned as it is; a file saved earlier by this Application comes back
        /// with its content; any other existing file opens as an empty document of the type its
        /// extension names.
        /// </summary>
        public Document Open(string FullDocumentName, bool OpenVisible = true)
        {
            foreach (var open in Items)
            {
                if (string.Equals(open.FullFileName, FullDocumentName, StringComparison.OrdinalIgnoreCase))
                {
                    if (OpenVisible) _app.ActiveDocument = open;
                    return open;
                }
            }
            if (!_app.Saved.TryGetValue(FullDocumentName, out var doc))
            {
                if (!File.Exists(FullDocumentName))
                    throw new COMException($"Datei '{FullDocumentName}' nicht gefunden.", unchecked((int)0x80004005));
                doc = Path.GetExtension(FullDocumentName).ToLowerInvariant() switch
                {
                    ".ipt" => new PartDocument(_app, false),
                    ".iam" => new AssemblyDocument(_app),
                    ".idw" or ".dwg" => new DrawingDocument(_app),
                    _ => throw new COMException($"Dateityp von '{FullDocumentName}' wird nicht unterstuetzt.", unchecked((int)0x80004005)),
                };
                doc.FullFileName = FullDocumentName;
                doc.DisplayName = Path.GetFileNameWithoutExtension(FullDocumentName);
            }
            Register(doc, OpenVisible);
            return doc;
        }

        private void Register(Document doc, bool visible)
        {
            Items.Add(doc);
            if (visible) _app.ActiveDocument = doc;
        }

        internal void Remove(Document doc)
        {
            Items.Remove(doc);
            if (_app.ActiveDocument == doc)
                _app.ActiveDocument = Items.Count > 0 ? Items[Items.Count - 1] : null;
        }
    }

    public class FileManager
    {
        public string GetTemplateFile(DocumentTypeEnum DocumentType, SystemOfMeasureEnum SystemOfMeasure = SystemOfMeasureEnum.kDefaultSystemOfMeasure,
            DraftingStandardEnum DraftingStandard = DraftingStandardEnum.kDefault_DraftingStandard, object DocumentSubType = null)
        {
            // System of measure, drafting standard and subtype are ignored and only a bare file
            // name comes back, where the host returns the path of a template.
            return DocumentType switch
            {
                DocumentTypeEnum.kPartDocumentObject => "Standard.ipt",
                DocumentTypeEnum.kAssemblyDocumentObject => "Standard.iam",
                DocumentTypeEnum.kDrawingDocumentObject => "Standard.idw",
                _ => "",
            };
        }
    }

    public class Camera
    {
        public ViewOrientationTypeEnum ViewOrientationType { get; set; } = ViewOrientationTypeEnum.kIsoTopRightViewOrientation;

        /// <summary>
        /// Fit and Apply do nothing here; in the host, Fit frames the model and Apply pushes camera
        /// changes to the view.
        /// </summary>
        public void Fit()
        {
        }

        public void Apply()
        {
        }
    }

    public class View
    {
        public Camera Camera { get; } = new Camera();

        public void Update()
        {
        }

        /// <summary>No renderer here: the screenshot is a blank white PNG of the asked size.</summary>
        public void SaveAsBitmap(string FileName, int Width = 0, int Height = 0)
        {
            int w = Math.Max(1, Width), h = Math.Max(1, Height);
            var raw = new byte[(w * 3 + 1) * h];
            for (int y = 0; y < h; y++)
                Array.Fill(raw, (byte)255, y * (w * 3 + 1) + 1, w * 3);
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)w);
            WriteBigEndian(header, 4, (uint)h);
            header[8] = 8;  // bit depth
            header[9] = 2;  // RGB
            WriteChunk(png, "IHDR", header);
            using (var zipped = new MemoryStream())
            {
                using (var z = new ZLibStream(zipped, CompressionLevel.Fastest, true)) z.Write(raw);
                WriteChunk(png, "IDAT", zipped.ToArray());
            }
            WriteChunk(png, "IEND", Array.Empty<byte>());
            File.WriteAllBytes(FileName, png.ToArray());
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBigEndian(len, 0, (uint)data.Length);
            s.Write(len);
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            data.CopyTo(body, 4);
            s.Write(body);
            var crc = new byte[4];
            WriteBigEndian(crc, 0, System.IO.Hashing.Crc32.HashToUInt32(body));
            s.Write(crc);
        }

        private static void WriteBigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }
    }

    public class ControlDefinition
    {
        internal ControlDefinitions Owner;
        public string InternalName { get; internal set; }
        public string DisplayName { get; internal set; }
        public string DescriptionText { get; internal set; }
        public bool Enabled { get; set; } = true;
        internal int ExecuteCount;

        /// <summary>
        /// This only counts the run. The built-in commands listed below neither save nor reach the
        /// Vault, as they would in the host.
        /// </summary>
        public void Execute()
        {
            if (!Enabled) throw new COMException($"Befehl '{InternalName}' ist zurzeit nicht ausfuehrbar.");
            ExecuteCount++;
            Executed();
        }

        /// <summary>What running the command does beyond counting; a button raises its event.</summary>
        protected virtual void Executed()
        {
        }

        public void Delete() => Owner.Items.Remove(this);
    }

    public class ControlDefinitions : ItemCollection<ControlDefinition>
    {
        public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, string ClientId = "",
            string DescriptionText = "", string ToolTipText = "", object StandardIcon = null, object LargeIcon = null, ButtonDisplayEnum ButtonDisplay = ButtonDisplayEnum.kAlwaysDisplayText)
        {
            if (Items.Exists(c => c.InternalName == InternalName))
                throw new ArgumentException($"Ein Befehl '{InternalName}' ist schon registriert.");
            var button = new ButtonDefinition { Owner = this, DisplayName = DisplayName, InternalName = InternalName, DescriptionText = DescriptionText };
            Items.Add(button);
            return button;
        }

        internal ControlDefinitions()
        {
            Items.Add(new ControlDefinition { InternalName = "AppFileSaveCmd", DisplayName = "Speichern", DescriptionText = "Speichert das aktive Dokument." });
            Items.Add(new ControlDefinition { InternalName = "VaultCheckinTop", DisplayName = "Einchecken", DescriptionText = "Checkt das aktive Dokument in den Vault ein." });
            Items.Add(new ControlDefinition { InternalName = "VaultCheckoutTop", DisplayName = "Auschecken", DescriptionText = "Checkt das aktive Dokument aus dem Vault aus." });
            Items.Add(new ControlDefinition { InternalName = "VaultGetLatestTop", DisplayName = "Neueste Version holen", DescriptionText = "Holt die neueste Version aus dem Vault." });
        }
    }

    public class CommandManager
    {
        public ControlDefinitions ControlDefinitions { get; } = new ControlDefinitions();
    }
}
