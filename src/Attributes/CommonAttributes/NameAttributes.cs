/*
 * Declares eight field attributes that each hold a single settable Name string and implement
 * INameAttribute, so code reading any of them through that interface sees the same shape. They
 * differ only in type, which is what tells one kind of name on a field apart from another.
 */
using System;

namespace Ru.RenleRen.Attributes.CommonAttributes
{
    /// <summary>
    /// Restricted to fields; AllowMultiple keeps its default of false, so a field may carry one of
    /// each of these types but not two of the same type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NameAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
        /// <summary>
        /// The parameterless form leaves Name null unless it is given as a named argument, as in
        /// [Name(Name = "x")].
        /// </summary>
        public NameAttribute() { }
        public NameAttribute(string name) { Name = name; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class DisplayNameAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
        public DisplayNameAttribute() { }
        public DisplayNameAttribute(string name) { Name = name; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class CommandNameAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
        public CommandNameAttribute() { }
        public CommandNameAttribute(string name) { Name = name; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class ArgumentNameAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
        public ArgumentNameAttribute() { }
        public ArgumentNameAttribute(string name) { Name = name; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class DeviceNameAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
        public DeviceNameAttribute() { }
        public DeviceNameAttribute(string name) { Name = name; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class DeviceMnemonicAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
        public DeviceMnemonicAttribute() { }
        public DeviceMnemonicAttribute(string name) { Name = name; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class FileFilterAttribute: Attribute, INameAttribute
    {
        public string Name { get; set; }
        public FileFilterAttribute() { }
        public FileFilterAttribute(string name) { Name = name; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public class ExternalNameAttribute : Attribute, INameAttribute
    {
        public string Name { get; set; }
        public ExternalNameAttribute() { }
        public ExternalNameAttribute(string name) { Name = name; }
    }
}
