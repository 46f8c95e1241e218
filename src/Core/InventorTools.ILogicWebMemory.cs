/*
 * Gives the language model tool methods that create, update, run and delete iLogic rules in the
 * active document, search the web and append lessons to memory. Each rule method gets the active
 * document first, then the late-bound iLogic automation object, then acts on the rule by name.
 * Results come back as anonymous objects or strings so the caller can serialize them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Inventor;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// Wrapper around the Inventor COM API. The methods here return
    /// plain C# objects so that they can be serialized back to the LLM.
    /// </summary>
    public partial class InventorTools
    {
        /// <summary>
        /// Keys are matched case-sensitively by the default comparer, so callers must pass
        /// lowercase names; plain "iso" maps to the top-right isometric view.
        /// </summary>
        private static readonly Dictionary<string, ViewOrientationTypeEnum> ViewOrientations = new Dictionary<string, ViewOrientationTypeEnum>
        {
            ["front"] = ViewOrientationTypeEnum.kFrontViewOrientation,
            ["top"] = ViewOrientationTypeEnum.kTopViewOrientation,
            ["right"] = ViewOrientationTypeEnum.kRightViewOrientation,
            ["left"] = ViewOrientationTypeEnum.kLeftViewOrientation,
            ["back"] = ViewOrientationTypeEnum.kBackViewOrientation,
            ["bottom"] = ViewOrientationTypeEnum.kBottomViewOrientation,
            ["iso"] = ViewOrientationTypeEnum.kIsoTopRightViewOrientation,
            ["iso_top_left"] = ViewOrientationTypeEnum.kIsoTopLeftViewOrientation,
            ["iso_bottom_left"] = ViewOrientationTypeEnum.kIsoBottomLeftViewOrientation,
            ["iso_bottom_right"] = ViewOrientationTypeEnum.kIsoBottomRightViewOrientation,
        };

        /// <summary>
        /// Maps a lowercase format name to the ID of the translator add-in that writes that format.
        /// </summary>
        private static readonly Dictionary<string, string> ExportTranslators = new Dictionary<string, string>
        {
            ["pdf"] = "{0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}",
            ["dwg"] = "{C24E3AC2-122E-11D5-8E91-0010B541CD80}",
            ["dxf"] = "{C24E3AC4-122E-11D5-8E91-0010B541CD80}",
            ["step"] = "{90AF7F40-0C01-11D5-8E83-0010B541CD80}",
        };

        /// <summary>
        /// Holds the application and document as untyped objects so whatever reads them needs no
        /// Inventor type references.
        /// </summary>
        public class ScriptGlobals
        {
            public object? App;
            public object? Doc;
        }

        /// <summary>
        /// The ! only silences the nullable warning: if no iLogic automation object is found, the
        /// first dynamic call fails at runtime instead of returning a result.
        /// </summary>
        public object? CreateILogicRule(string ruleName, string code)
        {
            Document doc = ActiveDoc();
            dynamic ilogic = GetILogicAutomation()!;
            ilogic.AddRule(doc, ruleName, code);
            return new { created = ruleName };
        }

        /// <summary>
        /// The rule is looked up by name and its Text is overwritten in place, so the rule must
        /// already exist in the active document.
        /// </summary>
        public object? UpdateILogicRule(string ruleName, string code)
        {
            Document doc = ActiveDoc();
            dynamic ilogic = GetILogicAutomation()!;
            dynamic existing = ilogic.GetRule(doc, ruleName);
            existing.Text = code;
            return new { updated = ruleName };
        }

        /// <summary>
        /// The rule object found by name is passed to RunRuleDirect, so it runs only if it exists
        /// in the active document.
        /// </summary>
        public object? RunILogicRule(string ruleName)
        {
            Document doc = ActiveDoc();
            dynamic ilogic = GetILogicAutomation()!;
            dynamic existing = ilogic.GetRule(doc, ruleName);
            ilogic.RunRuleDirect(existing);
            return new { executed = ruleName };
        }

        public object? DeleteILogicRule(string ruleName)
        {
            Document doc = ActiveDoc();
            dynamic ilogic = GetILogicAutomation()!;
            ilogic.DeleteRule(doc, ruleName);
            return new { deleted = ruleName };
        }

        /// <summary>
        /// When search is not configured, no request is made and the model gets success=false with
        /// a German message telling it to admit the missing API key rather than invent results.
        /// </summary>
        public async Task<object?> SearchWeb(string query)
        {
            if (!WebSearchClient.IsConfigured(_settings))
            {
                return new {
                    success = false,
                    error = "Keine Web-Recherche verfuegbar - Settings.WebSearchApiKey ist nicht gesetzt. "
                          + "Sag dem Nutzer ehrlich, dass dafür noch kein Such-API-Key in den Einstellungen "
                          + "hinterlegt ist, statt eine Recherche vorzutaeuschen.",
                };
            }
            var results = await WebSearchClient.SearchAsync(_settings, query, 5);
            // results_count is the number of results actually returned, and each result keeps only
            // title, url and snippet in snake_case keys.
            return new {
                success = true,
                query,
                results_count = results.Count,
                results = results.ConvertAll(r => new { title = r.Title, url = r.Url, snippet = r.Snippet }),
            };
        }

        /// <summary>
        /// Returns the string from MemoryStore.Append unchanged, so the caller sees whatever that
        /// method reports.
        /// </summary>
        public string UpdateMemory(string lesson, string category)
        {
            return MemoryStore.Append(lesson, category);
        }
    }
}
