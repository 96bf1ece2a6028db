using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil;
using Evritra.VantageService.Utilities.Jsonlogic.Model.WMI;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    /// <summary>
    /// The json logic operators, by name. Each receives the processor, the operator's arguments
    /// (not yet evaluated) and the data.
    /// </summary>
    public static class LogicOperators
    {
        private static readonly Dictionary<string, Func<IJsonLogicProcessor, JToken[], object, object>> Operators = new()
        {
            ["var"] = (p, args, data) =>
            {
                var name = args.Length > 0 ? p.Evaluate(args[0], data) : null;
                var value = data == null ? null : data.GetValueByName(Convert.ToString(name, CultureInfo.InvariantCulture));
                return value ?? (args.Length > 1 ? p.Evaluate(args[1], data) : null);
            },
            ["=="] = (p, args, data) => AreEqual(p.Evaluate(args[0], data), p.Evaluate(args[1], data)),
            ["!="] = (p, args, data) => !AreEqual(p.Evaluate(args[0], data), p.Evaluate(args[1], data)),
            ["==="] = (p, args, data) => Equals(p.Evaluate(args[0], data), p.Evaluate(args[1], data)),
            ["!=="] = (p, args, data) => !Equals(p.Evaluate(args[0], data), p.Evaluate(args[1], data)),
            ["!"] = (p, args, data) => !p.Evaluate(args[0], data).IsTruthy(),
            ["!!"] = (p, args, data) => p.Evaluate(args[0], data).IsTruthy(),
            // "and" gives the first falsy value, "or" the first truthy one; otherwise the last.
            ["and"] = (p, args, data) => FirstOrLast(p, args, data, value => !value.IsTruthy()),
            ["or"] = (p, args, data) => FirstOrLast(p, args, data, value => value.IsTruthy()),
            // [condition, then, condition, then, ..., else]
            ["if"] = (p, args, data) =>
            {
                var i = 0;
                for (; i + 1 < args.Length; i += 2)
                {
                    if (p.Evaluate(args[i], data).IsTruthy())
                    {
                        return p.Evaluate(args[i + 1], data);
                    }
                }

                return i < args.Length ? p.Evaluate(args[i], data) : null;
            },
            ["in"] = (p, args, data) =>
            {
                var needle = p.Evaluate(args[0], data);
                var haystack = p.Evaluate(args[1], data);
                return haystack is string text
                    ? needle != null && text.Contains(needle.ToString())
                    : haystack.MakeEnumerable().Any(item => AreEqual(item, needle));
            },
            ["<"] = (p, args, data) => Ordered(p, args, data, result => result < 0),
            ["<="] = (p, args, data) => Ordered(p, args, data, result => result <= 0),
            [">"] = (p, args, data) => Ordered(p, args, data, result => result > 0),
            [">="] = (p, args, data) => Ordered(p, args, data, result => result >= 0),
            // The detectors are reached by property name, so DefaultFilterData and
            // DefaultFilterDataDict both serve them.
            ["appVersion"] = (p, args, data) =>
                (data?.GetValueByName("AppVersionDetector") as IAppVersionDetector)?.DetectVersion(p.Evaluate(args[0], data) as string),
            ["pnpDevice"] = (p, args, data) =>
                (data?.GetValueByName("PnpDeviceDetector") as IPnpDeviceDetector)?.DetectPnpDevice(p.Evaluate(args[0], data) as string, p.Evaluate(args[1], data) as string),
            ["wmiProperty"] = (p, args, data) =>
                (data?.GetValueByName("WmiPropertyDetector") as IWmiPropertyDetector)?.DetectWmiProperty(p.Evaluate(args[0], data) as string, p.Evaluate(args[1], data) as string),
        };

        /// <summary>
        /// The operator of that name, or null when there is none.
        /// </summary>
        public static Func<IJsonLogicProcessor, JToken[], object, object> GetOperator(string name)
        {
            return Operators.TryGetValue(name, out var op) ? op : null;
        }

        /// <summary>
        /// Loose equality: equal objects, or two values that Compare ranks the same, such as
        /// "Windows" and "windows", or 2 and 2.0.
        /// </summary>
        private static bool AreEqual(object value, object other)
        {
            return Equals(value, other) || value.CompareTo(other) == 0;
        }

        private static object FirstOrLast(IJsonLogicProcessor p, JToken[] args, object data, Func<object, bool> stop)
        {
            object value = null;
            foreach (var arg in args)
            {
                value = p.Evaluate(arg, data);
                if (stop(value))
                {
                    break;
                }
            }

            return value;
        }

        /// <summary>
        /// Every neighbouring pair must satisfy the test, so {"&lt;": [1, x, 3]} checks 1 &lt; x &lt; 3.
        /// A pair that cannot be compared (-2) fails it.
        /// </summary>
        private static bool Ordered(IJsonLogicProcessor p, JToken[] args, object data, Func<int, bool> test)
        {
            var values = args.Select(arg => p.Evaluate(arg, data)).ToArray();
            for (var i = 0; i + 1 < values.Length; i++)
            {
                var result = values[i].CompareTo(values[i + 1]);
                if (result == -2 || !test(result))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
