/*
 * Binds the plugin's BepInEx settings and turns them into login details for the competition
 * server. It also holds the request and response shapes of the join call. Initialize must run
 * before any other member, since every entry property is null until then. The team name falls back
 * to the local player's nickname when empty. The game name and password fall back to the system
 * clipboard when either setting is empty.
 */
using System;
using BepInEx.Configuration;
using SNetwork;
using UnityEngine;

namespace TimeAttackCore.Data;

[Serializable]
public struct ConnectRequest
{
    public string username { get; set; }
    public string password { get; set; }
    public string game_name { get; set; }
    public SessionType session_type { get; set; }
}

[Serializable]
public struct ConnectResponse
{
    /// <summary>
    /// Token returned by the join call; ApiClient passes it as the WebSocket query parameter.
    /// </summary>
    public string token { get; set; }
}

internal class TimeAttackConfig
{
    public static ConfigEntry<string> TeamName { get; private set; }
    public static ConfigEntry<string> ServerAddress { get; private set; }
    public static ConfigEntry<string> GameName { get; private set; }
    public static ConfigEntry<string> GamePassword { get; private set; }
    /// Show the milliseconds of players on the leaderboard.
    public static ConfigEntry<bool> ShowMilliseconds { get; private set; }
    /// Automatically connect to the game server on startup.
    public static ConfigEntry<bool> ConnectOnStartup { get; private set; }
    /// Automatically drop into the level when the game server starts.
    public static ConfigEntry<bool> DropAutomatically { get; private set; }

    /// Show your own team's name on the leaderboard as green.
    public static ConfigEntry<bool> ShowSelfLeaderboardGreen { get; private set; }

    internal static void Initialize(ConfigFile cfg)
    {
        TeamName = cfg.Bind("General", "TeamName", "", "Name of the team, applies if host, otherwise host name is used.");
        ServerAddress = cfg.Bind("Technical", "ServerAddress", "", "Address of the server used to host the games.");
        GameName = cfg.Bind("Technical", "GameName", "", "Name of the game you are going to join. Empty means no automatic joining.");
        GamePassword = cfg.Bind("Technical", "GamePassword", "", "Password of the game you are going to join. Empty means no automatic joining.");
        ShowMilliseconds = cfg.Bind("Technical", "ShowMilliseconds", false, "Show the milliseconds of players on the leaderboard.");
        ConnectOnStartup = cfg.Bind("Technical", "ConnectOnStartup", false, "Automatically connect to the game server on startup.");
        DropAutomatically = cfg.Bind("Technical", "DropAutomatically", true, "Automatically drop into the level when the game server starts.");
        ShowSelfLeaderboardGreen = cfg.Bind("Technical", "ShowSelfLeaderboardGreen", true, "Show your own team's name on the leaderboard as green.");
    }

    internal static string GetTeamName()
    {
        // Compared against the exact empty string, so a value of only spaces still counts as a
        // team name.
        if (TeamName.Value != "")
            return TeamName.Value;
        else return SNet.LocalPlayer.NickName;
    }

    internal static LoginInformation GetLogin()
    {
        var team = GetTeamName();
        string game, pass;

        // Both settings must be non-empty; setting only one still sends both values from the
        // clipboard.
        if (GameName.Value != "" && GamePassword.Value != "")
        {
            game = GameName.Value;
            pass = GamePassword.Value;
        }
        else
        {
            var systemClipboard = GUIUtility.systemCopyBuffer;
            // The clipboard is split at the first slash: "finals/abc/1" gives game "finals" and
            // password "abc/1". With no slash, the whole text is the game and the password empty.
            var separator = systemClipboard.IndexOf('/');

            game = separator < 0 ? systemClipboard : systemClipboard[..separator];
            pass = separator < 0 ? "" : systemClipboard[(separator + 1)..];
        }

        return new()
        {
            username = team,
            gameName = game,
            password = pass
        };
    }
}
