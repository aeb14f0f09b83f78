// Stand-in for SharpShell's registration attribute: names the file classes an extension serves.
using System;

namespace SharpShell.Attributes
{
    public enum AssociationType
    {
        AllFiles,
        Class,
        Directory,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class COMServerAssociationAttribute : Attribute
    {
        public COMServerAssociationAttribute(AssociationType associationType, params string[] associations)
        {
        }
    }
}
