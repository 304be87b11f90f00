/*
 * Holds one entry of the library tree. Its Id and the ParentId of its folder link it into the
 * tree, and it also carries its path, its type, and flags for zip and download state. The
 * constructor sets Name from the last segment of the path.
 */
using System;
using System.IO;

namespace ZalvaVex.Core.Models
{
    /// <summary>
    /// A folder or file of the library tree, local or in the cloud.
    /// </summary>
    public class DisplayItem
    {
        public Guid Id { get; set; }
        public Guid ParentId { get; set; }
        public string Name { get; set; }
        public string FullPath { get; set; }
        public ObjectType DocumentType { get; set; }
        public bool IsZip { get; set; }
        public bool IsDownloaded { get; set; }
        public string CloudPath { get; set; }

        public DisplayItem(Guid id, Guid parentId, string fullPath, ObjectType documentType)
        {
            Id = id;
            ParentId = parentId;
            FullPath = fullPath;
            DocumentType = documentType;
            // Name is the last path segment, so "/lib/Game1/clip.mp4" gives "clip.mp4". It is set
            // only here and does not follow later changes to FullPath.
            Name = Path.GetFileName(fullPath);
        }
    }
}
