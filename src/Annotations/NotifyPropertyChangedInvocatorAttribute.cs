using System;

namespace DalvaNex.Client.Annotations
{
    /// <summary>
    /// Marks a method that raises PropertyChanged for the property named in its argument
    /// (a hint for code analysis; no behaviour).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
