/*
 * Edits one date/time value with separate wheels for day, month, year, hour, minute and AM/PM.
 * Each wheel is bound to a list and a position index. Text turns the positions into a string and
 * turns a string back into positions, and every position setter re-raises Text. Init first reads
 * the minute interval and then applies the title, the mode and the starting text, so rounding and
 * the minute index use the final interval. Month and year changes coming from the view rebuild the
 * day list to fit the month. SaveAction passes the final Text to the caller's OnChange callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
    public class DateTimePickerPageModel : BasePopupPageModel
    {
        private readonly IStaticDataService _staticDataService;

        private DateTimeType _dateTimeType = DateTimeType.DateTime;
        /// <summary>
        /// Kept so SaveAction can reach the caller's OnChange callback. It stays null if Init
        /// received other data.
        /// </summary>
        private DateTimeInitData _initData;

        private Command _dayChangedCommand;
        private Command _monthChangedCommand;
        private Command _yearChangedCommand;

        private Command _hourChangedCommand;
        private Command _minChangedCommand;
        private Command _ampmChangedCommand;

        private string _day;
        private string _month;
        private string _year;

        private string _hour;
        private string _min;
        private string _ampm;


        // 1 until the setting is read: the page binds MinList while Init awaits it, and an interval
        // of 0 would never end the list.
        private int _minuteInterval = 1;
        /// <summary>
        /// The year wheel covers this many years each side of the current year, which gives 301
        /// entries. Year index 0 is the current year minus 150.
        /// </summary>
        private readonly int YearRange = 150;

        private List<string> _monthList;
        private List<string> _dayList;

        private List<string> _yearList;

        private List<string> _hourList;
        private List<string> _minList;

        private List<string> _ampmList;

        public DateTimePickerPageModel(ILogService logService, IMessagingService messagingService, ITranslator translator,
            IStaticDataService staticDataService) :
            base("DateTimePickerPageModel", logService, messagingService, translator)
        {
            _staticDataService = staticDataService;
        }


        public override async void Init(object initData)
        {
            base.Init(initData);

            // Awaited before Text is set, because SetupDateControls rounds the minutes and picks
            // the minute index using _minuteInterval.
            await GetMinuteInterval();

            if (initData is DateTimeInitData data)
            {
                PageTitle = data.PageTitle;
                // Set before Text, because the Equals check in the Text setter compares against a
                // string built for the current mode.
                DateTimeType = data.DateTimeType;
                Text = data.Text;
                _initData = data;
            }

            
        }

        private async Task GetMinuteInterval()
        {
            // The value is clamped to 1..30, for example 45 becomes 30 and 0 becomes 1. This keeps
            // the minute loop finite and leaves at least two entries on the minute wheel.
            _minuteInterval = await _staticDataService.GetSystemSettingInt("TimePickerInterval", 1);

            if (_minuteInterval > 30)
            {
                _minuteInterval = 30;
            }
            if (_minuteInterval < 1)
            {
                _minuteInterval = 1;
            }

            // The minute wheel may have been built with the interim interval; rebuild it.
            _minList = null;
            RaisePropertyChanged(nameof(MinList));
        }


        public DateTimeType DateTimeType
        {
            get => _dateTimeType;
            set
            {
                if (_dateTimeType == value) return;
                _dateTimeType = value;
                RaisePropertyChanged(nameof(Text));
                RaisePropertyChanged(nameof(ShowDatePicker));
                RaisePropertyChanged(nameof(ShowTimePicker));
                RaisePropertyChanged(nameof(DateTimeType));
            }
        }

        public string Text
        {
            // Never stored: every read rebuilds the string from the wheel positions, so it changes
            // whenever a position changes.
            get => BuildDateTimeString();
            set
            {
                // SetupDateControls runs only when the new string differs from the one the current
                // positions give.
                if (Equals(Text, value)) return;
                SetupDateControls(value);
                RaisePropertyChanged(nameof(Text));
            }
        }

        protected override async Task SaveAction(object returnObject = null)
        {
            if (_initData?.OnChange != null)
            {
                // The callback gets the string built from the wheels at save time. It is an empty
                // string if the wheels form an impossible date.
                await _initData.OnChange(Text);
            }

            // Leaves through CancelAction with the same return object once the callback has
            // finished.
            await CancelAction(returnObject);
        }


        public bool ShowDatePicker => DateTimeType != DateTimeType.Time;
        public bool ShowTimePicker => DateTimeType != DateTimeType.Date;

        public List<string> MonthList
        {
            get => _monthList ?? (_monthList = GenerateMonthNames());
            set
            {
                if (Equals(MonthList, value)) return;
                _monthList = value;
                RaisePropertyChanged(nameof(MonthList));
            }
        }

        public List<string> DayList
        {
            // Starts at 31 days. SelectionChanged later replaces it with the day count of the
            // chosen month.
            get => _dayList ?? (_dayList = GenerateStringList(1, 31));
            set
            {
                if (Equals(DayList, value)) return;
                _dayList = value;
                RaisePropertyChanged(nameof(MonthChangedCommand));
                RaisePropertyChanged(nameof(DayList));
            }
        }

        public List<string> YearList => _yearList ?? (_yearList = GenerateStringList(DateTime.Now.Year - YearRange, DateTime.Now.Year + YearRange));

        public List<string> HourList => _hourList ?? (_hourList = GenerateStringList(1, 12, 2));

        /// <summary>
        /// Built from _minuteInterval. With an interval of 15 it holds "00","15","30","45", so a
        /// position means a multiple of the interval, not a minute.
        /// </summary>
        public List<string> MinList => _minList ?? (_minList = GenerateStringList(0, 59, 2, _minuteInterval));

        public List<string> AmPmList => _ampmList ?? (_ampmList = new List<string> { "AM", "PM" });

        private int _dayListPosition;
        public int DayListPosition
        {
            get => _dayListPosition;
            set
            {
                if (_dayListPosition == value) return;
                _dayListPosition = value;
                RaisePropertyChanged(nameof(Text));
                RaisePropertyChanged(nameof(MonthChangedCommand));
                RaisePropertyChanged(nameof(DayListPosition));
            }
        }

        private int _monthListPosition;
        public int MonthListPosition
        {
            get => _monthListPosition;
            set
            {
                if (_monthListPosition == value) return;
                _monthListPosition = value;
                RaisePropertyChanged(nameof(Text));
                RaisePropertyChanged(nameof(MonthChangedCommand));
                RaisePropertyChanged(nameof(MonthListPosition));
            }
        }

        private int _yearListPosition;
        public int YearListPosition
        {
            get => _yearListPosition;
            set
            {
                if (_yearListPosition == value) return;
                _yearListPosition = value;
                RaisePropertyChanged(nameof(Text));
                RaisePropertyChanged(nameof(MonthChangedCommand));
                RaisePropertyChanged(nameof(YearListPosition));
            }
        }
 
        private int _hourListPosition;
        public int HourListPosition
        {
            get => _hourListPosition;
            set
            {
                if (_hourListPosition == value) return;
                _hourListPosition = value;
                RaisePropertyChanged(nameof(Text));
                RaisePropertyChanged(nameof(HourListPosition));
            }
        }

        private int _minListPosition;
        public int MinListPosition
        {
            get => _minListPosition;
            set
            {
                if (_minListPosition == value) return;
                _minListPosition = value;
                RaisePropertyChanged(nameof(Text));
                RaisePropertyChanged(nameof(MinListPosition));
            }
        }

        private int _ampmListPosition;
        public int AmPmListPosition
        {
            get => _ampmListPosition;
            set
            {
                if (_ampmListPosition == value) return;
                _ampmListPosition = value;
                RaisePropertyChanged(nameof(Text));
                RaisePropertyChanged(nameof(HourChangedCommand));
                RaisePropertyChanged(nameof(AmPmListPosition));
            }
        }

        private List<string> GenerateMonthNames()
        {
            var result = new List<string>();

            for (int i = 1; i <= 12; i++)
            {
                // Month names come from the current culture's abbreviations. Only their order
                // matters, because month is read as position + 1.
                var mon = CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(i);
                result.Add(mon);
            }

            return result;
        }

        private List<string> GenerateStringList(int startValue, int endValue, int stringSize = 0, int interval = 1)
        {
            var result = new List<string>();
            // The interval must be at least 1, or the loop never ends. The end value is included
            // only when the step reaches it exactly.
            for (var i = startValue; i <= endValue; i += interval)
            {
                var text = i.ToString();
                if (stringSize > 0)
                {
                    // Zero-pads to a fixed width, for example hour 1 becomes "01" with a size of
                    // 2.
                    text = text.PadLeft(stringSize, '0');
                }
                result.Add(text);
            }

            return result;
        }

        private void SetupDateControls(string dateTimeString)
        {
            // A string that does not match the format falls back to the current time.
            var dt = DateHelper.StringToDateTime(dateTimeString, "yyyy-MM-dd HH:mm:ss") ?? DateTime.Now;
  
            var min = dt.Minute;
            var roundingMinutes = GetRoundingMinutes(min, _minuteInterval);
            // Moves the time to the nearest multiple of the interval. The hour, and even the day,
            // can roll over: 10:58 with an interval of 15 rounds up by 2 to 11:00.
            var dtModified = dt.AddMinutes(roundingMinutes);

            // The year comes first, so the month's day list is built for the right year (29 Feb).
            YearListPosition = dtModified.Year - (DateTime.Now.Year - YearRange);
            DayListPosition = dtModified.Day - 1;
            MonthListPosition = dtModified.Month - 1;


            var hour = dtModified.Hour;
            // For example, 13:05 gives PM (index 1), hour 1 and hour position 0. Midnight 00:xx
            // gives AM with hour 12, which is position 11.
            var amPm = hour < 12 ? 0 : 1;
            AmPmListPosition = amPm;

            if (hour > 12) hour -= 12;
            if (hour == 0) hour = 12;

            HourListPosition = hour - 1;

            // After rounding the minute is a multiple of the interval, or the nearest one below 60
            // when the interval does not divide 60, so this division picks the matching wheel
            // entry. For example, 59 with an interval of 7 rounds to 56, which is index 8.
            var minIndex = dtModified.Minute / _minuteInterval;

            MinListPosition = minIndex;
        }

        public int GetRoundingMinutes(int value, int roundTo)
        {
            // With an interval of 1 every minute is already on the wheel, so no change is needed.
            if (roundTo == 1) return 0;

            // Midpoints round up: 37.5 is impossible, but minute 45 with an interval of 30 gives
            // 1.5, which rounds to 2, so the result is +15 and the time reaches the next hour.
            return Convert.ToInt32(Math.Round(Convert.ToDouble(value) / roundTo, MidpointRounding.AwayFromZero) * roundTo) - value;
        }

        private string BuildDateTimeString()
        {
            var result = string.Empty;

            // Defaults fill the half that the mode hides: a Date-only value gets 00:00, and a
            // Time-only value gets 1 January 2000.
            var day = 1;
            var month = 1;
            var year = 2000;

            var hour = 0;
            var min = 0;

            if (DateTimeType != DateTimeType.Time)
            {
                day = DayListPosition + 1;
                month = MonthListPosition + 1;
                year = YearListPosition + (DateTime.Now.Year - YearRange);
            }

            if (DateTimeType != DateTimeType.Date)
            {
                hour = HourListPosition + 1;
                // Converts the 12-hour wheel back to 24 hours: 12 AM becomes 0, 12 PM stays 12,
                // and 1 PM becomes 13.
                hour -= (hour == 12 && AmPmListPosition == 0) ? 12 : 0;
                hour += (hour < 12 && AmPmListPosition == 1) ? 12 : 0;
                // The minute comes from the entry's text, not from the position, because positions
                // step by the interval.
                min = MinList[MinListPosition].ToInt();
            }

            DateTime? dt;

            try
            {
                // Wheel combinations such as 31 February make the constructor throw. That case
                // yields an empty Text instead of an error.
                dt = new DateTime(year, month, day, hour, min, 0);
            }
            catch
            {
                dt = null;
            }
            

            if (dt != null)
            {
                result = DateHelper.DateTimeToString(dt.Value);
            }

            return result;
        }

        public Command DayChangedCommand => _dayChangedCommand ?? (_dayChangedCommand = new Command<string>(DayChanged));

        public Command MonthChangedCommand => _monthChangedCommand ?? (_monthChangedCommand = new Command<string>(MonthChanged));

        public Command YearChangedCommand => _yearChangedCommand ?? (_yearChangedCommand = new Command<string>(YearChanged));

        public Command HourChangedCommand => _hourChangedCommand ?? (_hourChangedCommand = new Command<string>(HourChanged));

        public Command MinChangedCommand => _minChangedCommand ?? (_minChangedCommand = new Command<string>(MinChanged));

        public Command AmPmChangedCommand => _ampmChangedCommand ?? (_ampmChangedCommand = new Command<string>(AmPmChanged));


        private void DayChanged(string day)
        {
            _day = day;
        }

        private void MonthChanged(string month)
        {
            _month = month;
            SelectionChanged();
        }

        private void YearChanged(string year)
        {
            _year = year;
            SelectionChanged();
        }

        private void HourChanged(string hour)
        {
            // Moving the hour wheel between 11 and 12 in either direction flips AM/PM, as a clock
            // does at noon and midnight. On the first change _hour has not yet been set by this
            // method.
            if ((_hour.SameAs("11") && hour.SameAs("12")) || (_hour.SameAs("12") && hour.SameAs("11")))
            {
                AmPmListPosition = AmPmListPosition == 0 ? 1 : 0;
            }
            _hour = hour;
        }

        private void MinChanged(string min)
        {
            _min = min;
        }

        private void AmPmChanged(string ampm)
        {
            _ampm = ampm;
        }


        private void SelectionChanged()
        {
            // A month or year change rebuilds the day list, so 29 Feb moved to a common year
            // becomes 28 Feb.
            var month = MonthListPosition + 1;

            // Uses the same year offset as the year wheel. For example, February in a common year
            // gives 28 days against the 31 the list starts with.
            var newDays = DateTime.DaysInMonth(YearListPosition + (DateTime.Now.Year - YearRange), month);
            if (DayList.Count != newDays)
            {
                // The position is clamped before the shorter list is bound, so the selected day
                // stays within it: the 31st becomes the 28th.
                if (DayListPosition > newDays - 1) DayListPosition = newDays - 1;
                DayList = GenerateStringList(1, newDays);
            }
        }

    }
}
