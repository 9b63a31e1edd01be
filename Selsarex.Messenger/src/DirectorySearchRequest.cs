/*
 * Directory search query whose result limit defaults to 20.
 */
namespace Selsarex.Messenger;

public sealed record DirectorySearchRequest(string Query, int Limit = 20);
