using System;
using System.Threading.Tasks;

namespace Helper
{
    public static class PeriodicTask
    {
        /// <summary>
        /// Runs the action every period, for the life of the program.
        /// </summary>
        public static Task Run(Func<Task> action, TimeSpan period)
        {
            return Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(period);
                    await action();
                }
            });
        }
    }
}
