/*
 * Small helpers: lazily casting a non-generic enumerator, comparing a string to several candidates
 * while ignoring case, and turning a bool into "1" or "0".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Exerciser_for_Hardware
{
  internal static class Extensions
  {
    public static IEnumerable<T> ToEnumerable<T>(this IEnumerator enumerator) where T : class
    {
      while (enumerator.MoveNext())
      {
        // An element that is not a T comes out as null rather than throwing.
        yield return enumerator.Current as T;
      }
    }

    public static bool EqualsOneOf(this string srcValue, params string[] values)
    {
      // A null array gives false; a null srcValue throws as soon as there is a candidate to
      // compare.
      return values != null && values.Any(value => srcValue.Equals(value, StringComparison.OrdinalIgnoreCase));
    }

    public static string ToOneOrZero(this bool flag)
    {
      if (flag == true)
      {
        return "1";
      }

      return "0";
    }
  }
}
