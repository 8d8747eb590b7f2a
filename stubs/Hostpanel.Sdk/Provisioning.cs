// Stand-in for the Hostpanel plugin SDK (not the real SDK): only the members this plugin calls.
namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The host's outgoing HTTP, which a plugin uses instead of its own.</summary>
public interface IPanelTransport
{
    /// <summary>Creates a client; the caller disposes it.</summary>
    HttpClient CreateClient();
}
