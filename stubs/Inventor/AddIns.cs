// Stand-in for Autodesk Inventor's application add-ins (a host program, not rebuilt here): the
// iLogic add-in, whose Automation keeps rules per document, and the translators, whose export
// writes the target file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Inventor
{
    public class ApplicationAddIn
    {
        public string ClientId { get; internal set; }
        public bool Activated { get; private set; }
        public object Automation { get; internal set; }

        public void Activate() => Activated = true;
    }

    /// <summary>A translator writes the document to the medium's file in its format.</summary>
    public class TranslatorAddIn : ApplicationAddIn
    {
        internal string Format;
        internal bool ForDrawings;

        /// <summary>
        /// Context and Options are ignored and the target file gets one line of text, unlike the
        /// host's translator, which writes a real file of that format.
        /// </summary>
        public void SaveCopyAs(object SourceObject, TranslationContext Context, NameValueMap Options, DataMedium TargetData)
        {
            var doc = (Document)SourceObject;
            if ((doc.DocumentType == DocumentTypeEnum.kDrawingDocumentObject) != ForDrawings)
                throw new COMException($"Der {Format}-Export unterstuetzt diesen Dokumenttyp nicht.", unchecked((int)0x80004005));
            File.WriteAllText(TargetData.FileName, $"{Format} export of {doc.DisplayName}\n");
        }
    }

    public class ILogicRule
    {
        public string Name { get; internal set; }
        public string Text { get; set; }
        public bool IsActive { get; set; } = true;
        internal int RunCount;
    }

    /// <summary>The iLogic add-in's Automation object. Rules are kept, not compiled: running one counts the run.</summary>
    public class ILogicAutomation
    {
        /// <summary>Null when the document has no rules, as the add-in answers.</summary>
        public IEnumerable<ILogicRule> get_Rules(object Doc)
        {
            var rules = ((Document)Doc).Rules;
            return rules.Count == 0 ? null : rules.ToList();
        }

        public ILogicRule GetRule(object Doc, string RuleName) => ((Document)Doc).Rules.FirstOrDefault(r => r.Name == RuleName);

        public ILogicRule AddRule(object Doc, string RuleName, string RuleText)
        {
            var rules = ((Document)Doc).Rules;
            if (rules.Any(r => r.Name == RuleName))
                throw new ArgumentException($"Eine Regel '{RuleName}' gibt es schon.");
            var rule = new ILogicRule { Name = RuleName, Text = RuleText };
            rules.Add(rule);
            return rule;
        }

        public void RunRuleDirect(ILogicRule Rule) => Rule.RunCount++;

        public void DeleteRule(object Doc, string RuleName)
        {
            if (((Document)Doc).Rules.RemoveAll(r => r.Name == RuleName) == 0)
                throw new ArgumentException($"Keine Regel '{RuleName}'.");
        }
    }

    public class ApplicationAddIns : ItemCollection<ApplicationAddIn>
    {
        internal ApplicationAddIns()
        {
            Items.Add(new ApplicationAddIn { ClientId = "{3BDD8D79-2179-4B11-8A5A-257B1C0263AC}", Automation = new ILogicAutomation() });
            Items.Add(new TranslatorAddIn { ClientId = "{0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}", Format = "PDF", ForDrawings = true });
            Items.Add(new TranslatorAddIn { ClientId = "{C24E3AC2-122E-11D5-8E91-0010B541CD80}", Format = "DWG", ForDrawings = true });
            Items.Add(new TranslatorAddIn { ClientId = "{C24E3AC4-122E-11D5-8E91-0010B541CD80}", Format = "DXF", ForDrawings = true });
            Items.Add(new TranslatorAddIn { ClientId = "{90AF7F40-0C01-11D5-8E83-0010B541CD80}", Format = "STEP", ForDrawings = false });
        }

        public ApplicationAddIn get_ItemById(string ClientId)
            => Find(a => string.Equals(a.ClientId, ClientId, StringComparison.OrdinalIgnoreCase), $"Add-in {ClientId}");
    }
}
