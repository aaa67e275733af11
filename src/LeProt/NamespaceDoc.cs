/*
 * Declares an empty internal class with only a parameterless constructor.
 */
namespace ObbeNia.LeProt
{
    internal class NamespaceDoc
    {
        public NamespaceDoc()
        {
        }
    }
}
