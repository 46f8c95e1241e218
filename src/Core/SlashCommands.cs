/*
 * Holds the fixed list of commands the chat input suggests after a slash and narrows it as the
 * user types. Each entry pairs a bare name, used for matching, with a usage form and a German
 * description. Local entries are built through a helper, and the two AiHint entries are spelled
 * out in full. Filter keeps the list's order and returns a new list on each call.
 */
using System;
using System.Collections.Generic;

namespace InventorKI.AddIn.Core
{
    public enum SlashCommandKind
    {
        /// <summary>Handled by the chat pane itself.</summary>
        Local,
        /// <summary>Sent to the model as it is; the system prompt says what the prefix asks for.</summary>
        AiHint,
    }

    public class SlashCommandInfo
    {
        /// <summary>
        /// Bare command name without the slash; Filter compares the typed text against this, so
        /// "/mo" matches nothing while "mo" finds "model".
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// Usage form shown to the user, with placeholders in angle brackets and alternatives split
        /// by a bar.
        /// </summary>
        public string DisplayCommand { get; set; } = "";
        public string Description { get; set; } = "";
        public SlashCommandKind Kind { get; set; }
    }

    /// <summary>The commands the chat input offers after "/".</summary>
    public static class SlashCommands
    {
        /// <summary>
        /// Entry order is the suggestion order, since Filter keeps it: typed " VE " is trimmed and
        /// matched ignoring case, giving verlauf then version.
        /// </summary>
        public static List<SlashCommandInfo> All { get; } = new List<SlashCommandInfo>
        {
            Local("model", "/model <Name>", "Modell wechseln, z. B. /model sonnet; ohne Namen das aktuelle Modell anzeigen."),
            Local("agent", "/agent an|aus", "Agent-Modus: Werkzeuge ohne Rueckfrage ausfuehren."),
            Local("limit", "/limit <0-50>|unbegrenzt", "Wie oft die KI bei offenem Plan automatisch weiterarbeitet."),
            Local("neu", "/neu", "Neuen Chat beginnen (der bisherige wird gespeichert)."),
            Local("verlauf", "/verlauf locker|standard|kompakt", "Wie stark ein langer Chat-Verlauf komprimiert wird."),
            Local("leseanfragen", "/leseanfragen an|aus", "Auch Lese-Werkzeuge erst nach Freigabe ausfuehren."),
            Local("betadaten", "/betadaten an|aus", "Beta-Diagnosedaten sammeln und senden."),
            Local("diagnose", "/diagnose", "Diagnosefenster mit Log und Beta-Daten oeffnen."),
            Local("einstellungen", "/einstellungen", "Einstellungen oeffnen."),
            Local("version", "/version", "Installierte Version anzeigen."),
            Local("plan", "/plan", "Stand des aktuellen Aufgabenplans anzeigen."),
            Local("werkzeuge", "/werkzeuge <Suchbegriff>", "Verfuegbare Werkzeuge suchen."),
            Local("tokens", "/tokens", "Token-Verbrauch dieser Sitzung anzeigen."),
            Local("name", "/name <Neuer Name>", "Aktuellen Chat umbenennen."),
            Local("testnewervers", "/testnewervers", "Update-Hinweis testweise anzeigen."),
            new SlashCommandInfo { Name = "help", DisplayCommand = "/help <Frage>", Description = "Frage zur Bedienung von Inventor - die KI recherchiert in der Autodesk-Hilfe.", Kind = SlashCommandKind.AiHint },
            new SlashCommandInfo { Name = "search", DisplayCommand = "/search <Thema>", Description = "Allgemeine Web-Recherche, z. B. zu einem Kaufteil.", Kind = SlashCommandKind.AiHint },
        };

        /// <summary>
        /// Shortcut for the common case that fixes Kind to Local, so only name, usage and
        /// description vary.
        /// </summary>
        private static SlashCommandInfo Local(string name, string display, string description)
            => new SlashCommandInfo { Name = name, DisplayCommand = display, Description = description, Kind = SlashCommandKind.Local };

        /// <summary>Commands whose name starts with the typed text, ignoring case; empty text gives all.</summary>
        public static List<SlashCommandInfo> Filter(string prefix)
            => All.FindAll(c => c.Name.StartsWith((prefix ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
