using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Claunia.PropertyList;

namespace GaldaVik.plist;

/// <summary>
/// Names the plist key of a property. A property without it uses its own name.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class PlistElementAttribute(string key) : Attribute
{
    public string Key { get; } = key;
}

/// <summary>
/// Maps XML plist dicts onto classes by their keys, and objects back to XML plists. Null
/// properties are left out of what is written; keys with no property are skipped when read.
/// </summary>
public static class PlistParser
{
    /// <summary>
    /// Parse&lt;string&gt; gives the text back unparsed.
    /// </summary>
    public static T Parse<T>(string xml)
    {
        if (typeof(T) == typeof(string))
            return (T)(object)xml;
        return (T)ToValue(XmlPropertyListParser.ParseString(xml), typeof(T));
    }

    public static string ToXml(object value) => ToPlist(value).ToXmlPropertyList();

    private static string KeyOf(PropertyInfo property) =>
        property.GetCustomAttribute<PlistElementAttribute>()?.Key ?? property.Name;

    private static IEnumerable<PropertyInfo> PropertiesOf(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0);

    private static object ToValue(NSObject node, Type type)
    {
        // Unwraps int? and the like, so Convert.ChangeType sees the plain type.
        type = Nullable.GetUnderlyingType(type) ?? type;
        switch (node)
        {
            case NSString text:
                // Text bound for other types is converted with the current culture, so "12"
                // becomes int 12.
                return type == typeof(string) || type == typeof(object) ? text.Content : Convert.ChangeType(text.Content, type);
            case NSNumber number when type == typeof(string):
                return number.ToString();
            case NSNumber number:
                // Integers come back as long and are narrowed by ChangeType. A value too large for
                // an int property throws OverflowException.
                object value = number.isBoolean() ? number.ToBool() : number.isReal() ? number.ToDouble() : number.ToLong();
                return type == typeof(object) ? value : Convert.ChangeType(value, type);
            case NSData data:
                // Data bound for a string is decoded as UTF-8. Any other target gets the raw
                // bytes.
                return type == typeof(string) ? Encoding.UTF8.GetString(data.Bytes) : data.Bytes;
            case NSArray array:
                // A target that is neither an array nor generic collects its items as plain
                // objects.
                var itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (var item in array)
                    list.Add(ToValue(item, itemType));
                if (!type.IsArray)
                    return list;
                var items = Array.CreateInstance(itemType, list.Count);
                list.CopyTo(items, 0);
                return items;
            // Keys are always strings. The value type is the last generic argument, so
            // Dictionary<string, ProfileMetadata> yields ProfileMetadata values.
            case NSDictionary dict when typeof(IDictionary).IsAssignableFrom(type):
                var valueType = type.GetGenericArguments().LastOrDefault() ?? typeof(object);
                var map = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), valueType));
                foreach (var (key, item) in dict)
                    map[key] = ToValue(item, valueType);
                return map;
            case NSDictionary dict:
                // The target needs a public parameterless constructor. Properties whose key is
                // absent keep their initializers, such as DeviceData's empty list.
                var result = Activator.CreateInstance(type);
                foreach (var property in PropertiesOf(type).Where(p => p.CanWrite))
                {
                    if (dict.TryGetValue(KeyOf(property), out var item))
                        property.SetValue(result, ToValue(item, property.PropertyType));
                }
                return result;
            default:
                // Dates and other node kinds come back as the library's own objects, unconverted.
                return node.ToObject();
        }
    }

    private static NSObject ToPlist(object value)
    {
        switch (value)
        {
            case NSObject node:
                return node;
            case string text:
                return new NSString(text);
            case bool flag:
                return new NSNumber(flag);
            case byte[] bytes:
                return new NSData(bytes);
            // Checked before the integer case, so fractions are not truncated.
            case double or float:
                return new NSNumber(Convert.ToDouble(value));
            // Enums are sent by their numeric value.
            case IConvertible when value.GetType().IsPrimitive || value is Enum:
                return new NSNumber(Convert.ToInt64(value));
            // Must precede the IEnumerable case, which dictionaries also match.
            case IDictionary map:
                var mapDict = new NSDictionary();
                foreach (DictionaryEntry entry in map)
                    mapDict.Add(entry.Key.ToString(), ToPlist(entry.Value));
                return mapDict;
            // Strings and byte arrays match earlier cases, so they never reach this one.
            case IEnumerable items:
                return new NSArray(items.Cast<object>().Select(ToPlist).ToArray());
            default:
                // Anonymous objects, as built by Profile, also take this path.
                var dict = new NSDictionary();
                foreach (var property in PropertiesOf(value.GetType()))
                {
                    var item = property.GetValue(value);
                    // Because nulls are omitted, optional fields such as ChallengeResponse go out
                    // only once they are set.
                    if (item != null)
                        dict.Add(KeyOf(property), ToPlist(item));
                }
                return dict;
        }
    }
}
