using System.Runtime.CompilerServices;

// Add attribute to expose internals to the test assembly
[assembly: InternalsVisibleTo ("ObbeNiaTest")]
	
namespace ObbeNia
{
    internal class NamespaceDoc
    {
    }
}
