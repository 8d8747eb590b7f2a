// Stand-in for the Hostpanel plugin SDK (not the real SDK): only the members this plugin calls.
namespace Hostpanel.Sdk.Plugins.Diagnostics;

/// <summary>Marks a member whose value the host keeps out of its logs.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SecretMemberAttribute : Attribute
{
}
