/*
 * Stand-in for DpapiTokenStore, whose DPAPI protection exists only on Windows: keeps the session in
 * memory, for running the sync library on Linux.
 */
using Fennelor.Sync.Auth;

namespace Fennelor.Sync.WindowsHost;

public sealed class MemoryTokenStore : ITokenStore
{
    private TokenSet? _tokens;

    public TokenSet? Load() => _tokens;

    public void Save(TokenSet? tokens) => _tokens = tokens;
}
