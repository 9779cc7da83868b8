using HarmonyLib;
using PapersCoop.Net;
using UnityEngine;

namespace PapersCoop.UI;

/// <summary>Co-op entry in the game's own title menu. One button "КООПЕРАТИВ"/"CO-OP"
/// is added in a postfix of the TitleScreen constructor; opening it hides the
/// stock buttons and shows a substitute menu built with the engine's own methods
/// (addPushButton/removeFromParent), fed by the stock click dispatch. Hosting
/// shows the session status (and a friend invite on Steam), finding shows the
/// lobby list, joining shows the connection status. Connecting closes the menu.</summary>
internal static class CoopMenu
{
    // --- language: follows the game's own setting ("ru", or no setting, picks Russian)
    public static bool Ru
    {
        // A missing language code or any exception picks Russian. "ru-RU" is Russian, while "en"
        // is English.
        get
        { try { var code = PapersCoop.Coop.Lockstep.Game()?.bootstrap?.settings?.languageCode; return code == null || code.StartsWith("ru"); } catch { return true; } }
    }
    public static string T(string ru, string en) => Ru ? ru : en;

    private static string EntryLabel()
        => Session.Connected ? T("ПОКИНУТЬ КООП", "LEAVE CO-OP") : T("КООПЕРАТИВ", "CO-OP");

    private enum Page { None, Main, Hosting, Find, Joining }
    private static play.screen.TitleScreen? title;
    private static play.screen.Menu? page;
    private static Page shown = Page.None;
    private static string shownStatus = "";
    private static int shownLobbies = -1;
    private static float nextRefresh;

    /// <summary>Adds the co-op button to the title menu and a credit line in a
    /// second menu below it.</summary>
    [HarmonyPatch(typeof(play.screen.TitleScreen), "__hx_ctor_play_screen_TitleScreen")]
    private static class AddEntry
    {
        private static void Postfix(play.screen.TitleScreen __0)
        {
            try
            {
                // A new TitleScreen resets all state, because the old page belonged to the
                // previous screen.
                title = __0; page = null; shown = Page.None;
                title.menu.addPushButton("coop", EntryLabel(), app.vis.Align.CENTER);
                title.menu.applyCenterY();
                // the credit line under the menu
                var creditMenu = new play.screen.Menu(title.container, 12) { whenClick = title.menu.whenClick };
                var credit = creditMenu.addPushButton("coop:credit", "PeldeRia co-op mods - pelderia.me", app.vis.Align.LEFT);
                credit.set_enabled(false);   // a display line, not a click target
                creditMenu.applyCenterY();
                // This runs after applyCenterY, which sets the position, so the left offset is not
                // overwritten.
                if (credit.pos != null) credit.pos.x = 8;   // our own menus are centred, the site sits left
            }
            catch (System.Exception e) { Plugin.L.LogError("[Menu] " + e); }
        }
    }

    /// <summary>Our ids are "coop" and "coop:*"; all other ids go to the stock handler.</summary>
    [HarmonyPatch(typeof(play.screen.TitleScreen), nameof(play.screen.TitleScreen.menu_onClick))]
    private static class Click
    {
        private static bool Prefix(play.screen.TitleScreen __instance, string id)
        {
            // Returning false skips the stock handler, so stock ids never reach OnClick and ours
            // never reach the game.
            if (id == null || !id.StartsWith("coop")) return true;
            title = __instance;
            try { OnClick(id); }
            catch (System.Exception e) { Plugin.L.LogError("[Menu] " + id + ": " + e); }
            return false;
        }
    }

