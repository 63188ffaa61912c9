// Stand-in for BepInEx, written for this plug-in: TomlTypeConverter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Turns setting values into the text the .cfg file holds and back.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only these types convert here, so Bind throws for Unity's Color, Vector2, Vector3,
        /// Vector4 and Quaternion, which BepInEx supports, and there is no AddConverter to register
        /// more.
        /// </summary>
        private static readonly Dictionary<Type, (Func<object, Type, string> ToText, Func<string, Type, object> ToValue)> s_converters =
            new Dictionary<Type, (Func<object, Type, string>, Func<string, Type, object>)>
            {
                [typeof(string)] = ((o, t) => Escape((string)o), (s, t) => Unescape(s)),
                [typeof(bool)] = ((o, t) => o.ToString().ToLowerInvariant(), (s, t) => bool.Parse(s)),
                [typeof(byte)] = (Number, (s, t) => byte.Parse(s, CultureInfo.InvariantCulture)),
                [typeof(sbyte)] = (Number, (s, t) => sbyte.Parse(s, CultureInfo.InvariantCulture)),
                [typeof(short)] = (Number, (s, t) => short.Parse(s, CultureInfo.InvariantCulture)),
                [typeof(ushort)] = (Number, (s, t) => ushort.Parse(s, CultureInfo.InvariantCulture)),
                [typeof(int)] = (Number, (s, t) => int.Parse(s, CultureInfo.InvariantCulture)),
                [typeof(uint)] = (Number, (s, t) => uint.Parse(s, CultureInfo.InvariantCulture)),
                [typeof(long)] = (Number, (s, t) => long.Parse(s, CultureInfo.InvariantCulture)),
                [typeof(ulong)] = (Number, (s, t) => ulong.Parse(s, CultureInfo.InvariantCulture)),
                // A comma typed as the decimal mark is read as a dot.
                [typeof(float)] = (Number, (s, t) => float.Parse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture)),
                [typeof(double)] = (Number, (s, t) => double.Parse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture)),
                [typeof(decimal)] = (Number, (s, t) => decimal.Parse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture)),
                [typeof(Enum)] = ((o, t) => o.ToString(), (s, t) => Enum.Parse(t, s, true)),
                [typeof(KeyboardShortcut)] = ((o, t) => ((KeyboardShortcut)o).Serialize(), (s, t) => KeyboardShortcut.Deserialize(s)),
            };

        private static string Number(object value, Type type)
        {
            return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
        }

        public static bool CanConvert(Type type)
        {
            return Find(type) != null;
        }

        internal static IEnumerable<Type> GetSupportedTypes()
        {
            return s_converters.Keys;
        }

        public static string ConvertToString(object value, Type valueType)
        {
            var converter = Find(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            return converter.ToText(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            var converter = Find(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return converter.ToValue(value, valueType);
        }

        private static (Func<object, Type, string> ToText, Func<string, Type, object> ToValue)? Find(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type.IsEnum) type = typeof(Enum);
            return s_converters.TryGetValue(type, out var converter) ? converter : null;
        }

        // Backslashes, quotes and line breaks are written as escapes so a value stays on its line.
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    case '"': sb.Append('"'); break;
                    // An unknown escape (a Windows path written by hand) keeps its backslash.
                    default: sb.Append('\\').Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
