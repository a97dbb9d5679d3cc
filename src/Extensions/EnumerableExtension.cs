/*
 * LINQ-style helpers for random picking, shuffling, capping matching items, distinct-by-key
 * filtering and order-keeping merging. Random and Randomize draw from one shared static Random.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Draridex.AlsaliaDownloader.Extensions
{
    public static class EnumerableExtension
    {
        private static Random random = new Random();
        
        /// <summary>
        /// Materializes the sequence and returns the element at a uniformly chosen index, or
        /// default(T) when it is empty, such as null for reference types.
        /// </summary>
        public static T Random<T>(this IEnumerable<T> data)
        {
            var array = data.ToArray();

            return array.Length == 0 ? default(T) : array[random.Next(array.Length)];
        }

        public static IEnumerable<T> Randomize<T>(this IEnumerable<T> data) where T : class
        {
            var list = data.ToArray();
            var remaining = list.ToList();
            var returned = Enumerable.Empty<T>();

            // Yields items in random order, one pick at a time from the items not yet returned; an
            // item given more than once is yielded as often.
            while (list.Length > returned.Count())
            {
                // The bound always equals the size of remaining, so position is a valid index.
                // With three items the bounds go 3, 2, 1.
                var position = random.Next(list.Length - returned.Count());
                var result = remaining[position];
                remaining.RemoveAt(position);

                returned = returned.Concat(new[] { result }).ToArray();

                yield return result;
            }
        }

        /// <summary>
        /// Items failing the condition pass through in order, but only the first limit items
        /// meeting it do. With limit 2 and matches a, b, c, only a and b appear. The condition runs
        /// twice per item.
        /// </summary>
        public static IEnumerable<T> IfNoMoreThen<T>(this IEnumerable<T> data, Func<T, bool> condition, int limit) where T : class
        {
            var items = 0;

            foreach (var item in data)
            {
                if (condition(item) && items < limit)
                {
                    items += 1;
                    yield return item;
                }

                if (!condition(item))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// The selected key's Equals and GetHashCode decide equality, and the first item for each
        /// key is kept.
        /// </summary>
        public static IEnumerable<T> Distinct<T>(this IEnumerable<T> data, Func<T, object> selector)
        {
            return data.Distinct(new Comparer<T>(selector));
        }

        private class Comparer<T> : IEqualityComparer<T>
        {
            private Func<T, object> selector;

            public Comparer(Func<T, object> selector)
            {
                this.selector = selector;
            }

            public bool Equals(T x, T y)
            {
                return selector(x).Equals(selector(y));
            }

            public int GetHashCode(T obj)
            {
                return selector(obj).GetHashCode();
            }
        }

        /// <summary>
        /// When a data item occurs in with, the with items before it are yielded first and the list
        /// is cut past it, so shared items come out once. Leftover with items follow. For example,
        /// data a, c and with b, c, d give a, b, c, d.
        /// </summary>
        public static IEnumerable<T> Merge<T>(this IEnumerable<T> data, IEnumerable<T> with)
        {
            var second = with.ToList<T>();
            
            foreach (var item in data)
            {
                var position = second.IndexOf(item);

                if (position > 0)
                {
                    for (var i = 0; i < position; i++)
                    {
                        yield return second[i];
                    }

                    second = second.Skip(position + 1).ToList();
                }
                else if (position == 0)
                {
                    second = second.Skip(1).ToList();
                }

                yield return item;
            }

            foreach (var item in second)
            {
                yield return item;
            }
        }
    }
}
