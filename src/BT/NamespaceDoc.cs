/*
 * Declares an empty internal class in the ObbeNia.BT namespace; it has no members.
 */
namespace ObbeNia.BT
{
   class NamespaceDoc
   {
   }
}
