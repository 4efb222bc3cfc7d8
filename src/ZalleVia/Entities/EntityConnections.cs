/*
 * Attributes, allowed on classes and properties and repeatable, that pair a parameter name either
 * with the name of a property to read its value from or with a fixed value.
 */
using System;
using ZalleVia.Entities;

namespace ZalleVia.Entities
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public class DynamicParamAttribute : Attribute
    {
        public string PropertyName { get; set; }
        public string ParamName { get; set; }
        /// <summary>
        /// ParamName defaults to "ID" when only the property name is given.
        /// </summary>
        public DynamicParamAttribute(string propertyName, string paramName = "ID")
        {
            this.PropertyName = propertyName;
            this.ParamName = paramName;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public class StaticParamAttribute : Attribute
    {
        public string ParamName { get; set; }
        public object ParamValue { get; set; }

        public StaticParamAttribute(string paramName, object paramValue)
        {
            this.ParamName = paramName;
            this.ParamValue = paramValue;
        }
    }
}
