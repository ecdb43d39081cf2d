using System;
using SymbolMessages;

// Creates each message type, prints its name and command code, and releases it.
class Program
{
    static void Main()
    {
        var state = new MceCmdState();
        Print(state);
        state.ReleaseState();

        var eula = new MceCmdEULA();
        Print(eula);
        eula.ReleaseEula();

        var alert = new MceCmdAlert();
        Print(alert);
        alert.ReleaseAlert();

        var html = new MceCmdHTML();
        Print(html);
        html.ReleaseHtml();

        var alertExtenders = new MceCmdAlertExtenders();
        Print(alertExtenders);
        alertExtenders.ReleaseAlertExtenders();

        var extenders = new MceCmdExtenders();
        Print(extenders);
        extenders.ReleaseExtenders();

        var alertToDesktop = new MceCmdAlertToDesktop();
        Print(alertToDesktop);
        alertToDesktop.ReleaseAlertToDesktop();
    }

    static void Print(MceCmd message)
    {
        Console.WriteLine(message.GetType().Name + " " + message.Cmd);
    }
}
