/*
 * Contract for a message that handles itself through one parameterless call.
 */
namespace AnimalModule
{
    public interface IMessage
    {
        void HandleMessage();
    }
}
