/*
 * Message and value shapes shared with the competition server and the game: run start and
 * completion reports, player loadouts, outcome and session enums, level identity, login details
 * and the local round-phase enum. ApiConnection sends enums by name, so renaming a member changes
 * what is sent.
 */
using System;
using System.Collections.Generic;
using GameData;

namespace TimeAttackCore.Data;

[Serializable]
public struct RunStarted
{
    public string team_name;
    public List<PlayerData> player_datas;
}

[Serializable]
public struct PlayerData
{
    public string name;
    public uint[] loadout;
}

[Serializable]
public struct RunCompleted
{
    public ulong milliseconds;
    public LevelEndResult result;
}

[Serializable]
public enum LevelEndResult
{
    Wiped,
    Retired,
    Win,
}

[Serializable]
public enum SessionType
{
    Admin,
    Caster,
    Player
}

[Serializable]
public struct ExpeditionData
{
    public uint rundown_id;
    public byte tier;
    public byte index;
    public int seed;
}

internal struct LoginInformation
{
    public string username;
    public string gameName;
    public string password;
}

internal enum eRoundPhase
{
    Lobby,
    Intermission,
    Running,
    Finished
}
