/*
 * Names two navigation stacks numbered from one; zero matches neither.
 */
namespace DalvaNex.Client.Enums
{
    public enum NavStack
    {
        Landing = 1,
        Main = 2
    }
}
