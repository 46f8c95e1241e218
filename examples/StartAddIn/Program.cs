// Does Inventor's part for the add-in, against the Inventor stand-in: creates the Application with
// a part open, activates the add-in and runs its ribbon button, which opens the chat pane in a
// plain native window. Windows only (WPF); end it with Ctrl+C.
using System;
using System.Windows.Threading;
using InventorKI.AddIn.UI;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var app = new Inventor.Application();
        app.Documents.Add(Inventor.DocumentTypeEnum.kPartDocumentObject, "Standard.ipt", true);

        var addIn = new StandardAddInServer();
        addIn.Activate(new Inventor.ApplicationAddInSite(app), true);
        foreach (Inventor.ControlDefinition command in app.CommandManager.ControlDefinitions)
        {
            if (command.InternalName == "InventorKI.ChatButton") command.Execute();
        }

        Dispatcher.Run();
        addIn.Deactivate();
    }
}
