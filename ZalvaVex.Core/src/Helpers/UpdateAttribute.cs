/*
 * Declares an empty attribute with no members, usable only as a marker on code.
 */
using System;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Core.Helpers
{
    public class UpdateAttribute : Attribute
    {

    }
}
