/*
 * Declares a handler contract that takes raw message text and returns a Result.
 */
namespace TimeAttackCore.ServerUpdates;

enum Result
{
    Continue,
    Exit
}

interface IHandler
{
    Result Handle(string data);
}
