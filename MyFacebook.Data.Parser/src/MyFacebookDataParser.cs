/*
 * Static helpers turn JSON strings into the model types with Newtonsoft.Json. Every method returns
 * null for null or empty input, while malformed JSON surfaces as a JsonConvert exception. The list
 * and error methods first deserialize an envelope type, then unwrap its inner "data" array or
 * "error" object, returning null when that part is absent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;


namespace MyFacebook.Data.Parser
{
  public class MyFacebookDataParser
    {
      public static Dictionary<string, string> ParseAsDictionary(string json)
      {
          if(String.IsNullOrEmpty(json))
              return null;

          return JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
      }

      public static MyFacebookAlbum ParseAsMyFacebookAlbum(string json)
      {
          if (String.IsNullOrEmpty(json))
              return null;

          return JsonConvert.DeserializeObject<MyFacebookAlbum>(json);
      }

      public static MyFacebookCreatedItem ParseAsMyFacebookCreatedItem(string json)
      {
          if (String.IsNullOrEmpty(json))
              return null;

          return JsonConvert.DeserializeObject<MyFacebookCreatedItem>(json);
      }

      private static MyFacebookAlbumsJsonData ParseAsMyFacebookAlbumsJsonData(string json)
      {
          if (String.IsNullOrEmpty(json))
              return null;

          return JsonConvert.DeserializeObject<MyFacebookAlbumsJsonData>(json);
      }

      /// <summary>
      /// Copies the "data" array into a new list and returns null rather than an empty list when
      /// the array is missing or empty; for example {"data":[]} yields null, so callers must check
      /// for null rather than test Count.
      /// </summary>
      public static List<MyFacebookAlbum> ParseAsMyFacebookAlbumsList(string json)
      {
          if (String.IsNullOrEmpty(json))
              return null;

          MyFacebookAlbumsJsonData dataResult = ParseAsMyFacebookAlbumsJsonData(json);

          if(dataResult == null || dataResult.Items == null)
              return null;

          List<MyFacebookAlbum> list = new List<MyFacebookAlbum>();

          foreach (MyFacebookAlbum item in dataResult.Items)
          {
              list.Add(item);
          }

          if (list.Count > 0)
              return list;
          else
              return null;
      }

      private static MyFacebookPermissionJsonData ParseAsMyFacebookPermissionJsonData(string json)
      {
          if (String.IsNullOrEmpty(json))
              return null;

          return JsonConvert.DeserializeObject<MyFacebookPermissionJsonData>(json);
      }

      /// <summary>
      /// Same unwrapping as the album list: null input, a missing "data" key or zero permissions
      /// all give null.
      /// </summary>
      public static List<MyFacebookPermission> ParseAsMyFacebookPermissionList(string json)
      {
          if (String.IsNullOrEmpty(json))
              return null;

          MyFacebookPermissionJsonData dataResult = ParseAsMyFacebookPermissionJsonData(json);

          if (dataResult == null || dataResult.Items == null)
              return null;

          List<MyFacebookPermission> list = new List<MyFacebookPermission>();

          foreach (MyFacebookPermission item in dataResult.Items)
          {
              list.Add(item);
          }

          if (list.Count > 0)
              return list;
          else
              return null;
      }

      public static MyFacebookUser ParseAsMyFacebookUser(string json)
      {
          if (String.IsNullOrEmpty(json))
              return null;

          return JsonConvert.DeserializeObject<MyFacebookUser>(json);
      }

      /// <summary>
      /// Deserializes the {"error": {...}} envelope and returns its inner object, or null when
      /// there is no "error" key. A normal response such as {"id":"1"} therefore gives null, which
      /// lets callers test whether a reply is an error.
      /// </summary>
      public static MyFacebookErrorInfo ParseAsMyFacebookErrorInfo(string json)
      {
          if (String.IsNullOrEmpty(json))
              return null;

          MyFacebookError errorResult = JsonConvert.DeserializeObject<MyFacebookError>(json);

          if (errorResult == null || errorResult.error == null)
              return null;

          return errorResult.error;
      }
    }
}
