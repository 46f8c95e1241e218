/*
 * Tracks the agent's step list for one task. SetPlan numbers the steps, MarkDone closes one with
 * evidence and reports what remains, and OpenStepsSummary renders the open steps as German text
 * for both replies. SetPlan and Reset both empty the list, so replacing a plan drops all earlier
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// The agent's work plan for one task: steps with a success criterion, each closed with the
    /// evidence that it was met. finish_task passes only when every step is done.
    /// </summary>
    public class TaskPlan
    {
        public class Step
        {
            public int Id { get; set; }
            public string Description { get; set; } = "";
            public string SuccessCriterion { get; set; } = "";
            public bool Done { get; set; }
            public string Evidence { get; set; } = "";
        }

        public List<Step> Steps { get; } = new List<Step>();

        public bool Active => Steps.Count > 0;

        /// <summary>
        /// Also true for an empty plan, since All over no steps holds; check Active alongside it.
        /// </summary>
        public bool AllDone => Steps.All(s => s.Done);

        public IEnumerable<Step> OpenSteps => Steps.Where(s => !s.Done);

        public string OpenStepsSummary()
        {
            var sb = new StringBuilder();
            foreach (var s in OpenSteps)
                sb.Append("- Schritt ").Append(s.Id).Append(": ").Append(s.Description)
                    .Append(" (Erfolgskriterium: ").Append(s.SuccessCriterion).Append(")\n");
            // Each open step ends in a newline, so trimming drops only the last one; with no open
            // steps the result is an empty string.
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>Replaces any earlier plan; steps are numbered from 1.</summary>
        public string SetPlan(List<(string description, string successCriterion)> steps)
        {
            Steps.Clear();
            // Ids follow list position, so a three-step plan gets ids 1, 2 and 3, and MarkDone
            // looks steps up by these.
            foreach (var (desc, criterion) in steps)
                Steps.Add(new Step { Id = Steps.Count + 1, Description = desc, SuccessCriterion = criterion });
            if (Steps.Count == 0)
                return "Leerer Plan - kein aktiver Plan gesetzt.";
            return $"Plan mit {Steps.Count} Schritten gesetzt:\n" + OpenStepsSummary();
        }

        public string MarkDone(int stepId, string evidence)
        {
            var step = Steps.Find(s => s.Id == stepId)
                ?? throw new InvalidOperationException($"Kein Planschritt mit der Nummer {stepId}.");
            // An unknown id throws first, and evidence is checked before anything changes, so a
            // rejected call leaves the step open.
            if (string.IsNullOrWhiteSpace(evidence))
                throw new InvalidOperationException("mark_step_done braucht einen Beleg (evidence) mit dem gemessenen Ergebnis.");
            step.Done = true;
            // Marking an already finished step again just overwrites its evidence.
            step.Evidence = evidence;
            return AllDone
                ? $"Schritt {stepId} erledigt. Alle Schritte erledigt - jetzt finish_task aufrufen."
                : $"Schritt {stepId} erledigt. Noch offen:\n" + OpenStepsSummary();
        }

        public void Reset() => Steps.Clear();
    }
}
