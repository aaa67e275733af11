/*
 * A CommunicationException subtype built without a custom message or inner exception.
 */
namespace ObbeNia
{
    public class PortNotFoundException : CommunicationException
    {
        public PortNotFoundException()
        {
        }
    }
}
