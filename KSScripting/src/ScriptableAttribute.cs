/*
 * Marks script-visible types and members; every instance returns the same fixed Guid as its
 * TypeId.
 */
using System;

namespace KSScripting
{

    public class ScriptableAttribute : Attribute
    {
        const string GUID_VALUE = "542F6A10-6097-445A-B09E-A248863C2873";

        public override System.Object TypeId
        {
            get
            {
                return new Guid(GUID_VALUE);
            }
        }
    }
}
