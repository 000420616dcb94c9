/*
 * Static reflection helpers that read public properties by PropertyInfo or by name and render
 * their values as strings. They also flatten lists of models into FieldValue dictionaries keyed by
 * property name, list SQLite column names, create BaseControl subclasses and build display labels
 * from pipe-separated property names. The string readers sit on top of the raw GetObjectProperty
 * overloads, and ConvertToKeyFieldValueList calls them for each property, so date formatting and
 * null handling match across these paths. The generic helpers take properties from the declared
 * type T, not from each model's runtime type.
 */
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace DalvaNex.Client.Services
{
    internal class ReflectionHelperService
    {
        public static string GetObjectPropertyAsString(object obj, PropertyInfo propertyInfo, bool datesAreStoredAsUTCWhenActuallyLocal = false)
        {
            var value = GetObjectProperty(obj, propertyInfo);
            if (value == null)
            {
                return null;
            }
            // A DateTime goes through DateHelper with the flag inverted, so the default false
            // passes true. Every other type uses ToString, so numbers and similar values follow
            // the current culture.
            if (value.GetType() == typeof(DateTime) || value.GetType() == typeof(DateTime?))
            {
                return DateHelper.DateTimeToString((DateTime)value, !datesAreStoredAsUTCWhenActuallyLocal);
            }
            return value.ToString();
        }

        public static string GetObjectPropertyAsString(object obj, string property, bool datesAreStoredAsUTCWhenActuallyLocal = false)
        {
            var value = GetObjectProperty(obj, property);
            if (value == null)
            {
                return null;
            }
            if (value.GetType() == typeof(DateTime) || value.GetType() == typeof(DateTime?))
            {
                return DateHelper.DateTimeToString((DateTime)value, !datesAreStoredAsUTCWhenActuallyLocal);
            }
            return value.ToString();
        }

        public static object GetObjectProperty(object obj, string property)
        {
            // An empty name and a name with no matching public property both return null instead
            // of throwing, so a caller cannot tell a missing property from a null value.
            if (StringHelper.IsEmpty(property))
            {
                return null;
            }
            Type type = obj.GetType();
            if (obj == null)
            {
                throw new Exception("Object of type " + type.ToString() + " is null or not initialized");
            }
            // GetProperty matches the name case-sensitively.
            PropertyInfo propertyInfo = type.GetProperty(property);
            if (propertyInfo == null)
            {
                return null;
            }
            return propertyInfo.GetValue(obj);
        }

        public static object GetObjectProperty(object obj, PropertyInfo propertyInfo)
        {
            var type = obj.GetType();
            if (obj == null)
            {
                throw new Exception("Object of type " + type.ToString() + " is null or not initialized");
            }
            // A null PropertyInfo yields null, as an unknown name does in the string overload.
            if (propertyInfo == null)
            {
                return null;
            }
            return propertyInfo.GetValue(obj);
        }

        public static List<Dictionary<string, FieldValue>> ConvertToKeyFieldValueList<T>(List<T> models, bool datesAreStoredAsUTCWhenActuallyLocal = false) where T : class
        {
            var type = typeof(T);
            // Properties come from typeof(T), so members declared only on a derived runtime type
            // of a model are left out.
            var propertyInfoList = type.GetProperties().ToList();

            var dictionaryModels = new List<Dictionary<string, FieldValue>>();

            // A null list gives an empty result list rather than null.
            if(models != null)
            {
                models.ForEach(model => {
                    var dictionaryModel = new Dictionary<string, FieldValue>();
                    propertyInfoList.ForEach(propertyInfo => {
                        var key = propertyInfo.Name;
                        var stringValue = (string)null;
                        var bytesValue = (byte[])null;
                        // byte[] properties fill Bytes and leave Text null; every other property,
                        // dates included, fills Text through GetObjectPropertyAsString and leaves
                        // Bytes null.
                        if (propertyInfo.PropertyType == typeof(byte[]))
                        {
                            bytesValue = GetObjectProperty(model, propertyInfo) as byte[];
                        }
                        else
                        {
                            stringValue = GetObjectPropertyAsString(model, propertyInfo, datesAreStoredAsUTCWhenActuallyLocal);
                        }
                        // Byte arrays are cloned so the dictionary does not share a buffer with
                        // the model; assignment by indexer keeps one entry per property name.
                        dictionaryModel[key] = new FieldValue
                        {
                            Text = stringValue?.Clone() as string,
                            Bytes = bytesValue?.Clone() as byte[]
                        };
                    });
                    dictionaryModels.Add(dictionaryModel);
                });
            }

            return dictionaryModels;
        }

        public static List<string> GetColumnNames(Type type)
        {
            var properties = type.GetProperties();
            var columnNames = new List<string>();
            foreach (var property in properties)
            {
                // Only the SQLite Ignore attribute excludes a property; names keep the order
                // GetProperties returns, which reflection does not guarantee.
                var hasIgnoreAttribute = property.CustomAttributes.Any(customAttribute => customAttribute.AttributeType == typeof(SQLite.IgnoreAttribute));
                if (!hasIgnoreAttribute)
                {
                    columnNames.Add(property.Name);
                }
            }
            return columnNames;
        }

        /// <summary>
        /// Dynamically generates a control (of a known type)
        /// </summary>
        /// <param name="type"></param>
        public static BaseControl GenerateReflectedControl(Type type)
        {
            // IsSubclassOf is strict, so BaseControl itself is rejected; the type also needs a
            // public parameterless constructor for CreateInstance.
            if (type.IsSubclassOf(typeof(BaseControl)))
            {
                return (BaseControl)Activator.CreateInstance(type);
            }
            else
            {
                throw new Exception("Type of " + type.Name + " is not a BaseControl and therefore cannot be generated");
            }
        }

        public static string ConcatenateProperties<T>(T model, string pipeSeparatedPropertyList) 
        {
            var value = string.Empty;
            var blank = "(blank)";
            //If there is a valid name and model...
            if (model != null)
            {
                var propertyInfoList = typeof(T).GetProperties().ToList();
                // Each name is looked up among the properties of T. A missing property, or a value
                // that StringHelper.IsEmpty calls empty, becomes (blank), and the parts are joined
                // by " - ". For example, "Name|Code" with Name "Pump" and Code null gives "Pump -
                // (blank)".
                var propertyNames = pipeSeparatedPropertyList.Split('|');
                //Go through property names and build a single concatenated value
                for (var i = 0; i < propertyNames.Count(); i++)
                {
                    var propertyName = propertyNames[i];
                    var propertyInfo = propertyInfoList.Find(property => property.Name == propertyName);
                    if (propertyInfo != null)
                    {
                        var propertyValue = propertyInfo.GetValue(model);
                        var sPropertyValue = propertyValue == null ? string.Empty : propertyValue.ToString();
                        if (StringHelper.IsEmpty(sPropertyValue))
                        {
                            value += blank;
                        }
                        else
                        {
                            value += sPropertyValue;
                        }
                    }
                    else
                    {
                        value += blank;
                    }
                    value += i == propertyNames.Count() - 1 ? "" : " - ";
                }
            }

            // A null model leaves value empty, so the result is (blank) alone.
            if (StringHelper.IsEmpty(value))
            {
                value = blank;
            }

            return value;
        }
    }
}
