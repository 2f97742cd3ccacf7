namespace BrideTro.Perio;

/// <summary>Where the provider of an exam came from.</summary>
public enum ProviderSource
{
    None,
    LoggedInUser,
    SecondaryProvider,
    PrimaryProvider,
}
