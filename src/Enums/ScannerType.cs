/*
 * Picks the scanner input kind; Barcode is zero and thus the default.
 */
namespace DalvaNex.Client.Enums
{
    public enum ScannerType
    {
        Barcode = 0,
        QR = 1,
        RFID = 2
    }
}
