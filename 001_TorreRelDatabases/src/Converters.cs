using System;
using System.Globalization;

namespace TorreRel.Databases
{
    internal static class Converters
    {
        /// <summary>
        /// The text a value is stored and written as: null and DBNull give "", numbers use the
        /// invariant culture, true and false give 1 and 0, dates yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public static string ConvertTo(DatabaseColumnBase column, object value)
        {
            if(value == null || value is DBNull)
                return "";
            if(value is bool)
                return (bool)value ? "1" : "0";
            if(value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value as T when it is one, or as text for string; otherwise InvalidCastException.
        /// </summary>
        public static T ConvertTo<T>(DatabaseFieldBase field)
        {
            if(field.Value is T)
                return (T)field.Value;
            if(typeof(T) == typeof(string))
                return (T)(object)ConvertTo(field.Column, field.Value);
            throw new InvalidCastException("Cannot convert to the specified type");
        }

        /// <summary>
        /// The value changed into T through IConvertible.
        /// </summary>
        public static T ForceConvertTo<T>(DatabaseFieldBase field)
        {
            if(field.Value is T || typeof(T) == typeof(string))
                return ConvertTo<T>(field);
            return (T)Convert.ChangeType(field.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