    /// <summary>Keeps the shown page in step with the session: a stopped session
    /// while hosting or joining goes back to the main page, a new status redraws
    /// the page, the lobby list redraws when its count changes and rescans every
    /// few seconds, and a connected session closes the menu.</summary>
    [HarmonyPatch(typeof(play.screen.TitleScreen), nameof(play.screen.TitleScreen.update))]
    private static class Follow
    {
        private static void Postfix(play.screen.TitleScreen __instance)
        {
            // Only the screen that received the entry is followed, and a new TitleScreen replaces
            // it.
            if (__instance != title) return;
            if (shown == Page.None)   // closed: just keep the entry label fresh
            {
                var b = title.menu?.getButton("coop"); var lab = EntryLabel();
                if (b?.text != null && b.text.text != lab) b.text.text = lab;
                return;
            }
            try
            {
                // A connected session closes the menu before any page logic runs.
                if (Session.Connected) { Close(); return; }
                if ((shown == Page.Hosting || shown == Page.Joining) && Session.Current == Session.Mode.Off) { Show(Page.Main); }
                else if ((shown == Page.Hosting || shown == Page.Joining) && Session.Status != shownStatus) Show(shown);
                if (shown == Page.Find)
                {
                    // The list is redrawn only after a search ends and only when the count
                    // differs, or when the page was drawn while searching. A changed list with the
                    // same count keeps its old lines.
                    if (!SteamLobby.Searching && SteamLobby.Found.Count != shownLobbies) Show(Page.Find);
                    if (Time.realtimeSinceStartup >= nextRefresh) { nextRefresh = Time.realtimeSinceStartup + 5f; SteamLobby.Refresh(); }
                }
            }
            catch (System.Exception e) { Plugin.L.LogError("[Menu] " + e); }
        }
    }

    private static void OnClick(string id)
    {
        switch (id)
        {
            case "coop":
                // Follow relabels the entry once the session has stopped.
                if (Session.Connected) { Session.Stop("user"); break; }   // leave the running session
                Show(Session.Current == Session.Mode.Host ? Page.Hosting
                   : Session.Current == Session.Mode.Client ? Page.Joining : Page.Main);
                break;
            case "coop:hostf":
                // On failure the main page is rebuilt. A failed UDP host or join below leaves the
                // page unchanged.
                if (Session.HostSteam(SteamFlat.LobbyFriendsOnly)) Show(Page.Hosting);
                else Show(Page.Main);
                break;
            case "coop:hostp":
                if (Session.HostSteam(SteamFlat.LobbyPublic)) Show(Page.Hosting);
                else Show(Page.Main);
                break;
            case "coop:hostudp":
                if (Session.HostUdp(Plugin.CfgUdpPort.Value)) Show(Page.Hosting);
                break;
            case "coop:joinudp":
                if (Session.JoinUdp(Plugin.CfgJoinAddress.Value, Plugin.CfgUdpPort.Value)) Show(Page.Joining);
                break;
            case "coop:find":
                // Setting nextRefresh here stops Follow from starting a second search at once.
                SteamLobby.Refresh(); nextRefresh = Time.realtimeSinceStartup + 5f; Show(Page.Find);
                break;
            case "coop:refresh":
                SteamLobby.Refresh();
                break;
            case "coop:invite":
                SteamLobby.Invite();
                break;
            case "coop:cancel":
                // The reason passed to Stop is always the Russian text, whatever the language
                // setting.
                Session.Stop("отменено"); Show(Page.Main);
                break;
            case "coop:back":
                Close();
                break;
            default:
                // "coop:join:" is ten characters, so Substring(10) is the index. It is checked
                // against the current list, not the one that was drawn.
                if (id.StartsWith("coop:join:") && int.TryParse(id.Substring(10), out int i)
                    && i < SteamLobby.Found.Count && Session.JoinSteam(SteamLobby.Found[i].id))
                    Show(Page.Joining);
                break;
        }
    }

    private static void Close()
    {
        Clear();
        shown = Page.None;
        if (title?.menu == null) return;
        // This restores the stock buttons that Show only deactivated.
        title.menu.setAllButtonsActive(true);
        if (title.titleSprite != null) title.titleSprite.visible = true;
        var b = title.menu.getButton("coop");
        if (b?.text != null) b.text.text = EntryLabel();
    }

