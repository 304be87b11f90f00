using System.Collections.Generic;

namespace ZalvaVex.Core.Models
{
    /// <summary>
    /// One play of a playlist: its views (camera angles) and its data fields. The properties keep
    /// the order that the .tempo loaders read: PlayNumber, PlayName, Views, PlayData.
    /// </summary>
    public class Play
    {
        public int PlayNumber { get; set; }
        public string PlayName { get; set; }
        public List<TempoMediaObject> Views { get; set; } = new List<TempoMediaObject>();
        public Dictionary<string, object> PlayData { get; set; } = new Dictionary<string, object>();
        public bool UpdateCompilationPlaylist { get; set; }
    }
}
