namespace DalvaNex.Client.Enums
{
    /// <summary>
    /// Type of an asset attribute or extra field, as the server's FieldTypeId (5 is a date-time and
    /// 8 a query list, unnamed in the code). InstructionLabel is written into a page field's
    /// FieldTypeId, so it equals ControlType.Instruction.
    /// </summary>
    public enum AssetFieldType
    {
        Text = 1,
        Numeric = 2,
        DropDown = 3,
        Date = 4,
        Slider = 6,
        CheckBox = 7,
        InstructionLabel = 14
    }
}
