namespace DalvaNex.Client.Enums
{
    /// <summary>
    /// Grid column field types compared with int FieldTypeId. Date is ControlType.DateTime; the
    /// calculated and total columns take ids that no ControlType uses.
    /// </summary>
    public static class FieldTypeEnum
    {
        public const int Date = (int)ControlType.DateTime;
        public const int Calculation = 19;
        public const int Total = 20;
    }
}
