// Stand-in for the Anum.Miscellaneous package, which no registry here serves: only the [Service]
// attribute that IPeerJsService is marked with. It carries no behaviour.
namespace Anum.Miscellaneous.Attributes;

/// <summary>
/// Marks an interface as a service.
/// </summary>
[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
public sealed class ServiceAttribute : Attribute
{
}
