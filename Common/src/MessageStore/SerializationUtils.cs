/*
 * Stores times as tick counts and objects as UTF-8 JSON via Newtonsoft. Ticks carry no
 * DateTimeKind, so TimeFromNumber always yields Kind Unspecified.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Common.MessageStore
{
    public static class SerializationUtils
    {
        public static long TimeToNumber(DateTime time) => time.Ticks;
        public static DateTime TimeFromNumber(long ticks) => new(ticks);

        public static byte[] Serialize<T>(T o)
        {
            var str = JsonConvert.SerializeObject(o);
            return Encoding.UTF8.GetBytes(str);
        }
        public static T Deserialize<T>(byte[] data)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data))!;
        }
    }
}
