/*
 * Gathers one file's streams from the mediainfo wrapper into typed properties: the first video
 * stream and every audio stream in reported order. The work runs inside the constructor, so
 * creating an instance starts the external tool, and any failure surfaces as a constructor
 * exception.
 */
using System;
using System.Collections.Generic;

namespace ZalvaVex.Core.MediaInfo
{
    public class StreamInfo
    {
        public string FileName { get; private set; }

        public VideoStream VideoStream { get; set; }

        public List<AudioStream> AudioStreams { get; set; } = new List<AudioStream>();
       
        public StreamInfo(string fileName)
        {
            try
            {
                FileName = fileName;
                var streams = MediaInfo.GetMediaStreams(fileName);
                foreach (var stream in streams)
                {
                    var type = stream.GetType();
                    if (type == typeof(VideoStream))
                    {
                        // Only the first video stream is kept; any later video streams are
                        // dropped.
                        if (VideoStream == null)
                            VideoStream = (VideoStream) stream;
                    }
                    else if (type == typeof(AudioStream))
                    {
                        AudioStreams.Add(stream as AudioStream);
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }
        }
    }
}
