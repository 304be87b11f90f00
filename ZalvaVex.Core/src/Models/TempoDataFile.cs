/*
 * Holds a versioned list of plays that is saved to disk as JSON. FileName is left out of the JSON
 * and only picks the target path; SavePlaylist overwrites any existing file there.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZalvaVex.Core.Models
{
  public class TempoDataFile
  {
    public int FileVersion { get; set; } = 1;
    public List<Play> Plays { get; set; }

    [JsonIgnore]
    public string FileName { get; set; }

    public TempoDataFile(List<Play> plays, string fileName)
    {
      this.Plays = plays;
      this.FileName = fileName;
    }

    public static void SavePlaylist(TempoDataFile tempoDataFile)
    {
      try
      {
        string jsonString = JsonConvert.SerializeObject(tempoDataFile);
      
        // An empty FileName skips the write; null passes.
        if((jsonString != "") && (tempoDataFile.FileName != ""))
        {
          System.IO.File.WriteAllText(tempoDataFile.FileName, jsonString);
        }
      }
      catch (Exception)
      {
        throw;
      }
    }
  }

}
