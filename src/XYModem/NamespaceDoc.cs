/*
 * Declares an empty, member-less internal class in the XYModem namespace.
 */
namespace ObbeNia.XYModem
{
    class NamespaceDoc
    {
    }
}
