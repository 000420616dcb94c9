/*
 * Maps control kinds to fixed numeric codes that skip values and are not declared in numeric
 * order.
 */
namespace DalvaNex.Client.Enums
{
    public enum ControlType
    {
        Numeric = 2,
        ListPicker = 5,
        /// <summary>
        /// Textbox holds code 4 though it follows ListPicker, which holds 5.
        /// </summary>
        Textbox = 4,
        DateTime = 6,
        GPS = 7,
        Grid = 8,
        Checkbox = 9,
        Signature = 10,
        Picture = 11,
        Button = 13,
        Instruction = 14,
        TreeView = 16,
        LinkButton = 17,
        ListSelector = 18,
        StatusPicker = 23,
        Map = 25,
        Attachment = 26,
        Drawing = 27,
        Scanner = 28,
        PageRulePanel = 29,
    }
}
