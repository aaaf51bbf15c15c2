using System;

namespace Devices.Communication.Edge.Utility
{
	/// <summary>
	/// Conversions to and from the DOS style date/time format.
	/// </summary>
	internal class DateConversion
	{
		/// <summary>
		/// Returns a valid DateTime?, or null if one can't be calculated from the raw ushorts.
		/// </summary>
		public static DateTime? DateTimeFromRaw(ushort dateRaw, ushort timeRaw)
		{
			// Year is 7 bits counted from 1980, so 0..127 maps to 1980..2107; the +1980 makes the
			// year check below always pass.
			int year = ((dateRaw & MaskCreationDate_Year) >> ShiftCreationDate_Year) + 1980;
			int month = (dateRaw & MaskCreationDate_Month) >> ShiftCreationDate_Month;
			int day = (dateRaw & MaskCreationDate_Day) >> ShiftCreationDate_Day;
			int hour = (timeRaw & MaskCreationTime_Hour) >> ShiftCreationTime_Hour;
			int minute = (timeRaw & MaskCreationTime_Minute) >> ShiftCreationTime_Minute;
			// Seconds are stored in two-second steps, so a raw value of 22 means 44 seconds.
			int second = ((timeRaw & MaskCreationTime_Second) >> ShiftCreationTime_Second) * 2;

			// DaysInMonth runs only after the month check passes, since it throws for months
			// outside 1..12; the order of these tests matters.
			if (year >= 1980 && month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month) && hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59 && second >= 0 && second <= 59)
				return new DateTime(year, month, day, hour, minute, second);

			else
				return null;
		}

		public static void DateTimeToRaw(DateTime dateTime, out ushort dateRaw, out ushort timeRaw)
		{
			// Each field is masked after shifting, so an out-of-range year (before 1980 or after
			// 2107) wraps silently instead of throwing. Example: 2024-03-15 gives
			// (44<<9)|(3<<5)|15 = 0x586F.
			dateRaw = (ushort)((((dateTime.Year - 1980) << ShiftCreationDate_Year) & MaskCreationDate_Year) |
				((dateTime.Month << ShiftCreationDate_Month) & MaskCreationDate_Month) |
				((dateTime.Day << ShiftCreationDate_Day) & MaskCreationDate_Day));

			// Seconds are halved to fit the 5-bit field, so 45 seconds round-trips as 44.
			timeRaw = (ushort)(((dateTime.Hour << ShiftCreationTime_Hour) & MaskCreationTime_Hour) |
				((dateTime.Minute << ShiftCreationTime_Minute) & MaskCreationTime_Minute) |
				(((dateTime.Second / 2) << ShiftCreationTime_Second) & MaskCreationTime_Second));
		}

		private const ushort MaskCreationDate_Year = 0xFE00;
		private const ushort ShiftCreationDate_Year = 0x0009;

		private const ushort MaskCreationDate_Month = 0x01E0;
		private const ushort ShiftCreationDate_Month = 0x0005;

		private const ushort MaskCreationDate_Day = 0x001F;
		private const ushort ShiftCreationDate_Day = 0x0000;

		private const ushort MaskCreationTime_Hour = 0xF800;
		private const ushort ShiftCreationTime_Hour = 0x000B;

		private const ushort MaskCreationTime_Minute = 0x07E0;
		private const ushort ShiftCreationTime_Minute = 0x005;

		private const ushort MaskCreationTime_Second = 0x001F;
		private const ushort ShiftCreationTime_Second = 0x0000;
	}
}
