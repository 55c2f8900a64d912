/*
 * Record pairing an unlock token and reason with an offset-aware expiry.
 */
using System;
namespace Obnorix.Core.Api
{
    public sealed record UnlockDto(string Token, DateTimeOffset ExpiresAt, string Reason);
}
