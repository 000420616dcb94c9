/*
 * Holds the state of a scanner popup and returns each new scanned code through the init data's
 * OnResult callback. Init copies the title, scanner type and info text for the view and keeps the
 * init data, which the ScanCode setter needs. Init must therefore run before a code is set.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using System;
using System.Runtime.CompilerServices;

namespace DalvaNex.Client.PageModels
{
	public class ScannerPageModel : BasePopupPageModel
	{
		ScannerInitData _initData;
        ScannerType _scanType;
        string _scanCode;
        string _scanInfo;

		public ScannerPageModel(ILogService logService,
								IMessagingService messagingService,
								ITranslator translator)
		: base(nameof(ScannerPageModel), logService, messagingService, translator)
		{
		}

		public override void Init(object initData)
		{
			base.Init(initData);

			if (initData is ScannerInitData data)
			{
				PageTitle = data.PageTitle;
                ScanType = data.ScanType;
                ScanInfo = data.ScanInfo;
                _initData = data;
			}
		}

        public ScannerType ScanType
        {
            get
            {
                return _scanType;
            }
            set
            {
                if (_scanType == value)
                {
                    return;

                }

                _scanType = value;
                RaisePropertyChanged(nameof(ScanType));
            }
        }

        public string ScanCode
        {
            get
            {
                return _scanCode;
            }
            set
            {
                // Ordinal comparison: a repeat of the current code does nothing, while a code
                // differing even in case is treated as new.
                if (string.Equals(_scanCode, value, StringComparison.Ordinal))
                {
                    return;
                }

                _scanCode = value;

                RaisePropertyChanged(nameof(ScanCode));

				// A new code requests that the popup be popped and then passes the code to
				// OnResult.
				this.CoreMethods.PopPageModel(new SyncFlag(), true, true);
				_initData.OnResult.Invoke(value);
            }
        }

        public string ScanInfo
        {
            get
            {
                return _scanInfo;
            }
            set
            {
                if (string.Equals(_scanInfo, value, StringComparison.Ordinal))
                {
                    return;
                }

                _scanInfo = value;

                RaisePropertyChanged(nameof(ScanInfo));
            }
        }
    }
}
