// Stand-in for Autodesk Inventor's documents (a host program, not rebuilt here): documents with
// their iProperties and user parameters, saved as marker files so a later Open finds them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Inventor
{
    public class Document
    {
        internal readonly Application App;
        internal string DisplayName = "";
        internal readonly List<ILogicRule> Rules = new List<ILogicRule>();

        internal Document(Application app, DocumentTypeEnum type)
        {
            App = app;
            DocumentType = type;
            PropertySets = new PropertySets(this);
        }

        public DocumentTypeEnum DocumentType { get; }
        public string FullFileName { get; internal set; } = "";
        public PropertySets PropertySets { get; }

        public void Save()
        {
            if (string.IsNullOrEmpty(FullFileName))
                throw new COMException("Das Dokument hat noch keinen Dateinamen.", unchecked((int)0x80004005));
            WriteFile(FullFileName);
        }

        public void SaveAs(string FileName, bool SaveCopyAs)
        {
            WriteFile(FileName);
            if (!SaveCopyAs)
            {
                FullFileName = FileName;
                DisplayName = Path.GetFileNameWithoutExtension(FileName);
            }
        }

        public void Close(bool SkipSave = false) => App.Documents.Remove(this);

        private void WriteFile(string path)
        {
            // Writes one line of marker text in place of a real part or drawing file; Inventor
            // writes its own binary file format.
            File.WriteAllText(path, $"Inventor stand-in {DocumentType}: {DisplayName}\n");
            App.Saved[path] = this;
        }
    }

    public class Property
    {
        public string Name { get; internal set; }
        public object Value { get; set; }
    }

    public class PropertySet : ItemCollection<Property>
    {
        public string Name { get; internal set; }

        public Property this[string name] => Find(p => p.Name == name, $"iProperty '{name}'");

        public Property Add(object PropValue, object Name = null, object PropId = null)
        {
            var name = Name as string;
            if (string.IsNullOrEmpty(name) || Items.Exists(p => p.Name == name))
                throw new COMException($"iProperty '{name}' existiert bereits oder hat keinen Namen.", unchecked((int)0x80004005));
            var prop = new Property { Name = name, Value = PropValue };
            Items.Add(prop);
            return prop;
        }

        internal PropertySet With(params (string name, object value)[] props)
        {
            foreach (var (name, value) in props)
                Items.Add(new Property { Name = name, Value = value });
            return this;
        }
    }

    public class PropertySets : ItemCollection<PropertySet>
    {
        internal PropertySets(Document doc)
        {
            Items.Add(new PropertySet { Name = "Inventor Summary Information" }.With(("Title", ""), ("Subject", ""), ("Author", ""), ("Keywords", ""), ("Comments", "")));
            Items.Add(new PropertySet { Name = "Inventor Document Summary Information" }.With(("Company", ""), ("Category", ""), ("Manager", "")));
            Items.Add(new PropertySet { Name = "Design Tracking Properties" }.With(("Part Number", ""), ("Description", ""), ("Designer", ""), ("Material", ""), ("Stock Number", "")));
            Items.Add(new PropertySet { Name = "Inventor User Defined Properties" });
        }

        public PropertySet this[string name] => Find(s => s.Name == name, $"Eigenschaftensatz '{name}'");
    }

    public class Parameter
    {
        private string _expression;

        public string Name { get; internal set; }
        public double Value { get; private set; }
        public string Comment { get; set; } = "";
        public string Units { get; internal set; }

        /// <summary>
        /// Accepts a number with an optional unit; the value is kept in the host's internal units
        /// (cm, rad), so "25 mm" gives 2.5.
        /// </summary>
        public string Expression
        {
            get => _expression;
            set
            {
                var parts = (value ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                // Only a plain number with one optional unit is accepted, so a formula such as "d0
                // * 2" throws here, where Inventor evaluates formulas and parameter references; an
                // unknown unit leaves the number unscaled, so "3 ft" gives 3.
                if (parts.Length == 0 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    throw new COMException($"Ausdruck '{value}' ist ungueltig.", unchecked((int)0x80004005));
                var unit = parts.Length > 1 ? parts[1].Trim() : Units;
                Value = number * (unit switch { "mm" => 0.1, "m" => 100, "in" => 2.54, "deg" => Math.PI / 180, _ => 1 });
                _expression = value.Trim();
            }
        }
    }

    public class UserParameters : ItemCollection<Parameter>
    {
        public Parameter this[string name] => Find(p => p.Name == name, $"Parameter '{name}'");

        public Parameter AddByExpression(string Name, string Expression, object UnitsSpecifier)
        {
            if (Items.Exists(p => p.Name == Name))
                throw new COMException($"Parameter '{Name}' existiert bereits.", unchecked((int)0x80004005));
            // A units specifier that is not a string, such as a units enum value that Inventor
            // accepts, falls back to millimetres here.
            var p = new Parameter { Name = Name, Units = UnitsSpecifier as string ?? "mm" };
            p.Expression = Expression;
            Items.Add(p);
            return p;
        }
    }

    public class Parameters
    {
        public UserParameters UserParameters { get; } = new UserParameters();
    }

    public class PartDocument : Document
    {
        internal PartDocument(Application app, bool sheetMetal) : base(app, DocumentTypeEnum.kPartDocumentObject)
        {
            ComponentDefinition = sheetMetal ? new SheetMetalComponentDefinition(this) : new PartComponentDefinition(this, false);
            MaterialAssets = new AssetsEnumerator();
            ActiveMaterial = MaterialAssets["Generic"];
        }

        public PartComponentDefinition ComponentDefinition { get; }
        public AssetsEnumerator MaterialAssets { get; }
        public Asset ActiveMaterial { get; set; }

        public void Update() => ComponentDefinition.Rebuild();
    }

    public class Asset
    {
        public string DisplayName { get; internal set; }
        internal double Density;
    }

    public class AssetsEnumerator : ItemCollection<Asset>
    {
        internal AssetsEnumerator()
        {
            // The material list is fixed at these four here; Inventor fills it from the document's
            // material assets.
            Items.Add(new Asset { DisplayName = "Generic", Density = 1.0 });
            Items.Add(new Asset { DisplayName = "Steel", Density = 7.85 });
            Items.Add(new Asset { DisplayName = "Aluminum 6061", Density = 2.70 });
            Items.Add(new Asset { DisplayName = "ABS Plastic", Density = 1.06 });
        }

        public Asset this[string name] => Find(a => a.DisplayName == name, $"Material '{name}'");
    }
}
