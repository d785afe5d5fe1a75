using System;

namespace Ru.RenleRen.Attributes.CommonAttributes
{
    /// <summary>
    /// Each of these attributes stores one kind of name for a field through INameAttribute, so code
    /// that reads them can treat them alike.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NameAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class DisplayNameAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class CommandNameAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class ArgumentNameAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class DeviceNameAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class DeviceMnemonicAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class FileFilterAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class ExternalNameAttribute : Attribute, INameAttribute
    {
        public string Name { get; set; }
    }
}
