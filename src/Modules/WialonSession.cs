/*
 * Immutable record pairing a session Id with a UserName, compared by value.
 */
namespace ValraDor.Modules;

public sealed record WialonSession(string Id, string UserName);
