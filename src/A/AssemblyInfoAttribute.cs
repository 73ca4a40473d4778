using System;

namespace A
{
    /// <summary>
    /// Assembly information class.
    /// </summary>
    internal class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
