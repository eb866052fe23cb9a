using System;
using System.Collections.Generic;

namespace Valvavel.WebApp.Framework
{
    public static class IntExtensions
    {
        /// <summary>
        /// Runs action on at most count items of source, stopping early if source runs out; a count
        /// of zero or less does nothing.
        /// </summary>
        public static void Times<T>(this int count, IEnumerable<T> source, Action<T> action)
        {
            int actionsTaken = 0;
            foreach (var item in source)
            {
                if (actionsTaken >= count)
                    break;
                action(item);
                actionsTaken++;
            }
        }

        /// <summary>
        /// Calls action count times with the same argument; counts of zero or less do nothing.
        /// </summary>
        public static void Times<T>(this int count, Action<T> action, T actionArg)
        {
            for (int cnt = 0; cnt < count; cnt++)
                action(actionArg);
        }

        public static void Times(this int count, Action action)
        {
            for (int cnt = 0; cnt < count; cnt++)
                action();
        }
    }
}
