using System.Collections.Generic;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Mac.Models
{
    /// <summary>
    /// A play as the playlist table holds it; it shares its views and data with the core play.
    /// </summary>
    public class PlayMac
    {
        public int PlayNumber { get; set; }
        public string PlayName { get; set; }
        public List<TempoMediaObject> Views { get; set; }
        public Dictionary<string, object> PlayData { get; set; }

        public PlayMac(Play play)
        {
            PlayNumber = play.PlayNumber;
            PlayName = play.PlayName;
            Views = play.Views;
            PlayData = play.PlayData;
        }

        public Play ConvertToWinPlay()
        {
            return new Play { PlayNumber = PlayNumber, PlayName = PlayName, Views = Views, PlayData = PlayData };
        }
    }
}
