using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// Conversions and array helpers. ChangeType is culture-invariant, since JSON numbers are read
    /// and written only through it.
    /// </summary>
    public static class Extensions
    {
        public static T ChangeType<T>(this object value)
        {
            if (value is T result)
                return result;
            return (T)ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Numbers, strings and bools convert both ways (bools as "true"/"false"); enums from their
        /// name or number; DateTime, DateTimeOffset, TimeSpan, Guid, Color and Color32 from
        /// strings. Null gives the type's default.
        /// </summary>
        public static object ChangeType(this object value, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (value == null)
                return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
            type = underlying ?? type;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(string))
            {
                if (value is bool b)
                    return b ? "true" : "false";
                return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
            }
            if (type.IsEnum)
                return value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, value);
            if (value is string text)
            {
                if (type == typeof(DateTime))
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (type == typeof(DateTimeOffset))
                    return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(TimeSpan))
                    return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(Guid))
                    return Guid.Parse(text);
                if (type == typeof(Color32) || type == typeof(Color))
                {
                    if (!Math.TryParseColor(text, out Color32 color))
                        throw new FormatException("Not a color: " + text);
                    return type == typeof(Color) ? (object)(Color)color : color;
                }
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a new array with the item added at the end.
        /// </summary>
        public static T[] Append<T>(this T[] array, T item)
        {
            T[] result = new T[array.Length + 1];
            Array.Copy(array, result, array.Length);
            result[array.Length] = item;
            return result;
        }

        /// <summary>
        /// Returns a new array without the item at index.
        /// </summary>
        public static T[] RemoveAt<T>(this T[] array, int index)
        {
            T[] result = new T[array.Length - 1];
            Array.Copy(array, 0, result, 0, index);
            Array.Copy(array, index + 1, result, index, array.Length - index - 1);
            return result;
        }

        public static bool ContainsByReference<T>(this T[] array, T item) where T : class
        {
            for (int i = 0; i < array.Length; i++)
            {
                if (ReferenceEquals(array[i], item))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds attribute A on the enum value's field, e.g. on EModCallbackType.OnQuit.
        /// </summary>
        public static bool TryGetAttributeOfType<A>(this Enum value, out A attribute) where A : Attribute
        {
            var field = value.GetType().GetField(value.ToString());
            attribute = field == null ? null : (A)Attribute.GetCustomAttribute(field, typeof(A));
            return attribute != null;
        }

        /// <summary>
        /// Adds default values until the list holds count items.
        /// </summary>
        public static void FillWithDefault<T>(List<T> list, int count)
        {
            while (list.Count < count)
                list.Add(default(T));
        }

        /// <summary>
        /// Converts a gamma-space color to linear space.
        /// </summary>
        public static Color32 Linear(this Color32 color)
        {
            return ((Color)color).linear;
        }

        public static Bounds Shift(this Bounds bounds, Vector3 offset)
        {
            return new Bounds(bounds.center + offset, bounds.size);
        }
    }
}
