// Stand-in for Plugin.NFC (the device's NFC reader; not served): tags are texts that the host's user
// supplies.
// Host feed: CrossNFC.Current.Deliver(text) hands a tag with one record holding the text to
// OnMessageReceived while listening (returns false when not listening). CrossNFC.IsSupported and
// Current.IsAvailable/IsEnabled are settable (default true).
namespace Plugin.NFC
{
    /// <summary>Handler of a read tag.</summary>
    public delegate void NdefMessageReceivedEventHandler(ITagInfo tagInfo);

    /// <summary>A read tag.</summary>
    public interface ITagInfo
    {
        /// <summary>The tag's NDEF records.</summary>
        NFCNdefRecord[] Records { get; }
    }

    /// <summary>One NDEF record.</summary>
    public class NFCNdefRecord
    {
        /// <summary>The record's text.</summary>
        public string Message { get; set; }
    }

    /// <summary>A tag as the host delivers it.</summary>
    public class TagInfo : ITagInfo
    {
        public NFCNdefRecord[] Records { get; set; }
    }

    /// <summary>Entry point of the plugin.</summary>
    public static class CrossNFC
    {
        /// <summary>Whether the platform has NFC at all.</summary>
        public static bool IsSupported { get; set; } = true;

        /// <summary>The device's NFC reader.</summary>
        public static NFCImplementation Current { get; set; } = new NFCImplementation();
    }

    /// <summary>NFC reader whose tags the host delivers.</summary>
    public class NFCImplementation
    {
        private readonly object _lock = new object();
        private bool _listening;

        /// <summary>Raised with each delivered tag while listening.</summary>
        public event NdefMessageReceivedEventHandler OnMessageReceived;

        /// <summary>Whether the device has an NFC reader.</summary>
        public bool IsAvailable { get; set; } = true;

        /// <summary>Whether NFC is turned on.</summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>Whether tags are being read.</summary>
        public bool IsListening
        {
            get
            {
                lock (_lock)
                {
                    return _listening;
                }
            }
        }

        /// <summary>Starts reading tags.</summary>
        public void StartListening()
        {
            lock (_lock)
            {
                _listening = true;
            }
        }

        /// <summary>Stops reading tags.</summary>
        public void StopListening()
        {
            lock (_lock)
            {
                _listening = false;
            }
        }

        /// <summary>Host: a tag holding the text is held to the reader.</summary>
        public bool Deliver(string text)
        {
            if (!IsListening || !IsEnabled)
            {
                return false;
            }
            var tag = new TagInfo { Records = new[] { new NFCNdefRecord { Message = text } } };
            OnMessageReceived?.Invoke(tag);
            return true;
        }
    }
}
