/*
 * Field value kinds with explicit codes; 0 and 3 name no member, so default(FieldType) is unnamed.
 */
using System;

namespace ZalvaVex.Core.Enumerators
{
    public enum FieldType
    {
        String = 4,
        Integer = 1,
        Decimal = 2
    }
}
