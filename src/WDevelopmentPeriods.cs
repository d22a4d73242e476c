/*
 * Turns a period choice into two date ranges: the chosen period and the equally long period just
 * before it. Choices 0 to 3 map to whole calendar months through MonthsForSelection, and
 * CustomIndex uses explicit bounds instead.
 */
using System;

namespace SchiesssportManagerW
{
    internal static class WDevelopmentPeriods
    {
        internal const int CustomIndex = 4;

        internal static int MonthsForSelection(int selection)
        {
            switch (selection)
            {
                case 0:
                    return 1;
                case 1:
                    return 3;
                case 2:
                    return 6;
                case 3:
                    return 12;
                default:
                    throw new ArgumentOutOfRangeException("selection");
            }
        }

        /// <summary>
        /// Returns {from, to, comparisonFrom, comparisonTo}, all at midnight. For month choices the
        /// current month is left out: today 15 May with choice 1 gives 1 Feb to 30 Apr, compared
        /// with 1 Nov to 31 Jan. Any selection outside 0 to 4 throws.
        /// </summary>
        internal static DateTime[] Resolve(
            int selection,
            DateTime today,
            DateTime customFrom,
            DateTime customTo)
        {
            if (selection == CustomIndex)
            {
                DateTime from = customFrom.Date;
                DateTime to = customTo.Date;
                if (from > to)
                {
                    DateTime swap = from;
                    from = to;
                    to = swap;
                }
                // The day count is inclusive, so 10 to 19 March gives 10 days and a comparison
                // range of 28 Feb to 9 Mar in a non-leap year.
                int days = (to - from).Days + 1;
                return new DateTime[]
                {
                    from,
                    to,
                    from.AddDays(-days),
                    from.AddDays(-1)
                };
            }

            int months = MonthsForSelection(selection);
            DateTime currentStart = new DateTime(today.Year, today.Month, 1);
            DateTime previousStart = currentStart.AddMonths(-months);
            return new DateTime[]
            {
                previousStart,
                currentStart.AddDays(-1),
                previousStart.AddMonths(-months),
                previousStart.AddDays(-1)
            };
        }
    }
}
