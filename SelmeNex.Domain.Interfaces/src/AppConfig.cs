/*
 * Holds the app settings and, on construction, gives each instance a new ten-character device id
 * and the machine name as its device name. The id comes from GenerateDeviceId, which calls
 * GetRandomSeed five times. Each of those calls sleeps about 20 ms, so building an instance takes
 * at least about a tenth of a second. The other settings keep their defaults until set through the
 * mutable properties.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using System.Threading;
    using Newtonsoft.Json;

    public class AppConfig : IAppConfig, IMapToExternalDependency
    {
        public AppConfig()
        {
            DeviceId = GenerateDeviceId();
            DeviceName = Environment.MachineName;                                  
        }

        public string DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string StartUrl { get; set; }

        public string StartupPath { get; set; }

        public bool ShouldClean { get; set; }

        public bool ShouldCleanSafe { get; set; }

        private static string GenerateDeviceId()
        {
            long ticks = DateTime.Now.Ticks;
            int i = 10;
            var idChars = new string[i];
            string chars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            Random random = new Random(GetRandomSeed(ticks));

            for (int loop = 0; loop < 2; loop++)
            {
                idChars[--i] = chars.Substring(random.Next(0, chars.Length), 1);
            }

            random = new Random(GetRandomSeed(ticks));
            for (int loop = 0; loop < 2; loop++)
            {
                idChars[--i] = chars.Substring(random.Next(0, chars.Length), 1);
            }

            random = new Random(GetRandomSeed(ticks));
            for (int loop = 0; loop < 2; loop++)
            {
                idChars[--i] = chars.Substring(random.Next(0, chars.Length), 1);
            }

            random = new Random(GetRandomSeed(ticks));
            for (int loop = 0; loop < 2; loop++)
            {
                idChars[--i] = chars.Substring(random.Next(0, chars.Length), 1);
            }

            random = new Random(GetRandomSeed(ticks));
            for (int loop = 0; loop < 2; loop++)
            {
                idChars[--i] = chars.Substring(random.Next(0, chars.Length), 1);
            }

            return string.Join("", idChars);
        }
               

        /// <summary>
        /// Sleeps so the elapsed time grows between calls, then multiplies the current millisecond
        /// by the elapsed ticks. For example, millisecond 500 times 200,000 ticks (20 ms) gives
        /// 100,000,000, which fits in an int. A product above int.MaxValue fails TryParse and
        /// leaves the seed at 0, and millisecond 0 gives 0 as well.
        /// </summary>
        private static int GetRandomSeed(long startTicks)
        {
            Thread.Sleep(20);
            int seed;
            Thread.Sleep(0);

            var time = new TimeSpan(DateTime.Now.Ticks - startTicks);

            int.TryParse($"{DateTime.Now.Millisecond * time.Ticks}", out seed);

            return seed;
        }

    }

     
}
