/*
 * Diffs two objects of type T by reflection and returns a PropertyCompareResultModel with name,
 * old value and new value for each public property of T whose values differ. Properties carrying
 * IgnorePropertyCompareAttribute are skipped. Properties come from the compile-time T, not the
 * runtime type.
 */
using RENBETIX.TService.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENBETIX.TService.BusinessLayer.Helper
{
    public class PropertyCompareHelper
    {
        public static List<PropertyCompareResultModel> Compare<T>(T oldObject, T newObject)
        {
            var props = typeof(T).GetProperties();
            var compareResult = new List<PropertyCompareResultModel>();
            foreach(var prop in props)
            {
                // Only the exact attribute type counts; a subclass of it would not skip the
                // property.
                bool hasIgnoreAttribute = prop.CustomAttributes.Any(ca => ca.AttributeType == typeof(IgnorePropertyCompareAttribute));

                if (hasIgnoreAttribute)
                    continue;

                var oldValue = prop.GetValue(oldObject);
                var newValue = prop.GetValue(newObject);

                // object.Equals treats two nulls as equal and otherwise uses the value's own
                // Equals, so boxed ints and DateTimes compare by value.
                if (!object.Equals(oldValue, newValue))
                {
                    compareResult.Add(new PropertyCompareResultModel(prop.Name, oldValue, newValue));
                }
            }

            return compareResult;
        }
    }

    public class PropertyCompareResultModel
    {
        public string Name { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }

        public PropertyCompareResultModel(string name, object oldValue, object newValue)
        {
            this.Name = name;
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }

    }
}
