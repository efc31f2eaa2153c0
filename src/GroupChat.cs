using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GardeRio;

/// <summary>
/// Group only chat. Typed on the ordinary chat line with /g or /p, so there is nothing new to
/// bind and nothing to add a window for.
/// </summary>
static class GroupChat
{
    /// <summary>
    /// A private field found by name. When it is null, lines are still added but the panel is not
    /// forced open.
    /// </summary>
    static readonly FieldInfo HideTimer = AccessTools.Field(typeof(Chat), "m_hideTimer");
    static bool _registered;

    /// <summary>
    /// Registers /g and /p, both of them for group chat.
    /// </summary>
    internal static void RegisterCommands()
    {
        // Guarded so each command is only created once per process.
        if (_registered) return;
        _registered = true;
        string[] names = { "g", "p" };
        foreach (var name in names)
            new Terminal.ConsoleCommand(name, "JALMENO Groups: say something to your group only", args => Say(args.ArgsAll));
    }

    static void Say(string text)
    {
        if (!Plugin.CfgEnabled.Value) return;
        if (!Client.InGroup) { Tell(Strings.T("chat_no_group")); return; }
        if (string.IsNullOrWhiteSpace(text)) { Tell(Strings.T("chat_usage")); return; }
        Client.SendChat(text.Trim());
    }

    /// <summary>Local-only note at the top left, for things that never left this machine: no group, bad syntax.</summary>
    static void Tell(string text)
    {
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
    }

    /// <summary>
    /// One line of our own in the chat log, with the chat panel shown.
    /// </summary>
    internal static void Line(string line)
    {
        var chat = Chat.instance;
        if (chat == null) return;
        chat.AddString(line);
        // A zero hide timer shows the chat panel as if just written to. Any failure here is
        // ignored.
        try { if (HideTimer != null) HideTimer.SetValue(chat, 0f); } catch { }
    }

    internal static void Show(string from, string text)
    {
        var chat = Chat.instance;
        if (chat == null) return;

        // Angle brackets are removed from sender, text and group name so none of them can open a
        // rich-text tag in the line.
        from = (from ?? "").Replace("<", "").Replace(">", "");
        text = (text ?? "").Replace("<", "").Replace(">", "");
        var tag = string.IsNullOrEmpty(Client.GroupName)
            ? Strings.T("chat_tag")
            : Client.GroupName.Replace("<", "").Replace(">", "");
        // GroupColor 0 means no colour, so the default green is used.
        var colour = Client.GroupColor > 0 ? Palette.Hex(Client.GroupColor) : "#7DFF8A";
        chat.AddString("<color=" + colour + ">[" + tag + "] " + from + "</color>: " + text);
        try { if (HideTimer != null) HideTimer.SetValue(chat, 0f); } catch { }
    }
}
