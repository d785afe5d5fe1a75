namespace Ru.RenleRen.Attributes.CommonAttributes
{
    /// <summary>
    /// The name that a name attribute gives to a field.
    /// </summary>
    public interface INameAttribute
    {
        string Name { get; }
    }
}
