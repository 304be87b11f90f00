/*
 * Uses the same codes as FieldType (String 4, Integer 1, Decimal 2), and its default 0 is unnamed
 * too.
 */
using System;

namespace ZalvaVex.Core.Enumerators
{
    public enum UnboundColumnType
    {
        String = 4,
        Integer = 1,
        Decimal = 2
    }
}
