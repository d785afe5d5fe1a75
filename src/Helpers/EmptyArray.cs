namespace Ru.RenleRen.Helpers;

///<summary>One shared empty array for each element type.</summary>
public static class EmptyArray<T>
{
    public static readonly T[] Value = new T[0];
}
