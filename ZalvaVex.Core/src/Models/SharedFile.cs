/*
 * Represents one shared-file record and keeps it in sync with a remote file-share web API.
 * InsertRecord and UpdateRecord serialize the whole object to JSON and send it by POST or PUT,
 * while DeleteFileShare sends only the Id as a query parameter by GET. Each call builds its URI
 * from FileShareUrl and goes through one static HttpClient shared by all instances. Any
 * non-success status becomes an Exception carrying the response's reason phrase, which reaches the
 * caller unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;

namespace ZalvaVex.Core.Models
{
  public class SharedFile
  {
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private static readonly HttpClient client = new HttpClient();
    /// <summary>
    /// Read on every access, so a changed environment variable takes effect on the next call; only
    /// an unset variable falls back to the default.
    /// </summary>
    internal static string FileShareUrl => Environment.GetEnvironmentVariable("ZALVAVEX_FILESHARE_URL") ?? "https://fileshare-api.example";

    public Guid Id { get; set; }
    public string Hash { get; set; }
    public string FileName { get; set; }
    public string CloudPath { get; set; }
    public string SharedFrom { get; set; }
    public List<string> SharedTo { get; set; }
    public DateTime SharedDate { get; set; }
    public SharedFile(Guid id, string hash, string fileName, string cloudPath, string sharedFrom, List<string> sharedTo, DateTime sharedDate)
    {
      this.Id = id;
      this.Hash = hash;
      this.FileName = fileName;
      this.CloudPath = cloudPath;
      this.SharedFrom = sharedFrom;
      this.SharedTo = sharedTo;
      this.SharedDate = sharedDate;
    }

    public async Task InsertRecord()
    {
      try
      {
        string uri = $"{FileShareUrl}/api/NewFileShare";
        // Every public property, including the SharedTo list and SharedDate, goes into the request
        // body.
        var content = new StringContent(JsonConvert.SerializeObject(this), System.Text.Encoding.UTF8, "application/json");
        HttpResponseMessage response = await client.PostAsync(uri, content);
        if(!response.IsSuccessStatusCode)
        {
          throw new Exception(response.ReasonPhrase);
        }
      }
      catch (Exception)
      {
        throw;
      }

    }

    public async Task UpdateRecord()
    {
      try
      {
        string uri = $"{FileShareUrl}/api/UpdateFileShare";
        var content = new StringContent(JsonConvert.SerializeObject(this), System.Text.Encoding.UTF8, "application/json");
        HttpResponseMessage response = await client.PutAsync(uri, content);
        if (!response.IsSuccessStatusCode)
        {
          throw new Exception(response.ReasonPhrase);
        }
      }
      catch (Exception)
      {

        throw;
      }
    }

    public async Task DeleteFileShare()
    {
      try
      {
        string uri = $"{FileShareUrl}/api/DeleteFileShare?id={this.Id}";
        HttpResponseMessage response = await client.GetAsync(uri);
        if (!response.IsSuccessStatusCode)
        {
          throw new Exception(response.ReasonPhrase);
        }
      }
      catch (Exception)
      {

        throw;
      }
    }
  }

}
