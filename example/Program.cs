/*
 * Creates each of the seven message types, prints its runtime type name and its Cmd code, then
 * calls that message's own release method. Show takes any MceCmd together with the matching
 * release action.
 */
using System;
using SymbolMessages;

// Creates each message type, prints its name and command code, and releases it.
class Program
{
    static void Main()
    {
        var state = new MceCmdState();
        Show(state, state.ReleaseState);
        var eula = new MceCmdEULA();
        Show(eula, eula.ReleaseEula);
        var alert = new MceCmdAlert();
        Show(alert, alert.ReleaseAlert);
        var html = new MceCmdHTML();
        Show(html, html.ReleaseHtml);
        var alertExtenders = new MceCmdAlertExtenders();
        Show(alertExtenders, alertExtenders.ReleaseAlertExtenders);
        var extenders = new MceCmdExtenders();
        Show(extenders, extenders.ReleaseExtenders);
        var alertToDesktop = new MceCmdAlertToDesktop();
        Show(alertToDesktop, alertToDesktop.ReleaseAlertToDesktop);
    }

    /// <summary>
    /// Reads the type name and Cmd before it calls release, so the message is printed first.
    /// </summary>
    static void Show(MceCmd message, Action release)
    {
        Console.WriteLine(message.GetType().Name + " " + message.Cmd);
        release();
    }
}
