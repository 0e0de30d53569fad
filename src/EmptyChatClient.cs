/*
 * Declares an empty class with no members, state or behavior.
 */
namespace ChatClient
{
    public class EmptyChatClient
    {
    }
}
