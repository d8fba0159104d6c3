/*
 * Declares two private static flags for game and round state.
 */
using SNetwork;
using TimeAttackCore.UI;

namespace TimeAttackCore.Data;

internal class GameState
{
    static bool IsInGame, IsInRound;

}
