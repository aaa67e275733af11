/*
 * Declares an empty internal class in the ObbeNia.Logging namespace; it has no members.
 */
namespace ObbeNia.Logging
{
   class NamespaceDoc
   {
   }
}
