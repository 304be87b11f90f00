/*
 * Pairs a library's Guid identifier with its display name, with no logic of its own.
 */
using System;

namespace ZalvaVex.Core.Models
{
    public class LibraryModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
