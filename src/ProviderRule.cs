using System.Collections.Generic;
using System.Linq;

namespace BrideTro.Perio;

/// <summary>Who an exam is signed by, and why.</summary>
/// <param name="ProvNum">0 when none could be found.</param>
public sealed record ProviderChoice(long ProvNum, ProviderSource Source);

/// <summary>
/// The provider rule. The logged-in user names the provider, matched against the
/// office's user list. A blank or unmatched user falls back to the secondary provider,
/// then to the primary provider.
/// </summary>
public static class ProviderRule
{
    public static ProviderChoice Resolve(
        string? loggedInUser, IEnumerable<(string User, long ProvNum)> users,
        long secondaryProvider, long primaryProvider)
    {
        // A blank user goes straight to the fallbacks without consulting the user list.
        if (!string.IsNullOrWhiteSpace(loggedInUser))
        {
            var match = users
                .Where(u => string.Equals(u.User, loggedInUser.Trim(), System.StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A username held more than once names no one - one of them would be the wrong author.
            if (match.Count == 1 && match[0].ProvNum > 0)
                return new ProviderChoice(match[0].ProvNum, ProviderSource.LoggedInUser);
        }
        // The secondary provider is tried before the primary; 0 or less counts as unset for both.
        if (secondaryProvider > 0) return new ProviderChoice(secondaryProvider, ProviderSource.SecondaryProvider);
        if (primaryProvider > 0) return new ProviderChoice(primaryProvider, ProviderSource.PrimaryProvider);
        // No provider could be found, so the 0 of ProviderChoice stands for none.
        return new ProviderChoice(0, ProviderSource.None);
    }
}
