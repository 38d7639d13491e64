/*
 * Forwards a message unchanged to Error.SetError as a short static alias.
 */
namespace ValraDor.Modules;

public static class SetError
{
    public static void Error(string message)
    {
        ValraDor.Modules.Error.SetError(message);
    }
}
