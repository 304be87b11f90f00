/*
 * Bundles a zip path, destination path, data path, ordered angle names and a parent Guid into one
 * NSObject. Only ParentId can change after construction. The caller's list is stored by reference,
 * so later changes to it show through SortedAngles.
 */
using System;
using System.Collections.Generic;
using Foundation;

namespace ZalvaVex.Mac.Models {
    public class ImportZipSegueData : NSObject {
        public string ZipFilePath { get; private set; }
        public string DestinationPath { get; private set; }
        public string DataPath { get; private set; }
        public List<string> SortedAngles { get; private set; }
        public Guid ParentId { get; set; }

        public ImportZipSegueData(string zipFilePath, string destinationPath, string dataPath, List<string> sortedAngles, Guid parentId) {
            ZipFilePath = zipFilePath;
            DestinationPath = destinationPath;
            DataPath = dataPath;
            SortedAngles = sortedAngles;
            ParentId = parentId;
        }
    }
}
