/*
 * Value helpers for the JSON Logic code: type checks, turning any value into a sequence, and
 * comparison clamped to -1, 0 or 1, with -2 for values that cannot be compared. They also cover
 * dotted-path lookup through dictionaries, sequences and properties, and truthiness, where null,
 * false, blank strings, zero and empty collections count as false.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    /// <summary>
    /// Utility methods for object value.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Flag whether it is a dictionary.
        /// </summary>
        public static bool IsDictionary(this object o)
        {
            // Tests the non-generic IDictionary, which Dictionary<TKey,TValue> implements.
            return o is IDictionary;
        }

        /// <summary>
        /// Get type from dictionary.
        /// </summary>
        public static Type GetDictionaryType(this object value)
        {
            // Returns the closed IDictionary<,> interface, e.g. IDictionary<string,object> for
            // DefaultFilterDataDict, or null when none is implemented.
            return value.GetType()
                .GetTypeInfo()
                .ImplementedInterfaces
                .FirstOrDefault(t => t.GetTypeInfo().IsGenericType
                && t.GetGenericTypeDefinition() == typeof(IDictionary<,>));
        }

        /// <summary>
        /// Flag whether it is enumerable.
        /// </summary>
        public static bool IsEnumerable(this object o)
        {
            // Strings are IEnumerable too, so this is true for them.
            return o is IEnumerable;
        }

        /// <summary>
        /// Convert a object value to enumerable.
        /// </summary>
        public static IEnumerable<object> MakeEnumerable(this object value)
        {
            // A dictionary is reduced to its keys, so {a:1,b:2} yields a and b.
            while (value is IDictionary dictionary)
            {
                value = dictionary.Keys;
            }

            if (value is string)
            {
                // A string stays one element instead of being split into characters.
                return new[] { value };
            }

            if (value is IEnumerable enumerable)
            {
                return enumerable.Cast<object>();
            }

            // Any other value, null included, becomes a one-element sequence.
            return new[] { value };
        }

        /// <summary>
        /// Compares the object value with another object.
        /// </summary>
        /// <returns>
        /// Value            Meaning
        /// Less than zero   The object value comes before the other object.
        /// Zero             The object value occurs in the same position as the other object.
        /// Greater than zero The object value comes after the other object.
        /// </returns>
        public static int CompareTo(this object value, object other)
        {
            try
            {
                var result = Compare.CompareTo(value, other);
                // The magnitude is dropped, so a raw result of 7 returns 1.
                if (result > 0)
                {
                    return 1;
                }
                else if (result < 0)
                {
                    return -1;
                }
            }
            catch (CompareException)
            {
                // Returning -2 lets callers tell a pair that cannot be compared apart from
                // less-than.
                return -2;
            }

            return 0;
        }

        /// <summary>
        ///  Get data by name like "propName" or "propName.subName.subSubName".
        /// </summary>
        public static object GetValueByName(this object data, string valueName)
        {
            if (string.IsNullOrEmpty(valueName))
            {
                // An empty name returns data itself, even when data is null.
                return data;
            }

            if (data == null)
            {
                // A non-empty path on null data throws instead of returning null.
                throw new ArgumentNullException(nameof(data));
            }

            var value = data;
            var nameList = valueName.Split('.');

            for (var i = 0; i < nameList.Length; i++)
            {
                var name = nameList[i];
                // A null value midway ends the walk with null.
                if (value == null)
                {
                    break;
                }

                if (value.IsDictionary())
                {
                    var dictionary = value as IDictionary;
                    if (dictionary != null && dictionary.Contains(name))
                    {
                        value = dictionary[name];
                    }
                    else
                    {
                        // When a segment is not a key, longer dotted keys are tried. For path
                        // "x.y.z" and a dictionary holding "x.y", "x" fails and "x.y" matches with
                        // j = 1. Then i becomes 1, and the loop's increment continues with "z".
                        var sb = new System.Text.StringBuilder(name);
                        var j = i + 1;
                        for (; j < nameList.Length; j++)
                        {
                            sb.Append("." + nameList[j]);
                            if (dictionary != null && dictionary.Contains(sb.ToString()))
                            {
                                value = dictionary[sb.ToString()];
                                break;
                            }
                        }

                        i = j;
                        // If no joined key matched, j ran past the end and value is still the
                        // dictionary, so the lookup result is null.
                        if (value == dictionary)
                        {
                            value = null;
                        }
                    }
                }
                else if (value.IsEnumerable())
                {
                    if (int.TryParse(name, out var index))
                    {
                        // Only IEnumerable<object> is indexed, so string[] works through
                        // covariance, but int[] and strings yield null, as does an index past the
                        // end.
                        value = value is IEnumerable<object> enumerator && enumerator.Count() > index ? enumerator.Skip(index).First() : null;
                    }
                    else
                    {
                        value = null;
                    }
                }
                else
                {
                    // Reads a public property by its exact, case-sensitive name; if there is no
                    // such property the result is null.
                    var propertyInfo = value.GetType().GetProperty(name);
                    value = propertyInfo?.GetValue(value);
                }
            }

            return value;
        }

        /// <summary>
        /// Is it a numeric value type.
        /// </summary>
        public static bool IsNumeric(this object value)
        {
            // Only these six types count, so byte or uint values are not numeric.
            return value is double ||
                   value is short ||
                   value is int ||
                   value is long ||
                   value is decimal ||
                   value is float;
        }

        /// <summary>
        /// Check whether the object value is truthy.
        /// </summary>
        public static bool IsTruthy(this object value)
        {
            if (value == null)
            {
                return false;
            }

            if (value is bool result)
            {
                return result;
            }

            if (value is string s)
            {
                // Whitespace-only strings are false.
                return !string.IsNullOrWhiteSpace(s);
            }

            if (value.IsNumeric())
            {
                // 0 and 0.0 are false; any other number, NaN included, is true.
                return !System.Convert.ToDouble(value).Equals(0);
            }

            if (value.IsDictionary())
            {
                // An empty dictionary is false. Everything else falls to the final check, where an
                // empty sequence is false and any non-sequence object, wrapped as one element, is
                // true.
                return (value as IDictionary).Count > 0;
            }

            // It is enumerable.
            return value.MakeEnumerable().Any();
        }
    }
}