    private static void Clear()
    {
        // A page without a button array is just dropped.
        if (page?.centerButtons == null) { page = null; return; }
        for (int i = 0; i < page.centerButtons.length; i++)
            page.centerButtons.__a[i]?.TryCast<play.ui.Button>()?.removeFromParent();
        page = null;
    }

    private static void Show(Page p)
    {
        if (title?.menu == null) return;
        // Every call rebuilds the page from scratch, so Show(shown) simply redraws it.
        Clear();
        shown = p;
        // the stock buttons and the title sprite are only hidden, not removed
        title.menu.setAllButtonsActive(false);
        if (title.titleSprite != null) title.titleSprite.visible = false;
        page = new play.screen.Menu(title.container, PapersCoop.Coop.Lockstep.GameHeight * 0.5);
        page.whenClick = title.menu.whenClick;                // keeps the game's click handling
        switch (p)
        {
            case Page.Main:
                if (SteamLobby.Ready)
                {
                    Add("coop:hostf", T("СОЗДАТЬ ИГРУ ДЛЯ ДРУЗЕЙ", "HOST FOR FRIENDS"));
                    Add("coop:hostp", T("СОЗДАТЬ ОТКРЫТУЮ ИГРУ", "HOST A PUBLIC GAME"));
                    Add("coop:find", T("НАЙТИ ИГРУ", "FIND A GAME"));
                }
                else Label(T("STEAM НЕДОСТУПЕН", "STEAM IS NOT AVAILABLE"));
                Add("coop:hostudp", T("СОЗДАТЬ ПО IP", "HOST BY IP") + " (" + Plugin.CfgUdpPort.Value + ")");
                if (!string.IsNullOrEmpty(Plugin.CfgJoinAddress.Value))
                    Add("coop:joinudp", T("ВОЙТИ ПО IP: ", "JOIN BY IP: ") + Plugin.CfgJoinAddress.Value);
                Add("coop:back", T("НАЗАД", "BACK"));
                break;
            case Page.Hosting:
                Label(Session.Status);
                if (Session.Steam) Add("coop:invite", T("ПРИГЛАСИТЬ ДРУГА", "INVITE A FRIEND"));
                Add("coop:cancel", T("ОТМЕНА", "CANCEL"));
                break;
            case Page.Joining:
                Label(Session.Status);
                Add("coop:cancel", T("ОТМЕНА", "CANCEL"));
                break;
            case Page.Find:
                // -1 while searching, so the finished search redraws the page even with no games
                shownLobbies = SteamLobby.Searching ? -1 : SteamLobby.Found.Count;
                if (SteamLobby.Found.Count == 0) Label(SteamLobby.Searching ? T("ПОИСК…", "SEARCHING…") : T("ИГР НЕ НАЙДЕНО", "NO GAMES FOUND"));
                for (int i = 0; i < SteamLobby.Found.Count && i < 5; i++)   // 5 lines + back fit the window
                {
                    var e = SteamLobby.Found[i];
                    // A lobby without a name shows as "?".
                    Add("coop:join:" + i, string.IsNullOrEmpty(e.name) ? "?" : e.name.ToUpperInvariant());
                }
                Add("coop:refresh", T("ОБНОВИТЬ", "REFRESH"));
                Add("coop:back", T("НАЗАД", "BACK"));
                break;
        }
        Label("PELDERIA.ME");
        // This is recorded so that Follow can spot the next status change.
        shownStatus = Session.Status;
        page.applyCenterY();
    }

    private static play.ui.Button Add(string id, string text)
        => page!.addPushButton(id, text, app.vis.Align.CENTER);

    /// <summary>
    /// Labels are disabled buttons sharing the id "coop:label". They are never looked up by id, and
    /// null text shows as empty.
    /// </summary>
    private static void Label(string text)
        => page!.addPushButton("coop:label", text ?? "", app.vis.Align.CENTER).set_enabled(false);
}
