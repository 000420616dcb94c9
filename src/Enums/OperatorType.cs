/*
 * Lists arithmetic operators, including Abs, Mod and Div; None is zero.
 */
namespace DalvaNex.Client.Enums
{
    public enum OperatorType
    {
        None = 0,
        Add = 1,
        Subtract = 2,
        Multiply = 3,
        Divide = 4,
        Abs = 5,
        Mod = 6,
        Div = 7
    }
}
