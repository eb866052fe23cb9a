/*
 * Caches, for each enum type, a map from every member to its Description attribute text. The map
 * is built by reflection the first time a type is requested and is reused by the derived
 * converters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;

namespace Valvavel.WebApp.Framework
{
    public class EnumValueCache
    {        
        private static readonly Dictionary<Type, Dictionary<Enum,string>> _cache = new Dictionary<Type,Dictionary<Enum,string>>();
        
        /// <summary>
        /// Every member must carry a DescriptionAttribute, or indexing the empty attribute array
        /// throws. Two members with the same underlying value make Add throw, because they box to
        /// equal keys.
        /// </summary>
        private static Dictionary<Enum, string> CacheEnumType(Type enumType)
        {
            var fields = enumType.GetFields(BindingFlags.Public | BindingFlags.Static);
            var valuesAndDescriptions = new Dictionary<Enum, string>(fields.Length);

            foreach (var field in fields)
            {
                var descriptionAttribute = (DescriptionAttribute)field.GetCustomAttributes(typeof(DescriptionAttribute), false)[0];
                valuesAndDescriptions.Add((Enum)field.GetValue(null), descriptionAttribute.Description);
            }

            _cache.Add(enumType, valuesAndDescriptions);
            return valuesAndDescriptions;
        }

        protected static IEnumerable<string> GetAllValueDescriptions(Type enumType)
        {
            if (!_cache.ContainsKey(enumType))
            {
                return CacheEnumType(enumType).Values;
            }
            
            return _cache[enumType].Values;
        }

        protected static string GetDescriptionForValue(Enum value)
        {
            var enumType = value.GetType();

            if (!_cache.ContainsKey(enumType))
            {
                CacheEnumType(enumType);
            }
            return _cache[enumType][value];
        }

        protected static Enum GetValueForDescription(string description, Type enumType)
        {
            if (!_cache.ContainsKey(enumType))
            {
                CacheEnumType(enumType);
            }
            // Throws InvalidOperationException when no member has this description. For example,
            // with Red described as "Dark red", passing "Dark red" returns Red.
            return _cache[enumType].First(pair => pair.Value == description).Key;
        }
    }
}
