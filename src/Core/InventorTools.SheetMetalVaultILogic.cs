/*
 * Exposes sheet-metal feature creation, Vault command lookup and execution, and reading of iLogic
 * rules on the active Inventor document as methods that return small anonymous objects or lists.
 * The sheet-metal methods resolve sketches and edges by reference, reach the feature collections
 * through dynamic dispatch, and return the new feature's name. The Vault methods scan every
 * control definition in the command manager, matching names case-insensitively. The iLogic methods
 * first activate the add-in through GetILogicAutomation and then query its Automation object for
 * the active document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Inventor;

namespace InventorKI.AddIn.Core
{
    public partial class InventorTools
    {
        // ── Blechteile (Feature-Zugriff ueber dynamic) ──

        public object CreateSheetMetalFace(string sketchName)
        {
            var doc = ActivePart();
            var sketch = ResolveSketch(sketchName, doc);
            var smDef = ActiveSheetMetalDef();

            // The whole sketch is turned into a solid profile, which is the only input the face
            // definition gets.
            var profile = sketch.Profiles.AddForSolid(true, Type.Missing, Type.Missing);
            dynamic features = smDef.Features;
            var faceFeatures = features.FaceFeatures;
            dynamic faceDef = faceFeatures.CreateFaceFeatureDefinition(profile);
            dynamic feat = faceFeatures.Add(faceDef);
            return new { name = (string)feat.Name };
        }

        public object CreateFlange(string edgeRef, double distanceMm, double angleDeg)
        {
            var doc = ActivePart();
            var smDef = ActiveSheetMetalDef();
            var edge = ResolveEdge(edgeRef, doc);
            var col = _app.TransientObjects.CreateEdgeCollection(Type.Missing);
            col.Add(edge);

            dynamic features = smDef.Features;
            var flangeFeatures = features.FlangeFeatures;
            // Inventor's API takes angles in radians, so 90° becomes π/2 ≈ 1.5708.
            double angleRad = angleDeg * Math.PI / 180.0;
            // Inventor's internal length unit is centimetres, so the millimetre distance is
            // divided by ten: 25 mm becomes 2.5.
            dynamic flangeDef = flangeFeatures.CreateFlangeDefinition(col, angleRad, distanceMm / 10.0);
            dynamic feat = flangeFeatures.Add(flangeDef);
            return new { name = (string)feat.Name };
        }

        public object CreateFlatPattern()
        {
            var smDef = ActiveSheetMetalDef();
            // Unfold runs only when no flat pattern exists yet, so a repeated call changes nothing
            // and still reports ok.
            if (!smDef.HasFlatPattern)
                smDef.Unfold();
            return new { ok = true };
        }

        // Eck-Feature (CornerFeatures) aus genau den beiden angrenzenden Flanschkanten an der Ecke.
        public object CreateCornerSeam(List<string> edgeRefs)
        {
            var doc = ActivePart();
            var smDef = ActiveSheetMetalDef();
            // The count is checked before any edge is resolved, so a wrong count fails without
            // touching the model.
            if (edgeRefs == null || edgeRefs.Count != 2)
                throw new InvalidOperationException(
                    "create_corner_seam braucht genau 2 Kanten-Referenzen (die beiden "
                  + "angrenzenden Flanschkanten an der Ecke).");
            var col = _app.TransientObjects.CreateEdgeCollection(Type.Missing);
            foreach (var r in edgeRefs) col.Add(ResolveEdge(r, doc));

            dynamic features = smDef.Features;
            var cornerFeatures = features.CornerFeatures;
            dynamic cornerDef = cornerFeatures.CreateCornerDefinition(col, false);
            dynamic feat = cornerFeatures.Add(cornerDef);
            return new { name = (string)feat.Name };
        }

        // ── Vault runtime commands ──

        public List<object> ListVaultCommands()
        {
            var result = new List<object>();
            foreach (ControlDefinition cd in _app.CommandManager.ControlDefinitions)
            {
                // Null names become empty strings so the IndexOf checks below cannot throw.
                string internalName = cd.InternalName ?? "";
                string displayName = cd.DisplayName ?? "";
                // A command is listed if "Vault" appears anywhere in either name, in any letter
                // case.
                if (internalName.IndexOf("Vault", StringComparison.OrdinalIgnoreCase) >= 0
                    || displayName.IndexOf("Vault", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string desc = "";
                    // Reading these properties can fail for some commands, so failures fall back
                    // to an empty description and false.
                    try { desc = cd.DescriptionText ?? ""; } catch { /* ignore */ }
                    bool enabled = false;
                    try { enabled = cd.Enabled; } catch { /* ignore */ }
                    result.Add(new { internal_name = internalName, display_name = displayName,
                                     description = desc, enabled = enabled });
                }
            }
            return result;
        }

        public object RunVaultCommand(string internalName)
        {
            foreach (ControlDefinition cd in _app.CommandManager.ControlDefinitions)
            {
                // The first definition whose internal name matches, ignoring case, is executed and
                // the loop stops there.
                if (string.Equals(cd.InternalName, internalName, StringComparison.OrdinalIgnoreCase))
                {
                    cd.Execute();
                    return new { internal_name = internalName };
                }
            }
            // Reached only when no definition matched, pointing the caller to the listing method
            // for valid names.
            throw new InvalidOperationException(
                "Kein Befehl mit internal_name '" + internalName + "' gefunden. "
              + "Zuerst list_vault_commands aufrufen.");
        }

        // ── iLogic (official Autodesk.iLogic.Automation API) ──
        // Reads existing iLogic rules from the active document.

        private object GetILogicAutomation()
        {
            // The add-in is looked up by its fixed id and activated if needed, because its
            // Automation object is what the iLogic calls use.
            var addin = _app.ApplicationAddIns.get_ItemById("{3BDD8D79-2179-4B11-8A5A-257B1C0263AC}");
            if (!addin.Activated) addin.Activate();
            return addin.Automation;
        }

        public List<object> ListILogicRules()
        {
            var doc = ActiveDoc();
            dynamic automation = GetILogicAutomation();
            dynamic rules = automation.get_Rules(doc);
            var result = new List<object>();
            // A document with no rule collection yields an empty list instead of an error.
            if (rules == null) return result;
            foreach (dynamic r in rules)
            {
                string name;
                // A rule whose properties cannot be read is still listed, named "?" and treated as
                // active.
                try { name = (string)r.Name; } catch { name = "?"; }
                bool isActive;
                try { isActive = (bool)r.IsActive; } catch { isActive = true; }
                result.Add(new { name, is_active = isActive });
            }
            return result;
        }

        public string GetILogicRuleCode(string ruleName)
        {
            var doc = ActiveDoc();
            dynamic automation = GetILogicAutomation();
            dynamic rule = automation.GetRule(doc, ruleName);
            return (string)rule.Text;
        }
    }
}
