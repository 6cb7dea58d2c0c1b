/*
 * Converts between colon-separated durations and whole seconds in both directions.
 */
using System;

namespace VkApi
{
    public class Time
    {
        //Конвертирует в секунды
        public static int Convert(string time)
        {
            string[] tmpTime = time.Split(':');
            // Reversing puts seconds at index 0; "1:02:03" gives 3 + 2*60 + 1*3600 = 3723, while
            // four or more parts throw.
            Array.Reverse(tmpTime);
            int ss = 0;
            int mm = 0;
            int hh = 0;
            if (tmpTime.Length == 0 || tmpTime.Length > 3) throw new Exception("Неизвестный формат времени");
            if (tmpTime.Length >= 1) ss = int.Parse(tmpTime[0]);
            if (tmpTime.Length >= 2) mm = int.Parse(tmpTime[1]);
            if (tmpTime.Length == 3) hh = int.Parse(tmpTime[2]);

            return ss + mm * 60 + hh * 3600;
        }

        /// <summary>
        /// Example: 3723 gives ss 3 and mm 62, then hh 1 and mm 2, returned as "1:02:03"; 75 gives
        /// "1:15"; 5 gives "5".
        /// </summary>
        public static string Convert(int time)
        {
            int ss = time % 60;
            int mm = time / 60;
            int hh = 0;

            if (mm > 59)
            {
                hh = mm / 60;
                mm = mm % 60;
            }

            string result = ss.ToString();
            if (mm > 0 || hh > 0)
                result = mm + ":" + ss.ToString("00");
            if (hh > 0)
                result = hh + ":" + mm.ToString("00") + ":" + ss.ToString("00");
            return result;
        }
    }
}
