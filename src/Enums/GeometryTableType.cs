/*
 * Pairs each geometry kind with a multi variant: singles are odd, multis even.
 */
namespace DalvaNex.Client.Enums
{
    public enum GeometryTableType
    {
        None = 0,
        Line = 1,
        LineMulti = 2,
        Point = 3,
        PointMulti = 4,
        Plant = 5,
        PlantMulti = 6
    }
}
