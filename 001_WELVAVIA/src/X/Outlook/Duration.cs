/*
 * Holds a signed span of weeks, days, hours, minutes and seconds, parses it from text such as
 * "-P1DT2H", and turns it into milliseconds or back into text. Parse clears every part before
 * filling it. GetMillis combines the parts, and AsString rebuilds normalized text from that total.
 */
using System;

namespace WELVAVIA.X.Outlook
{
	public class Duration
		{
		public int sign;
		public int weeks;
		public int days;
		public int hours;
		public int minutes;
		public int seconds;
		public Duration()
			{
			sign = 1;
			}
		public Duration(int sign = 1, int weeks = 0, int days = 0, int hours = 0, int minutes = 0, int seconds = 0)
			{
			this.sign = sign;
			this.weeks = weeks;
			this.days = days;
			this.hours = hours;
			this.minutes = minutes;
			this.seconds = seconds;
			}
		public void Parse(string str)
			{
			sign = 1;
			weeks = 0;
			days = 0;
			hours = 0;
			minutes = 0;
			seconds = 0;
			int strLen = str.Length;
			int i = 0;
			if (strLen < 1)
				return;
			// A leading '-' makes the whole duration negative, and a leading '+' is skipped.
			char c = str[0];
			if (c == '-')
				{
				sign = -1;
				++i;
				}
			else if (c == '+')
				++i;
			if (strLen < i)
				return;
			c = str[i];
			if (c != 'P')
				{
				throw new Exception("Duration.parse(str='" + str + "') expected 'P' at index=" + i);
				}
			++i;
			// "P" with nothing after it gives a zero duration.
			if (i >= strLen)
				return;
			c = str[i];
			if (c == 'T')
				++i;
			// Digits build up a number until a unit letter stores it and resets it to zero. For
			// "PT1H30M" this gives hours 1 and minutes 30. 'M' always means minutes, and any
			// letter other than W, D, H, M, S or T throws.
			int value = 0;
			for (; i < strLen; ++i)
				{
				c = str[i];
				if (c >= '0' && c <= '9')
					{
					value *= 10;
					value += (c - 0x30);
					}
				else if (c == 'W')
					{
					this.weeks = value;
					value = 0;
					}
				else if (c == 'H')
					{
					this.hours = value;
					value = 0;
					}
				else if (c == 'M')
					{
					this.minutes = value;
					value = 0;
					}
				else if (c == 'S')
					{
					this.seconds = value;
					value = 0;
					}
				else if (c == 'D')
					{
					this.days = value;
					value = 0;
					}
				else if (c == 'T')
					{
					}
				else
					{
					throw new Exception("Duration.parse(str='" + str + "') unexpected char '" + c + "' at index=" + i);
					}
				}
			}
		public long AddTo(long dt)
			{
			return dt + GetMillis();
			}
		public long GetMillis()
			{
			// Seconds from all parts are multiplied by 1000 and by the sign; for example P1DT2H
			// gives (86400 + 7200) × 1000 = 93,600,000.
			return (1000 * sign) * (long)(604800 * weeks + 86400 * days + 3600 * hours + 60 * minutes + seconds);
			}
		public string AsString()
			{
			// Works from the total, so the parts come out normalized: 90 stored minutes give
			// "P1H30M". The text has no 'T', zero units are left out, and a zero total gives "P".
			long t = Math.Abs(GetMillis() / 1000);
			long m = t / 60;
			long h = m / 60;
			long d = h / 24;
			long w = d / 7;
			long r = d % 7;
			long h1 = h % 24;
			long m1 = m % 60;
			long s1 = t % 60;
			return string.Format("{0}P{1}{2}{3}{4}{5}", sign == -1 ? "-" : "", w > 0 ? (w.ToString() + "W") : "", r > 0 ? (r.ToString() + "D") : "", h1 > 0 ? (h1.ToString() + "H") : "", m1 > 0 ? (m1.ToString() + "M") : "", s1 > 0 ? (s1.ToString() + "S") : "");
			}
		}
	}
